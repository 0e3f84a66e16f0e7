/*
 * Turns one sync job's Merge data into Processed data. It first copies meta.json unchanged, then
 * handles eleven entity files one after another, then moves the job's sub-directories. For each
 * file it streams the entities out of Merge and marks each as new or existing. When asked, it also
 * stamps the sync time and job id on each entity. It then writes the wrapped entities to a file of
 * the same name under Processed. The existence check reads each Merge file twice: once to collect
 * ids for a single database query, and once to stream the entities.
 */
using WelreLio.Core.Data;
using WelreLio.Core.Model;

namespace WelreLio.Core.DataExchange;

/// <summary>
/// Pre-processes inbound sync data by reading raw entities from the Merge directory,
/// determining whether each entity is new or existing, and writing enriched
/// <see cref="PreProcessedEntity{T}"/> instances to the Processed directory.
/// </summary>
public sealed class ImportPreProcessor
{
    /// <summary>
    /// Sync files are addressed by job id, data type and file name; the connection manager is used
    /// only for the existence query.
    /// </summary>
    private readonly ISyncDataStore syncDataStore;
    private readonly IBrainDataConnectionManager brainDataConnectionManager;

    public ImportPreProcessor(ISyncDataStore syncDataStore, IBrainDataConnectionManager brainDataConnectionManager)
    {
        this.syncDataStore = syncDataStore;
        this.brainDataConnectionManager = brainDataConnectionManager;
    }

    /// <summary>
    /// Reads all entity files from the Merge directory, annotates each entity with
    /// <c>IsNew</c>, optionally stamps <c>SyncUpdateDateTime</c>
    /// and <c>SyncReceivedId</c>, and writes the enriched output to the Processed directory.
    /// Also copies the sync metadata file and moves the sub-directories.
    /// </summary>
    public async Task ProcessAsync(IDataExchangeJob sync, bool shouldCheckForExistence, bool shouldSetSyncUpdateDateTime)
    {
        // The metadata file is copied as is, without any per-entity enrichment.
        await syncDataStore.CopyFileAsync(sync.Id, SyncDataType.Merge, SyncDataType.Processed, "meta.json");

        // Each file is awaited before the next starts, so at most one Processed writer is open at
        // a time.
        await ProcessAsync<Tombstone>(sync, "tombstones.json", shouldCheckForExistence, shouldSetSyncUpdateDateTime);
        await ProcessAsync<Thought>(sync, "thoughts.json", shouldCheckForExistence, shouldSetSyncUpdateDateTime);
        await ProcessAsync<Link>(sync, "links.json", shouldCheckForExistence, shouldSetSyncUpdateDateTime);
        await ProcessAsync<Attachment>(sync, "attachments.json", shouldCheckForExistence, shouldSetSyncUpdateDateTime);
        await ProcessAsync<BrainSetting>(sync, "settings.json", shouldCheckForExistence, shouldSetSyncUpdateDateTime);
        await ProcessAsync<ModificationLog>(sync, "modificationlogs.json", shouldCheckForExistence, shouldSetSyncUpdateDateTime);
        await ProcessAsync<BrainUser>(sync, "brainusers.json", shouldCheckForExistence, shouldSetSyncUpdateDateTime);
        await ProcessAsync<SyncPoint>(sync, "syncpoints.json", shouldCheckForExistence, shouldSetSyncUpdateDateTime);
        await ProcessAsync<CalendarEvent>(sync, "calendarevents.json", shouldCheckForExistence, shouldSetSyncUpdateDateTime);
        await ProcessAsync<FieldDefinition>(sync, "fielddefinitions.json", shouldCheckForExistence, shouldSetSyncUpdateDateTime);
        await ProcessAsync<FieldInstance>(sync, "fieldinstances.json", shouldCheckForExistence, shouldSetSyncUpdateDateTime);

        // Sub-directories move only after every entity file has been written, so an exception in
        // an earlier step leaves them in Merge.
        await syncDataStore.MoveSubDirectoriesAsync(sync.Id, SyncDataType.Merge, SyncDataType.Processed);
    }

    private async Task ProcessAsync<T>(
        IDataExchangeJob sync,
        string fileName,
        bool shouldCheckForExistence,
        bool shouldSetSyncUpdateDateTime)
        where T : SyncEntityBase, new()
    {
        // The writer stays open until WriteEntitiesAsync has pulled the whole lazy sequence, which
        // is where the Merge file is actually read.
        await using var writer = await syncDataStore.GetWriterAsync(sync.Id, SyncDataType.Processed, fileName);
        await JsonFileEntityStore.WriteEntitiesAsync(
            GetProcessedEntitiesAsync<T>(sync, fileName, shouldCheckForExistence, shouldSetSyncUpdateDateTime),
            writer);
    }

    private async IAsyncEnumerable<PreProcessedEntity<T>> GetProcessedEntitiesAsync<T>(
        IDataExchangeJob sync,
        string fileName,
        bool shouldCheckForExistence,
        bool shouldSetSyncUpdateDateTime)
        where T : SyncEntityBase, new()
    {
        // With the check off, this list stays empty, so every entity gets IsNew set to true.
        List<Guid> existingIdsList;
        if (shouldCheckForExistence)
        {
            // The first pass keeps only ids; duplicate ids in the file collapse in the HashSet.
            using (var idReader = await syncDataStore.GetReaderAsync(sync.Id, SyncDataType.Merge, fileName))
            {
                var existingIds = new HashSet<Guid>();
                await foreach (var entity in JsonFileEntityStore.ReadEntitiesAsync<T>(idReader))
                {
                    existingIds.Add(entity.Id);
                }

                // One connection is opened per file and disposed before the second read begins.
                await using (var connection = brainDataConnectionManager.GetConnection(sync.AccessContext, nameof(GetProcessedEntitiesAsync)))
                {
                    existingIdsList = await connection.GetExistingEntityIdsAsync<T>(existingIds);
                }
            }
        }
        else
        {
            existingIdsList = new List<Guid>();
        }

        // The file is opened again because the first reader has already been consumed.
        using var reader = await syncDataStore.GetReaderAsync(sync.Id, SyncDataType.Merge, fileName);
        await foreach (var entity in EnumerateEntitiesAsync<T>(reader))
        {
            if (shouldSetSyncUpdateDateTime)
            {
                // Both stamps change the entity itself before it is wrapped, so they appear in the
                // Processed output.
                entity.SyncUpdateDateTime = sync.EntityQuery.NewSyncPointDateTime;
                entity.SyncReceivedId = sync.Id;
            }

            yield return new PreProcessedEntity<T>
            {
                IsNew = !existingIdsList.Contains(entity.Id),
                Entity = entity
            };
        }
    }

    /// <summary>
    /// Passes entities from the JSON reader straight through, one at a time.
    /// </summary>
    private async IAsyncEnumerable<T> EnumerateEntitiesAsync<T>(StreamReader reader)
        where T : SyncEntityBase, new()
    {
        await foreach (var entity in JsonFileEntityStore.ReadEntitiesAsync<T>(reader))
        {
            yield return entity;
        }
    }
}
