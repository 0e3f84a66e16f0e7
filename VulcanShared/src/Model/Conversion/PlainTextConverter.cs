using WelreLio.Client;
using WelreLio.Core.Data;
using WelreLio.Core.DataExchange;
using WelreLio.Core.Model;

namespace VulcanShared;

/// <summary>
/// A text outline: one thought per non-empty line, indentation (tabs, or spaces) giving the
/// parent; a leading bullet (-, *, +, •) is dropped.
/// </summary>
public class PlainTextConverter : ConverterBase
{
    private readonly BrainContext? _existingBrainContext;
    private readonly bool _fromFile;

    /// <param name="fromFile">The source path names a text file (otherwise it is the text itself).</param>
    public PlainTextConverter(BrainContext? existingBrainContext, bool fromFile)
    {
        _existingBrainContext = existingBrainContext;
        _fromFile = fromFile;
    }

    /// <summary>Text of at least two lines of which one is indented below another.</summary>
    public static bool CanTryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var items = ParseOutline(text);
        return items.Count > 1 && items.Any(i => i.Depth > 0);
    }

    public static List<(int Depth, string Name)> ParseOutline(string text)
    {
        var result = new List<(int Depth, string Name)>();
        // Indent widths of the open levels; a line indented deeper than the last opens a level,
        // a shallower one returns to the deepest level not wider than itself.
        var widths = new List<int>();
        foreach (var rawLine in text.Replace("\r\n", "\n").Split('\n'))
        {
            var name = rawLine.Trim();
            if (name.Length == 0)
                continue;
            var width = 0;
            foreach (var c in rawLine)
            {
                if (c == ' ') width++;
                else if (c == '\t') width += 4;
                else break;
            }
            if (name.Length > 1 && "-*+•".Contains(name[0]) && name[1] == ' ')
                name = name[2..].Trim();
            while (widths.Count > 0 && widths[^1] > width)
                widths.RemoveAt(widths.Count - 1);
            if (widths.Count == 0 || widths[^1] < width)
                widths.Add(width);
            result.Add((widths.Count - 1, name));
        }
        return result;
    }

    /// <summary>
    /// Writes the outline as thoughts (linked parent to child, each top-level line to the open
    /// brain's active thought) into the job's clipboard files, which the importer pastes there.
    /// Only an import into an open brain is supported.
    /// </summary>
    public override async Task<ConversionResult> ConvertAsync(ISyncDataStore syncDataStore, string sourcePath, Guid jobId, Guid userId,
        bool intoExistingBrain, Guid brainId, Guid thoughtId, CancellationToken cancellationToken, Action<string>? progress)
    {
        if (!intoExistingBrain)
            return ConversionResult.Failed("A text outline can only be imported into an open brain.");

        var text = _fromFile ? await File.ReadAllTextAsync(sourcePath, cancellationToken) : sourcePath;
        var thoughts = new List<Thought>();
        var links = new List<Link>();
        var parents = new List<Thought>();
        foreach (var (depth, name) in ParseOutline(text))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var thought = Thought.CreateNew(name);
            thought.BrainId = brainId;
            thought.Kind = ThoughtKind.Normal;
            thought.ThoughtIconInfo = new WelreLio.Core.Model.Transient.ThoughtIconInfo(ThoughtIconType.NoIcon, "", 0);
            thoughts.Add(thought);
            var level = Math.Min(depth, parents.Count);
            parents.RemoveRange(level, parents.Count - level);
            var link = Link.CreateNew();
            link.BrainId = brainId;
            link.ThoughtIdA = level > 0 ? parents[level - 1].Id : thoughtId;
            link.ThoughtIdB = thought.Id;
            link.Relation = LinkRelation.Child;
            links.Add(link);
            parents.Add(thought);
        }
        progress?.Invoke($"{thoughts.Count}");

        await using (var writer = await syncDataStore.GetWriterAsync(jobId, SyncDataType.ThoughtsClipboard, "thoughts.json"))
            await JsonFileEntityStore.WriteEntitiesAsync(thoughts, writer);
        await using (var writer = await syncDataStore.GetWriterAsync(jobId, SyncDataType.ThoughtsClipboard, "links.json"))
            await JsonFileEntityStore.WriteEntitiesAsync(links, writer);
        await using (var writer = await syncDataStore.GetWriterAsync(jobId, SyncDataType.ThoughtsClipboard, "attachments.json"))
            await JsonFileEntityStore.WriteEntitiesAsync(new List<Attachment>(), writer);

        return new ConversionResult { DidSucceed = true, BrainId = brainId };
    }
}
