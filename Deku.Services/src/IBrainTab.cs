/*
 * A tab as window tab managers see it: its own Id, owning user and brain, display name and icon,
 * and persisted TabState.
 */
using WelreLio.Client;

namespace Deku.Services;

public interface IBrainTab
{
    Guid Id { get; }
    Guid UserId { get; }
    Guid BrainId { get; }
    string? BrainIconSrc { get; set; }
    string? BrainName { get; set; }
    bool IsRemoteBrain { get; }
    bool IsBrainBox { get; }
    bool IsBrainsListPageTab { get; }
    /// <summary>
    /// Current serializable state that gets persisted
    /// </summary>
    TabState TabState { get; }
}
