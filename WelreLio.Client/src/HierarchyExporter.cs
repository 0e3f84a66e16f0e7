using System.Text;
using Keza.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;

namespace WelreLio.Client;

/// <summary>
/// Turns the thoughts of a clipboard bundle into a parent → child tree (from the bundle's child and
/// parent links between bundle thoughts) and writes it out as a text outline or as nested folders.
/// <see cref="Process"/> must run first. A thought reachable under several parents appears under
/// each of them; a thought is never nested inside itself (cycles stop at the repeat).
/// </summary>
public class HierarchyExporter
{
    private const string INDENT = "\t";
    private const string NOTES_ASSET_FOLDER = "assets";
    private const int MAX_FOLDER_NAME_LENGTH = 100;

    private readonly BrainContext brainContext;
    private readonly ThoughtClipboardBundle bundle;

    private readonly Dictionary<Guid, Thought> thoughts = new();
    private readonly Dictionary<Guid, List<Guid>> children = new();
    private readonly List<Guid> roots = new();
    private bool processed;

    public HierarchyExporter(BrainContext brainContext, ThoughtClipboardBundle bundle)
    {
        this.brainContext = brainContext;
        this.bundle = bundle ?? new ThoughtClipboardBundle();
    }

    /// <summary>The top-level thoughts (no parent in the bundle), after <see cref="Process"/>.</summary>
    public IReadOnlyList<Guid> Roots => roots;

    /// <summary>The children of a thought in output order, after <see cref="Process"/>.</summary>
    public IReadOnlyList<Guid> GetChildren(Guid thoughtId) =>
        children.TryGetValue(thoughtId, out var list) ? list : Array.Empty<Guid>();

    /// <summary>
    /// Builds the tree. Roots keep the bundle's copy order (OrderedThoughtIdList, then group order);
    /// children are ordered by name. When every thought has a parent (a cycle), the first thought
    /// in copy order becomes the root.
    /// </summary>
    public void Process()
    {
        thoughts.Clear();
        children.Clear();
        roots.Clear();

        foreach (var thought in bundle.NormalThoughts)
            thoughts.TryAdd(thought.Id, thought);

        var hasParent = new HashSet<Guid>();
        foreach (var link in bundle.Links)
        {
            Guid parent, child;
            if (link.Relation == LinkRelation.Child)
                (parent, child) = (link.ThoughtIdA, link.ThoughtIdB);
            else if (link.Relation == LinkRelation.Parent)
                (parent, child) = (link.ThoughtIdB, link.ThoughtIdA);
            else
                continue;

            if (parent == child || !thoughts.ContainsKey(parent) || !thoughts.ContainsKey(child))
                continue;

            if (!children.TryGetValue(parent, out var list))
                children[parent] = list = new List<Guid>();
            if (!list.Contains(child))
                list.Add(child);
            hasParent.Add(child);
        }

        foreach (var list in children.Values)
            list.Sort((a, b) => string.Compare(thoughts[a].Name, thoughts[b].Name, StringComparison.CurrentCultureIgnoreCase));

        var order = (bundle.OrderedThoughtIdList ?? []).Where(thoughts.ContainsKey)
            .Concat(bundle.NormalThoughts.Select(t => t.Id))
            .Distinct()
            .ToList();

        roots.AddRange(order.Where(id => !hasParent.Contains(id)));

        // Thoughts only reachable through a cycle: start from the first unreached one in copy order.
        var reached = new HashSet<Guid>();
        foreach (var root in roots)
            MarkReached(root, reached);
        foreach (var id in order)
        {
            if (reached.Contains(id))
                continue;
            roots.Add(id);
            MarkReached(id, reached);
        }

        processed = true;
    }

