using System.Diagnostics;
using J2N.Numerics;
using WelreLio.Client;
using WelreLio.Core.Model;

namespace WelreLio.Search.Lucene;

/// <summary>
/// Values written to LuceneSearcher.EntityTypeField; they are the stored numbers of EntityType.
/// </summary>
public static class FieldEntityType
{
    public const int Thought = (int)EntityType.Thought;
    public const int Link = (int)EntityType.Link;
    public const int Attachment = (int)EntityType.Attachment;
    public const int Event = (int)EntityType.CalendarEvent;
}

/// <summary>
/// Reports indexing progress: the run's notification id, thought, link and attachment counts, and
/// a status key such as "IndexStatusThoughts".
/// </summary>
public delegate void ProgressNotification(Guid notificationId, int thoughtCount, int linkCount, int attachmentCount, string status);

/// <summary>
/// What stays the same for one brain's indexing run: the searcher (sa), the brain, and where
/// progress and checkpoints go.
/// </summary>
internal sealed class SearchIndexData
{
    public required LuceneSearcher sa;
    public required BrainContext brainContext;
    public required Guid notificationId;
    public Action<Guid, int, int, int, string> progressNotification;
    public required PendingBrainIndexState pendingBrainIndexState;
}

/// <summary>
/// Running counts and timers of one indexing run, threaded through the per-item handlers.
/// </summary>
internal sealed class IndexState
{
    public int thoughtCount;
    public int linkCount;
    public int eventCount;
    public int attachmentCount;
    public bool useUpdateDocument = true;
    public DateTime startIndexDateTime = DateTime.UtcNow;
    public Stopwatch lastUpdateStopwatch = Stopwatch.StartNew();
    public Stopwatch resumeIndexStopwatch = Stopwatch.StartNew();
    public Stopwatch yieldStopwatch = Stopwatch.StartNew();
}

/// <summary>
/// Parses numbers typed in numeric range queries. Whole numbers are read as 64-bit integers, so
/// date ticks keep every digit (a double would round them); anything else is read as a double.
/// </summary>
public class CustomNumberFormat : global::Lucene.Net.Util.NumberFormat
{
    public CustomNumberFormat(IFormatProvider formatProvider) : base(formatProvider)
    {
    }

    public override Number Parse(string source)
    {
        if (long.TryParse(source, System.Globalization.NumberStyles.Integer, FormatProvider, out var whole))
            return J2N.Numerics.Int64.GetInstance(whole);
        return J2N.Numerics.Double.GetInstance(double.Parse(source, FormatProvider));
    }
}
