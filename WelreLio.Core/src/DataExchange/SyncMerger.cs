using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelreLio.Core.Data;
using WelreLio.Core.Model;

namespace WelreLio.Core.DataExchange;

/// <summary>
/// Joins the local and the remote side of a sync into the Merge area: for each entity file the
/// entities of both sides are combined by id, and where both changed the same entity the later
/// modification wins (the remote one on a tie); where one side deleted an entity (a tombstone
/// keeps its id) that the other changed, the later of the two wins, the deletion on a tie. Files
/// that are not entity lists (the attachment files) are moved over from both sides, remote last;
/// an attachment whose local row wins keeps the file the local store has.
/// </summary>
public class SyncMerger
{
    /// <summary>
    /// How far apart two clocks may be and still count as agreeing on a sync point.
    /// </summary>
    public static readonly TimeSpan SYNC_TIME_TOLERANCE = TimeSpan.FromMinutes(5);

    private static readonly string[] EntityFiles =
    [
        "thoughts.json", "links.json", "attachments.json", "settings.json", "tombstones.json", "syncpoints.json", "brainusers.json",
        "calendarevents.json", "fielddefinitions.json", "fieldinstances.json", "modificationlogs.json",
    ];

    private readonly ISyncDataStore syncDataStore;

    public SyncMerger(ISyncDataStore syncDataStore)
    {
        this.syncDataStore = syncDataStore;
    }

    public async Task MergeAsync(MergeRequest request)
    {
        var mergedFiles = new Dictionary<string, Dictionary<string, JObject>>();
        var localWinners = new HashSet<Guid>();
        foreach (var file in EntityFiles)
        {
            var merged = new Dictionary<string, JObject>();
            var sides = new[] { SyncDataType.Local, SyncDataType.Remote }.Where(side => syncDataStore.Exists(request.Id, side, file)).ToList();
            foreach (var side in sides)
            {
                using var reader = await syncDataStore.GetReaderAsync(request.Id, side, file);
                await foreach (var entity in JsonFileEntityStore.ReadEntitiesAsync<JObject>(reader))
                {
                    var id = (string)entity["Id"];
                    if (id == null)
                        continue;
                    if (!merged.TryGetValue(id, out var other) || Modified(entity) >= Modified(other))
                        merged[id] = entity;
                    else if (side == SyncDataType.Remote && file == "attachments.json")
                        localWinners.Add(Guid.Parse(id));
                }
            }

            // The importer reads every entity file an export writes, so one is written (empty
            // if need be) whenever either side has it.
            if (sides.Count > 0)
                mergedFiles[file] = merged;
        }

        // A deletion and a change of one entity: the later wins, the deletion on a tie.
        if (mergedFiles.TryGetValue("tombstones.json", out var tombstones))
            foreach (var (file, merged) in mergedFiles.Where(f => f.Key != "tombstones.json"))
                foreach (var id in merged.Keys.Where(tombstones.ContainsKey).ToList())
                {
                    if (Modified(tombstones[id]) >= Modified(merged[id]))
                        merged.Remove(id);
                    else
                        tombstones.Remove(id);
                }

        foreach (var (file, merged) in mergedFiles)
        {
            await using var writer = await syncDataStore.GetWriterAsync(request.Id, SyncDataType.Merge, file);
            await JsonFileEntityStore.WriteEntitiesAsync(merged.Values, writer);
        }

        foreach (var side in new[] { SyncDataType.Local, SyncDataType.Remote })
            if (syncDataStore.DirectoryExists(request.Id, side))
                await syncDataStore.MoveSubDirectoriesAsync(request.Id, side, SyncDataType.Merge);

        if (syncDataStore.Exists(request.Id, SyncDataType.Remote, "meta.json"))
        {
            // The remote file of an attachment whose local row won is not taken in: the local
            // store keeps its own (newer) file.
            DataExchangeMetaData metaData;
            using (var reader = await syncDataStore.GetReaderAsync(request.Id, SyncDataType.Remote, "meta.json"))
                metaData = JsonConvert.DeserializeObject<DataExchangeMetaData>((await reader.ReadLineAsync())!)!;
            foreach (var attachmentId in localWinners)
                metaData.AttachmentFileStates.Remove(attachmentId);
            await using var writer = await syncDataStore.GetWriterAsync(request.Id, SyncDataType.Merge, "meta.json");
            await JsonFileEntityStore.WriteEntitiesAsync(new[] { metaData }, writer);
        }
        if (syncDataStore.Exists(request.Id, SyncDataType.Remote, "access.json"))
            await syncDataStore.CopyFileAsync(request.Id, SyncDataType.Remote, SyncDataType.Merge, "access.json");
    }

    private static DateTime Modified(JObject entity) =>
        entity["ModificationDateTime"]?.Type == JTokenType.Date ? entity["ModificationDateTime"]!.Value<DateTime>().ToUniversalTime()
        : DateTime.TryParse((string?)entity["ModificationDateTime"], null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d : DateTime.MinValue;
}
