/*
 * The navigation commands use CanGoBack and CanGoForward as their enabled state.
 */
namespace Deku.Services;

public interface IDekuMainToolbar
{
    bool CanGoBack { get; }
    bool CanGoForward { get; }

    void GoBack();
    void GoForward();
}
