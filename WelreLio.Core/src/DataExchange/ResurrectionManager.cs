/*
 * Finds entities changed locally since the sync started that the incoming tombstones would delete,
 * and protects them and what they depend on. The manager reads the tombstone IDs from the sync
 * job's remote "tombstones.json" and then runs one ResurrectionSession on a connection. The
 * session walks thoughts, then links, then attachments, and spreads protection along links,
 * endpoint thoughts, host entities and attachments. Only entities whose IDs are themselves
 * tombstoned get protected: each one gets a fresh SyncUpdateDateTime and an update. All changes
 * are saved once at the end, and the protected IDs are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelreLio.Core.Data;
using WelreLio.Core.Model;

namespace WelreLio.Core.DataExchange;

/// <summary>
/// The resurrection manager is an object that manages the process of assuring that there are no orphaned entities.
/// Entities that were modified since the sync started but appear in the incoming tombstones are protected,
/// together with the thoughts, links and attachments they depend on.
/// </summary>
public sealed class ResurrectionManager
{
    /// <summary>
    /// This is the data store for sync data, from which the incoming tombstones are read.
    /// </summary>
    private readonly ISyncDataStore syncDataStore;

    /// <summary>
    /// A brain data connection (managed) is used to look up and update the entities affected by the incoming
    /// tombstones.
    /// </summary>
    private readonly IBrainDataConnectionManager brainDataConnectionManager;

    /// <summary>
    /// This is the data exchange logger provider.
    /// </summary>
    private readonly IDataExchangeLoggerProvider dataExchangeLoggerProvider;

    /// <summary>
    /// The constructor accepts all of the necessary dependencies that the resurrection manager needs.
    /// </summary>
    /// <param name="syncDataStore">Sync protocol DTO data store.</param>
    /// <param name="brainDataConnectionManager">Interface with brain's database.</param>
    /// <param name="dataExchangeLoggerProvider">Provider of the data exchange loggers.</param>
    public ResurrectionManager(ISyncDataStore syncDataStore, IBrainDataConnectionManager brainDataConnectionManager, IDataExchangeLoggerProvider dataExchangeLoggerProvider)
    {
        this.syncDataStore = syncDataStore;
        this.brainDataConnectionManager = brainDataConnectionManager;
        this.dataExchangeLoggerProvider = dataExchangeLoggerProvider;
    }

    public async Task<HashSet<Guid>> ProcessResurrectionAsync(MergeRequest mergeRequest)
    {
        // The reader covers only the remote side's tombstone file for this sync job, and it is
        // disposed when the method returns.
        using var reader = await this.syncDataStore.GetReaderAsync(mergeRequest.Id, SyncDataType.Remote, "tombstones.json"); 
        var incomingTombstoneIds = new List<Guid>();

        await foreach (var tombstone in JsonFileEntityStore.ReadEntitiesAsync<Tombstone>(reader))
        {
            incomingTombstoneIds.Add(tombstone.Id);
        }

        // With no tombstones, nothing can need protection, so the method returns an empty set
        // without opening a connection.
        if (incomingTombstoneIds.Count == 0)
        {
            return [];
        }

        // The connection is opened under the job's AccessContext and stays open until after
        // SaveChangesAsync below.
        await using var conn = this.brainDataConnectionManager.GetConnection(mergeRequest.AccessContext, nameof(ProcessResurrectionAsync));

        // A new session per call gives each run its own protected-ID set and its own timestamp.
        var session = new ResurrectionSession(mergeRequest, incomingTombstoneIds.AsReadOnly(), conn, this.dataExchangeLoggerProvider);
        var protectedEntityIds = await session.ProcessResurrectionAsync();

        // The session's updates are saved in one call, after all three entity types have been
        // processed.
        await conn.SaveChangesAsync();

        return protectedEntityIds;
    }

    /// <summary>
    /// Holds the per-run state. protectedEntityIds is both the result and the visited set, and it
    /// keeps the recursion between links and thoughts from repeating work.
    /// </summary>
    private sealed class ResurrectionSession
    {
        private readonly MergeRequest mergeRequest;
        private readonly BrainDataConnection conn;
        private readonly IReadOnlyList<Guid> tombstoneIds;
        private readonly IDataExchangeLogger dataExchangeLogger;
        /// <summary>
        /// An ID enters this set once, so each entity is stamped and updated at most once per
        /// session.
        /// </summary>
        private readonly HashSet<Guid> protectedEntityIds = [];
        /// <summary>
        /// Taken once at construction, so every entity protected in one run gets the same
        /// SyncUpdateDateTime.
        /// </summary>
        private readonly DateTime newSyncUpdateDateTime = DateTime.UtcNow;

        public ResurrectionSession(MergeRequest mergeRequest, IReadOnlyList<Guid> tombstoneIds, BrainDataConnection conn, IDataExchangeLoggerProvider dataExchangeLoggerProvider)
        {
            this.mergeRequest = mergeRequest;
            this.tombstoneIds = tombstoneIds;
            this.conn = conn;
            this.dataExchangeLogger = dataExchangeLoggerProvider.GetLogger("WelreLio.Core.DataExchange.Resurrector.ResurrectionSession");
        }

        /// <summary>
        /// Thoughts go first, then links, then attachments. An entity already protected by an
        /// earlier pass is skipped in later passes through the visited set.
        /// </summary>
        public async Task<HashSet<Guid>> ProcessResurrectionAsync()
        {
            await ProcessResurrectionForTypeAsync<Thought>();
            await ProcessResurrectionForTypeAsync<Link>();
            await ProcessResurrectionForTypeAsync<Attachment>();

            return this.protectedEntityIds;
        }

        private async Task ProcessResurrectionForTypeAsync<T>()
            where T : SyncEntityBase, new()
        {
            // Wrapping the IDs in a HashSet means an ID the query returns twice is handled once.
            var modifiedEntityIds = new HashSet<Guid>(await this.conn.GetEntityIdsModifiedSinceSyncStartAsync<T>(this.mergeRequest.EntityQuery));

            foreach (var modifiedEntityId in modifiedEntityIds)
            {
                // Only entities that were both edited locally and tombstoned are conflicts. For
                // example, if thought X was edited and X is in the tombstones, X is resurrected,
                // while an edited Y that is not tombstoned is skipped.
                if (!this.tombstoneIds.Contains(modifiedEntityId))
                {
                    continue;
                }

                // T is the same inside each pass, so this picks one resurrection routine per type.
                if (typeof(T) == typeof(Attachment))
                {
                    await ResurrectEntitiesForAttachmentAsync(modifiedEntityId);
                }
                else if (typeof(T) == typeof(Thought))
                {
                    await ResurrectEntitiesForThoughtAsync(modifiedEntityId);
                }
                else if (typeof(T) == typeof(Link))
                {
                    await ResurrectEntitiesForLinkAsync(modifiedEntityId);
                }
            }

            return;
        }

        private async Task ResurrectEntitiesForLinkAsync(Guid linkId)
        {
            var link = await this.conn.GetAsync<Link>(linkId);

            await ProtectLinkAsync(link);

            return;
        }

        /// <summary>
        /// Protects the thought and its attachments, then hands every link returned by
        /// GetLinksAsync for it to ProtectLinkAsync. Each of those links is protected only if its
        /// own ID is tombstoned.
        /// </summary>
        private async Task ResurrectEntitiesForThoughtAsync(Guid thoughtId)
        {
            var thought = await this.conn.GetAsync<Thought>(thoughtId);

            await ProtectThoughtAsync(thought);

            var links = await conn.GetLinksAsync(thought.Id);

            foreach (var link in links)
            {
                await ProtectLinkAsync(link);
            }

            return;
        }

        /// <summary>
        /// Moves protection from the attachment to its host: a thought host gets the same treatment
        /// as a resurrected thought, and a link host is passed to ProtectLinkAsync. Any other
        /// source type leads to no action.
        /// </summary>
        private async Task ResurrectEntitiesForAttachmentAsync(Guid attachmentId)
        {
            var attachment = await this.conn.GetAsync<Attachment>(attachmentId);

            var hostId = attachment.SourceId;

            if (attachment.SourceType == Attachment.EntityType.Thought)
            {
                var thought = await this.conn.GetAsync<Thought>(hostId);

                if (thought != null)
                {
                    await ProtectThoughtAsync(thought);

                    var links = await this.conn.GetLinksAsync(hostId);

                    foreach (var link in links)
                    {
                        await ProtectLinkAsync(link);
                    }
                }
                else
                {
                    // A missing host is only logged as a warning, and the run goes on.
                    await this.dataExchangeLogger.LogAsync(LogLevel.Warn, this.mergeRequest, $"Could not find a thought for {hostId} while attempting to resurrect for attachment {attachmentId}");
                }
            }
            else if (attachment.SourceType == Attachment.EntityType.Link)
            {
                var link = await this.conn.GetAsync<Link>(hostId);

                if (link != null)
                {
                    await ProtectLinkAsync(link);
                }
                else
                {
                    await this.dataExchangeLogger.LogAsync(LogLevel.Warn, this.mergeRequest, $"Could not find a link for {hostId} while attempting to resurrect for attachment {attachmentId}");
                }
            }

            return;
        }

        /// <summary>
        /// After the guard, the link is marked first, then its attachments, then both endpoint
        /// thoughts. Marking before the recursion means a thought reached again later is seen as
        /// done.
        /// </summary>
        private async Task ProtectLinkAsync(Link link)
        {
            if (!DoesEntityNeedProtection(link)) return;
            ProtectEntity(link);

            var linkAttachments = await conn.GetAllAttachmentsAsync(link.Id);
            foreach (var linkAttachment in linkAttachments)
            {
                ProtectAttachment(linkAttachment);
            }

            var thoughtA = await this.conn.GetAsync<Thought>(link.ThoughtIdA);
            var thoughtB = await this.conn.GetAsync<Thought>(link.ThoughtIdB);

            // Each endpoint is checked on its own, so a missing thought A is logged and thought B
            // is still protected.
            if (thoughtA == null)
            {
                await this.dataExchangeLogger.LogAsync(LogLevel.Warn, this.mergeRequest, $"Could not find a Thought for {link.ThoughtIdA} while attempting to protect Thoughts for Link {link.Id}");
            }
            else
            {
                await ProtectThoughtAsync(thoughtA);
            }

            if (thoughtB == null)
            {
                await this.dataExchangeLogger.LogAsync(LogLevel.Warn, this.mergeRequest, $"Could not find a Thought for {link.ThoughtIdB} while attempting to protect Thoughts for Link {link.Id}");
            }
            else
            {
                await ProtectThoughtAsync(thoughtB);
            }
        }

        /// <summary>
        /// Unlike ResurrectEntitiesForThoughtAsync, this does not follow the thought's links, so
        /// protection does not spread on from an endpoint thought.
        /// </summary>
        private async Task ProtectThoughtAsync(Thought thought)
        {
            if (!DoesEntityNeedProtection(thought)) return;
            ProtectEntity(thought);

            var thoughtAttachment = await conn.GetAllAttachmentsAsync(thought.Id);
            foreach (var thoughtAttachments in thoughtAttachment)
            {
                ProtectAttachment(thoughtAttachments);
            }
        }

        private void ProtectAttachment(Attachment attachment)
        {
            if (!DoesEntityNeedProtection(attachment)) return;
            ProtectEntity(attachment);
        }

        /// <summary>
        /// Returns false if the entity is already protected, which handles duplicates, or if it is
        /// not tombstoned, since there is nothing to resurrect. For example, a tombstoned link seen
        /// for the first time returns true, and a second visit returns false.
        /// </summary>
        private bool DoesEntityNeedProtection(SyncEntityBase entity)
        {
            if (this.protectedEntityIds.Contains(entity.Id))
            {
                return false;
            }

            if (!this.tombstoneIds.Contains(entity.Id))
            {
                return false;
            }

            return true;
        }

        private void ProtectEntity(SyncEntityBase entity)
        {
            this.protectedEntityIds.Add(entity.Id);
            // Stamping the entity with the session's timestamp is the change that the update
            // records.
            entity.SyncUpdateDateTime = this.newSyncUpdateDateTime;
            conn.UpdateSyncable(entity, false, false);
        }
    }
}
