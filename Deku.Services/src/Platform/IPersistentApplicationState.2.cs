/*
 * Saves app state and restores windows and their tabs. Windows waiting for tab restore are
 * tracked, and WindowTabsRestored passes the restored window.
 */
namespace Deku.Services.Platform;

public interface IPersistentApplicationState
{
    bool IsRestoring { get; }
    void Persist();
    bool IsWindowPendingTabRestore(IPlatformWindow window);
    void RemoveWindowPendingTabRestore(IPlatformWindow window);
    Task<List<IPlatformWindow>?> RestoreWindowsAsync(bool restoreTabs);

    Task RestoreTabsAsync(IPlatformWindow window);
    void ClearAllPendingRestoreState();
    event Action<IPlatformWindow> WindowTabsRestored;
}
