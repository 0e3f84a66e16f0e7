namespace Deku.Services;

/// <summary>
/// Any razor file can implement this interface to receive notifications when its tab is reactivated (Update() is called)
/// </summary>
public interface BrainTabView
{
    /// <summary>
    /// Called again each time the tab becomes active, not only on first show.
    /// </summary>
    void Update();
}