    private void MarkReached(Guid id, HashSet<Guid> reached)
    {
        var stack = new Stack<Guid>();
        stack.Push(id);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (!reached.Add(current))
                continue;
            foreach (var child in GetChildren(current))
                stack.Push(child);
        }
    }

    /// <summary>
    /// The text outline: one thought name per line, indented by one tab per depth; with
    /// <paramref name="includeNotes"/> the thought's notes (as markdown) follow it, one level
    /// deeper.
    /// </summary>
    public async Task<string> GetHierarchyAsStringAsync(bool includeNotes)
    {
        EnsureProcessed();
        var builder = new StringBuilder();
        var path = new HashSet<Guid>();
        foreach (var root in roots)
            await AppendOutlineAsync(builder, root, 0, includeNotes, path);
        return builder.ToString();
    }

    private async Task AppendOutlineAsync(StringBuilder builder, Guid id, int depth, bool includeNotes, HashSet<Guid> path)
    {
        if (!path.Add(id))
            return;

        string indent = string.Concat(Enumerable.Repeat(INDENT, depth));
        builder.Append(indent).AppendLine(thoughts[id].Name ?? "");

        if (includeNotes)
        {
            string notes = await GetNotesAsMarkdownAsync(id);
            if (notes.Length > 0)
            {
                string noteIndent = indent + INDENT;
                foreach (var line in notes.Replace("\r\n", "\n").TrimEnd('\n').Split('\n'))
                    builder.Append(noteIndent).AppendLine(line);
            }
        }

        foreach (var child in GetChildren(id))
            await AppendOutlineAsync(builder, child, depth + 1, includeNotes, path);

        path.Remove(id);
    }

    private async Task<string> GetNotesAsMarkdownAsync(Guid id)
    {
        NotesResponse response = await brainContext.GetNotesAsync(id, Attachment.EntityType.Thought);
        if (!response.IsSuccess() || response.Notes == "")
            return "";

        return response.NoteType switch
        {
            NoteType.MarkdownText or NoteType.PlainText => response.Notes,
            NoteType.RichNoteWithNoParagraphGaps or NoteType.RichNoteWithParagraphGaps => HtmlConverter.ConvertToMarkdown(response.Notes, true, false, true),
            _ => "",
        };
    }

    /// <summary>
    /// One folder per thought under <paramref name="path"/>, children nested in their parent's
    /// folder. The first place a thought is met gets the real folder (with its notes written by
    /// <paramref name="onWriteNotes"/> and its markdown images copied to the notes asset folder);
    /// each later place gets a symbolic link through <paramref name="onCreateSymbolicLink"/>
    /// (atPath, destPath). Progress is reported in percent from 5 to 100; cancellation stops
    /// between thoughts.
    /// </summary>
    public async Task OutputAsFoldersAsync(
        string path,
        Action<string, string> onCreateSymbolicLink,
        Action<NotesResponse, string, string> onWriteNotes,
        Action<string, double>? progress,
        CancellationToken ct)
    {
        EnsureProcessed();
        Directory.CreateDirectory(path);

        var firstFolder = new Dictionary<Guid, string>();
        int total = Math.Max(1, thoughts.Count);
        var pathSet = new HashSet<Guid>();

        var rootNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            if (ct.IsCancellationRequested)
                return;
            await OutputFolderAsync(path, root, rootNames, firstFolder, pathSet, total, onCreateSymbolicLink, onWriteNotes, progress, ct);
        }

        progress?.Invoke(WelreLio.Core.Localization.GetText("Export.Saving"), 100);
    }

    private async Task OutputFolderAsync(string parentPath, Guid id, HashSet<string> siblingNames,
        Dictionary<Guid, string> firstFolder, HashSet<Guid> pathSet, int total,
        Action<string, string> onCreateSymbolicLink, Action<NotesResponse, string, string> onWriteNotes,
        Action<string, double>? progress, CancellationToken ct)
    {
        if (ct.IsCancellationRequested || pathSet.Contains(id))
            return;

        var thought = thoughts[id];
        string folderName = GetUniqueFolderName(thought.Name, siblingNames);
        string folderPath = Path.Combine(parentPath, folderName);

        if (firstFolder.TryGetValue(id, out var existing))
        {
            onCreateSymbolicLink?.Invoke(folderPath, existing);
            return;
        }

        Directory.CreateDirectory(folderPath);
        firstFolder[id] = folderPath;

        NotesResponse notes = await brainContext.GetNotesAsync(id, Attachment.EntityType.Thought, notesAssetFolder: NOTES_ASSET_FOLDER);
        if (notes.IsSuccess() && notes.Notes != "")
        {
            CopyNotesImages(id, folderPath);
            onWriteNotes?.Invoke(notes, folderPath, NOTES_ASSET_FOLDER);
        }

        progress?.Invoke(thought.Name ?? "", 5 + 95.0 * firstFolder.Count / total);

        pathSet.Add(id);
        var childNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var child in GetChildren(id))
            await OutputFolderAsync(folderPath, child, childNames, firstFolder, pathSet, total, onCreateSymbolicLink, onWriteNotes, progress, ct);
        pathSet.Remove(id);
    }

    /// <summary>Copies the thought's markdown images (.data/md-images of its notes folder) into the asset folder.</summary>
    private void CopyNotesImages(Guid id, string folderPath)
    {
        string notesDirectory = brainContext.GetNotesDirectoryForExport(id);
        if (string.IsNullOrEmpty(notesDirectory))
            return;

        string source = Path.Combine(notesDirectory, WelreLio.Core.FileSystem.FileManager.THOUGHT_DATA_FOLDER, WelreLio.Core.FileSystem.FileManager.MARKDOWN_IMAGES_FOLDER);
        if (!Directory.Exists(source))
            return;

        string dest = Path.Combine(folderPath, NOTES_ASSET_FOLDER);
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), true);
    }

    /// <summary>
    /// A file-system safe folder name for a thought: invalid characters become '_', trailing dots
    /// and spaces are dropped, long names are cut, and " (2)", " (3)"… make siblings unique.
    /// </summary>
    internal static string GetUniqueFolderName(string? name, HashSet<string> siblingNames)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToHashSet();
        var clean = new string((name ?? "").Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.', ' ');
        if (clean.Length > MAX_FOLDER_NAME_LENGTH)
            clean = clean.Substring(0, MAX_FOLDER_NAME_LENGTH).TrimEnd('.', ' ');
        if (clean.Length == 0 || clean == "." || clean == "..")
            clean = "_";

        string candidate = clean;
        for (int n = 2; !siblingNames.Add(candidate); n++)
            candidate = $"{clean} ({n})";
        return candidate;
    }

    private void EnsureProcessed()
    {
        if (!processed)
            Process();
    }
}
