/*
 * Platform helpers for byte-size text, device width, remote path checks and idle timer control.
 */
namespace WelreLio.Client;

public interface INativeClientUtilities
{
    string GetByteSizeString(long numberOfBytes);

    bool IsNarrowDevice { get; }

    bool IsRemotePath(string path);

    void SetIdleTimerDisabled(bool disableIdleTimer);
}
