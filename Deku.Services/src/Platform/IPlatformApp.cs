namespace Deku.Services.Platform;

public interface IPlatformApp
{
    /// <summary>
    /// inputType records what kind of input made this window the last one to receive input.
    /// </summary>
    void SetLastWindowToReceiveInput(IMainPage mainPage, string inputType);
    IPlatformWindow? LastActiveWindow { get; }
    /// <summary>
    /// Returns true if the app is running as an MSIX-packaged installation (e.g. Windows Store / enterprise Intune deployment).
    /// Always false on other platforms.
    /// </summary>
    bool IsPackaged { get; }
}
