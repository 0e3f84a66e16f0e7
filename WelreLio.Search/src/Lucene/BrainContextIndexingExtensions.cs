using System.Runtime.CompilerServices;
using System.Threading.Channels;
using WelreLio.Client;
using WelreLio.Core.Model;

namespace WelreLio.Search.Lucene;

/// <summary>Kinds of brain objects the indexing run walks in buffers.</summary>
internal enum SyncableDomainObject
{
    Thought,
    Link,
    Event
}

/// <summary>One buffered object: its id and the object itself (a Thought, a Link or a LogEntry).</summary>
internal sealed class SyncBufferEntry
{
    public Guid Id { get; init; }
    public object Content { get; init; }
}

/// <summary>A dated brain entry as the event phase indexes it; built from a calendar event.</summary>
internal sealed class LogEntry
{
    public DateTime Date { get; init; }
    public string Message { get; init; } = "";
    public CalendarEventStatus EntryType { get; init; }
    public string? Flags { get; init; }
    public double Pleasure { get; init; }
    public double Arousal { get; init; }
    public double Dominance { get; init; }

    public static LogEntry FromCalendarEvent(CalendarEvent calendarEvent) => new()
    {
        Date = calendarEvent.StartDateTime,
        Message = calendarEvent.Summary ?? "",
        EntryType = calendarEvent.Status,
        Flags = calendarEvent.Location
    };
}

/// <summary>One end of a link: a thought, or a link when the link joins another link.</summary>
internal sealed class ThoughtOrLink
{
    public Thought AsThought { get; init; }
    public Link AsLink { get; init; }
    public bool IsThought => AsThought != null;
}

/// <summary>
/// The buffered walks and link ends the indexing run of LuceneSearcher.IndexBrainAsync reads from
/// a brain, built on BrainContext's PerformActionOnAll* walks.
/// </summary>
internal static class BrainContextIndexingExtensions
{
    private const int SYNC_BUFFER_SIZE = 200;

    /// <summary>
    /// The brain's thoughts, links or calendar events after afterId, in buffers, each with the id
    /// of its last entry (the checkpoint to resume from).
    /// </summary>
    public static async IAsyncEnumerable<(List<SyncBufferEntry> buffer, Guid? lastSyncIdInBuffer)> FindAllSyncableDomainObjectsAsSyncBufferPairAsync(
        this BrainContext brainContext, SyncableDomainObject kind, Guid afterId, object? a, object? b, object? c,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var channel = Channel.CreateBounded<SyncBufferEntry>(SYNC_BUFFER_SIZE);
        using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var producer = Task.Run(async () =>
        {
            try
            {
                Task Write(Guid id, object content) => channel.Writer.WriteAsync(new SyncBufferEntry { Id = id, Content = content }, cancellationTokenSource.Token).AsTask();
                switch (kind)
                {
                    case SyncableDomainObject.Thought:
                        await brainContext.PerformActionOnAllThoughtsAsync(afterId, thought => Write(thought.Id, thought), cancellationTokenSource);
                        break;
                    case SyncableDomainObject.Link:
                        await brainContext.PerformActionOnAllLinksAsync(afterId, link => Write(link.Id, link), cancellationTokenSource);
                        break;
                    case SyncableDomainObject.Event:
                        await brainContext.PerformActionOnAllEventsAsync(afterId, calendarEvent => Write(calendarEvent.Id, LogEntry.FromCalendarEvent(calendarEvent)), cancellationTokenSource);
                        break;
                }
                channel.Writer.TryComplete();
            }
            catch (Exception ex)
            {
                channel.Writer.TryComplete(ex);
            }
        });

        try
        {
            var buffer = new List<SyncBufferEntry>();
            await foreach (var entry in channel.Reader.ReadAllAsync(cancellationToken))
            {
                buffer.Add(entry);
                if (buffer.Count == SYNC_BUFFER_SIZE)
                {
                    yield return (buffer, buffer[^1].Id);
                    buffer = new List<SyncBufferEntry>();
                }
            }
            if (buffer.Count > 0)
                yield return (buffer, buffer[^1].Id);
            await producer;
        }
        finally
        {
            // A caller that stops early also stops the walk, which may be waiting to write.
            cancellationTokenSource.Cancel();
        }
    }

    /// <summary>The brain-qualified id an indexing-run entry is indexed under ("brainId/entityId").</summary>
    public static string GetAbsoluteSyncIdString(this BrainContext brainContext, Guid entryId) => $"{brainContext.BrainId}/{entryId}";

    /// <summary>
    /// The thought (or link) at the link's parent end when parents is true, else at its child end.
    /// For a child link A is the parent; for a parent link B is; other links read from A to B.
    /// </summary>
    public static async Task<List<ThoughtOrLink>> GetThoughtsOrPlexusesInThoughtOrLinkAsync(this BrainContext brainContext, Link link, bool parents)
    {
        bool aIsParent = link.Relation != LinkRelation.Parent;
        Guid endId = parents == aIsParent ? link.ThoughtIdA : link.ThoughtIdB;
        var thought = (await brainContext.GetThoughtAsync(endId))?.Thought;
        if (thought != null)
            return [new ThoughtOrLink { AsThought = thought }];
        var endLink = (await brainContext.GetLinkAsync(endId))?.Link;
        return endLink != null ? [new ThoughtOrLink { AsLink = endLink }] : [];
    }
}
