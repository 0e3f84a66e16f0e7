/*
 * Records how far a brain indexing run has got: when the run started, the last indexed ID and
 * running count for thoughts, links, events and attachments, and whether the attachment phase has
 * begun. The UpdateState overloads record progress in the main phase, UpdateAttachmentState
 * records attachment progress, and the whole object round-trips through System.Text.Json.
 */
using System.Text.Json;

namespace WelreLio.Search;

public class PendingBrainIndexState
{
    public DateTime StartIndexDateTime { get; set; }
    public Guid LastIndexedThoughtId { get; set; }
    public Guid LastIndexedLinkId { get; set; }
    public Guid LastIndexedEventId { get; set; }
    public Guid LastIndexedAttachmentId { get; set; }
    /// <summary>UTC ticks of the last checkpoint.</summary>
    public long LastIndexedTickCount { get; set; }
    
    // Cumulative processed counts for each type
    public int ThoughtCount { get; set; }
    public int LinkCount { get; set; }
    public int EventCount { get; set; }
    public int AttachmentCount { get; set; }
    
    // Flag to track if we're in the attachment phase (thoughts/links/events completed, now doing attachments)
    public bool IsInAttachmentPhase { get; set; }
    
    /// <summary>
    /// Sets every main-phase field and the attachment count, but leaves LastIndexedAttachmentId and
    /// IsInAttachmentPhase as they are.
    /// </summary>
    public void UpdateState(DateTime startIndexDateTime, Guid thoughtId, int thoughtCount, Guid linkId, int linkCount, Guid eventId, int eventCount, int attachmentCount)
    {
        StartIndexDateTime = startIndexDateTime;
        LastIndexedThoughtId = thoughtId;
        ThoughtCount = thoughtCount;
        LastIndexedLinkId = linkId;
        LinkCount = linkCount;
        LastIndexedEventId = eventId;
        EventCount = eventCount;
        AttachmentCount = attachmentCount;
        // The checkpoint time is stamped only here; UpdateAttachmentState leaves
        // LastIndexedTickCount unchanged.
        LastIndexedTickCount = DateTime.UtcNow.Ticks;
    }

    /// <summary>As above, keeping the attachment count.</summary>
    public void UpdateState(DateTime startIndexDateTime, Guid thoughtId, int thoughtCount, Guid linkId, int linkCount, Guid eventId, int eventCount) =>
        UpdateState(startIndexDateTime, thoughtId, thoughtCount, linkId, linkCount, eventId, eventCount, AttachmentCount);
    
    public void UpdateAttachmentState(DateTime startIndexDateTime, Guid attachmentId, int attachmentCount)
    {
        StartIndexDateTime = startIndexDateTime;
        LastIndexedAttachmentId = attachmentId;
        AttachmentCount = attachmentCount;
        // No shown method clears this flag; the main-phase UpdateState does not reset it.
        IsInAttachmentPhase = true;
    }

    public string ToJson()
    {
        return JsonSerializer.Serialize(this);
    }

    public static PendingBrainIndexState FromJson(string json)
    {
        if (!string.IsNullOrEmpty(json))
        {
            return JsonSerializer.Deserialize<PendingBrainIndexState>(json);
        }

        // A null or empty string gives a fresh state with Guid.Empty IDs, zero counts and the
        // attachment phase off.
        return new PendingBrainIndexState();
    }
}
