/*
 * Keeps the names stored on shared thought links in step with thought renames. Initialize
 * subscribes a handler to the event bus's data-changed events. The handler acts only when the
 * evictor reports a rename. It collects the ids of the thoughts that are not being deleted, reads
 * those thoughts through a brain connection opened with admin access, and passes an id-to-name map
 * to the link manager. Exceptions are logged as warnings and are not rethrown to the event bus.
 */
using WelreLio.Cloud.Core;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace VulcanShared.Services;

/// <summary>
/// Listens for thought renames and updates the names stored on shared links.
/// </summary>
public class SharedThoughtLinkNameUpdater
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Services.SharedThoughtLinkNameUpdater");

    private readonly EventBus _eventBus;
    private readonly ISharedThoughtLinkManager _sharedThoughtLinkManager;
    private readonly IBrainDataConnectionManager _brainDataConnectionManager;

    public SharedThoughtLinkNameUpdater(EventBus eventBus, ISharedThoughtLinkManager sharedThoughtLinkManager, IBrainDataConnectionManager brainDataConnectionManager)
    {
        _eventBus = eventBus;
        _sharedThoughtLinkManager = sharedThoughtLinkManager;
        _brainDataConnectionManager = brainDataConnectionManager;
    }

    public void Initialize()
    {
        // Until this is called, renames are not handled.
        _eventBus.SubscribeToDataChanged(null, HandleDataChangedAsync);
    }

    private async Task HandleDataChangedAsync(object sender, DataChangedEventArgs e)
    {
        Evictor evictor = e.Evictor;
        if (!evictor.ThoughtRenamed)
        {
            return;
        }

        // Thoughts marked for deletion are left out. If the evictor names no other thought, the
        // handler stops here without opening a connection.
        List<Guid> thoughtIds = evictor.Thoughts.Where(t => !t.Delete).Select(t => t.Id).ToList();
        if (thoughtIds.Count == 0)
        {
            return;
        }

        try
        {
            // The lookup runs as an admin of the evicting user's brain, so reading the renamed
            // thoughts does not depend on that user's access rights.
            AccessContext accessContext = new(evictor.UserId, null, evictor.BrainId, evictor.BrainId.ToString(), AccessType.Admin, false);
            BrainDataConnection brainConn = _brainDataConnectionManager.GetConnection(accessContext);
            try
            {
                List<Thought> thoughts = await brainConn.GetManyAsync<Thought>(thoughtIds);
                // Only the thoughts the connection actually returned end up in the map. If none
                // were returned, the manager is not called at all.
                Dictionary<Guid, string> thoughtNames = thoughts.ToDictionary(t => t.Id, t => t.Name);
                if (thoughtNames.Count > 0)
                {
                    await _sharedThoughtLinkManager.UpdateThoughtNamesAsync(evictor.BrainId, thoughtNames);
                }
            }
            finally
            {
                // The connection is disposed in finally, so it is released even when reading or
                // the name update throws.
                if (brainConn != null)
                {
                    await brainConn.DisposeAsync();
                }
            }
        }
        catch (Exception ex)
        {
            logger.Warn(LogMessage.Create($"Failed to update shared link names for brain {evictor.BrainId}: {ex.Message}"));
        }
    }
}
