/*
 * A platform window with a Guid identity and activation and deactivation events.
 */
namespace Deku.Services.Platform;

public interface IPlatformWindow
{
    Guid Id { get; }
    event EventHandler? Deactivated;
    event EventHandler? Activated;
}
