/*
 * A page with an optional platform window and a window activation event.
 */
namespace Deku.Services.Platform;

public interface IMainPage
{
    IPlatformWindow? Window { get; }
    event EventHandler? OnWindowActivated;
}
