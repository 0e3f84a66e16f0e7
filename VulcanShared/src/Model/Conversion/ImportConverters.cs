using System.Text.RegularExpressions;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.DataExchange;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;

namespace VulcanShared;

/// <summary>One entry of an outline read from an import source.</summary>
public class ImportNode
{
    public string Name { get; set; } = "";
    /// <summary>Markdown notes of the thought; null for none.</summary>
    public string? Notes { get; set; }
    /// <summary>A file or folder the thought links to; null for none.</summary>
    public string? LinkedPath { get; set; }
    public List<ImportNode> Children { get; } = new();

    /// <summary>A single top entry is the outline's root; several go under a root of the given name.</summary>
    public static ImportNode Root(string name, IEnumerable<ImportNode> entries)
    {
        var list = entries.ToList();
        if (list.Count == 1)
            return list[0];
        var root = new ImportNode { Name = name };
        root.Children.AddRange(list);
        return root;
    }
}

/// <summary>
/// A format read as an outline: each entry becomes a child thought of its parent, with its notes
/// and linked file. Into an open brain the root becomes a child of the active thought; otherwise
/// the outline is a new brain named after the root, whose home thought is the root.
/// </summary>
public abstract class OutlineConverterBase : ConverterBase
{
    protected abstract Task<ImportNode> ReadOutlineAsync(string sourcePath, CancellationToken cancellationToken);

    /// <summary>Jump links between entries besides the outline's own (none by default).</summary>
    protected virtual IEnumerable<(ImportNode From, ImportNode To)> GetJumps(ImportNode root) => [];

    public override async Task<ConversionResult> ConvertAsync(ISyncDataStore syncDataStore, string sourcePath, Guid jobId, Guid userId,
        bool intoExistingBrain, Guid brainId, Guid thoughtId, CancellationToken cancellationToken, Action<string>? progress)
    {
        var root = await ReadOutlineAsync(sourcePath, cancellationToken);
        if (!intoExistingBrain)
            brainId = Guid.NewGuid();
        var meta = new DataExchangeMetaData { BrainId = brainId, ExchangeFormatVersion = DataExchangeConstants.EXCHANGE_FORMAT_VERSION };
        var thoughts = intoExistingBrain ? new List<Thought>() : new List<Thought> { CoreUtilities.CreatePinThought(brainId) };
        var links = new List<Link>();
        var attachments = new List<Attachment>();
        var ids = new Dictionary<ImportNode, Guid>();
        var mergeDirectory = syncDataStore.GetFinalPath(jobId);

        void AddLink(Guid a, Guid b, LinkRelation relation)
        {
            var link = Link.CreateNew();
            link.BrainId = brainId;
            link.ThoughtIdA = a;
            link.ThoughtIdB = b;
            link.Relation = relation;
            links.Add(link);
        }

        async Task AddAsync(ImportNode node, Guid? parentId)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var thought = Thought.CreateNew(node.Name);
            thought.BrainId = brainId;
            thought.Kind = ThoughtKind.Normal;
            // No icon until the importer works out those of thoughts with attachments (an empty info reads as an icon to load).
            thought.ThoughtIconInfo = new ThoughtIconInfo(ThoughtIconType.NoIcon, "", 0);
            thoughts.Add(thought);
            ids[node] = thought.Id;
            if (parentId != null)
                AddLink(parentId.Value, thought.Id, LinkRelation.Child);
            if (!string.IsNullOrEmpty(node.Notes))
            {
                // The notes file goes where the importer takes attachment files from:
                // <thought id>/<location> in the job's merge folder.
                var fileName = FileManager.GetNotesFileName(NoteType.MarkdownText);
                var bytes = System.Text.Encoding.UTF8.GetBytes(node.Notes);
                var note = new Attachment(brainId, thought.Id, Attachment.EntityType.Thought, fileName, fileName, bytes.Length, DateTime.UtcNow, AttachmentType.NotesV9) { NoteType = NoteType.MarkdownText };
                var path = Path.Combine(mergeDirectory, thought.Id.ToString(), BrainFilePathResolver.ResolveRelativeAttachmentLocation(note));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllBytesAsync(path, bytes, cancellationToken);
                attachments.Add(note);
                meta.AttachmentFileStates[note.Id] = AttachmentFileState.Included;
            }
            if (node.LinkedPath != null)
            {
                var isFolder = Directory.Exists(node.LinkedPath);
                attachments.Add(new Attachment(brainId, thought.Id, Attachment.EntityType.Thought, Path.GetFileName(node.LinkedPath), node.LinkedPath, 0,
                    isFolder ? Directory.GetLastWriteTimeUtc(node.LinkedPath) : File.GetLastWriteTimeUtc(node.LinkedPath),
                    isFolder ? AttachmentType.ExternalDirectory : AttachmentType.ExternalFile));
            }
            foreach (var child in node.Children)
                await AddAsync(child, thought.Id);
        }

        await AddAsync(root, intoExistingBrain ? thoughtId : null);
        foreach (var (from, to) in GetJumps(root))
            AddLink(ids[from], ids[to], LinkRelation.Jump);
        progress?.Invoke($"{ids.Count}");

        var settings = intoExistingBrain ? new List<BrainSetting>() : new List<BrainSetting>
        {
            new(brainId, BrainSettingKey.BrainName, root.Name),
            new(brainId, BrainSettingKey.HomeThoughtId, ids[root].ToString()),
        };
        async Task WriteAsync<T>(string fileName, IEnumerable<T> entities)
        {
            await using var writer = await syncDataStore.GetWriterAsync(jobId, SyncDataType.Merge, fileName);
            await JsonFileEntityStore.WriteEntitiesAsync(entities, writer);
        }
        await WriteAsync(DataExchangeConstants.META_JSON_FILE, new[] { meta });
        await WriteAsync(DataExchangeConstants.THOUGHTS_JSON_FILE, thoughts);
        await WriteAsync(DataExchangeConstants.LINKS_JSON_FILE, links);
        await WriteAsync(DataExchangeConstants.ATTACHMENTS_JSON_FILE, attachments);
        await WriteAsync(DataExchangeConstants.SETTINGS_JSON_FILE, settings);
        foreach (var empty in new[] { DataExchangeConstants.TOMBSTONES_JSON_FILE, DataExchangeConstants.MODIFICATIONLOGS_JSON_FILE, DataExchangeConstants.BRAINUSERS_JSON_FILE,
                     DataExchangeConstants.SYNC_POINTS_JSON_FILE, DataExchangeConstants.CALENDAR_EVENTS_JSON_FILE, DataExchangeConstants.FIELD_DEFINITIONS_JSON_FILE,
                     DataExchangeConstants.FIELD_INSTANCES_JSON_FILE })
            await WriteAsync(empty, Array.Empty<object>());

        return new ConversionResult
        {
            DidSucceed = true,
            BrainId = brainId,
            BrainAccessEntries = [new CoreBrainAccessEntry(brainId, userId, AccessType.Admin)],
        };
    }

    protected static IEnumerable<XElement> ChildrenNamed(XElement? element, string localName) =>
        element?.Elements().Where(e => e.Name.LocalName == localName) ?? [];
}

/// <summary>OPML: each outline element (text, _note) is an entry.</summary>
public class OpmlConverter : OutlineConverterBase
{
    protected override Task<ImportNode> ReadOutlineAsync(string sourcePath, CancellationToken cancellationToken)
    {
        var opml = XDocument.Load(sourcePath).Root!;
        var title = (string?)opml.Element("head")?.Element("title");
        return Task.FromResult(ImportNode.Root(string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(sourcePath) : title,
            Read(opml.Element("body"))));
    }

    static IEnumerable<ImportNode> Read(XElement? parent) => ChildrenNamed(parent, "outline").Select(o =>
    {
        var node = new ImportNode { Name = (string?)o.Attribute("text") ?? (string?)o.Attribute("title") ?? "", Notes = (string?)o.Attribute("_note") };
        node.Children.AddRange(Read(o));
        return node;
    });
}

/// <summary>FreeMind (.mm): each node element (TEXT, its NOTE rich content as text) is an entry.</summary>
public class FreeMindConverter : OutlineConverterBase
{
    protected override Task<ImportNode> ReadOutlineAsync(string sourcePath, CancellationToken cancellationToken) =>
        Task.FromResult(ImportNode.Root(Path.GetFileNameWithoutExtension(sourcePath), Read(XDocument.Load(sourcePath).Root)));

    static IEnumerable<ImportNode> Read(XElement? parent) => ChildrenNamed(parent, "node").Select(n =>
    {
        string? RichText(string type) => ChildrenNamed(n, "richcontent").FirstOrDefault(r => (string?)r.Attribute("TYPE") == type)?.Value.Trim();
        var node = new ImportNode { Name = (string?)n.Attribute("TEXT") ?? RichText("NODE") ?? "", Notes = RichText("NOTE") };
        node.Children.AddRange(Read(n));
        return node;
    });
}

/// <summary>MindManager (.mmap, a zip holding Document.xml): each Topic (its Text, notes preview) is an entry.</summary>
public class MmapConverter : OutlineConverterBase
{
    protected override Task<ImportNode> ReadOutlineAsync(string sourcePath, CancellationToken cancellationToken)
    {
        using var zip = new ZipFile(sourcePath);
        using var stream = zip.GetInputStream(zip.GetEntry("Document.xml"));
        var doc = XDocument.Load(stream);
        var topic = doc.Descendants().First(e => e.Name.LocalName == "Topic");
        return Task.FromResult(Read(topic));
    }

    static ImportNode Read(XElement topic)
    {
        var node = new ImportNode
        {
            Name = (string?)ChildrenNamed(topic, "Text").FirstOrDefault()?.Attribute("PlainText") ?? "",
            Notes = (string?)ChildrenNamed(topic, "NotesGroup").Descendants().FirstOrDefault(e => e.Name.LocalName == "NotesXhtmlData")?.Attribute("PreviewPlainText"),
        };
        foreach (var sub in ChildrenNamed(ChildrenNamed(topic, "SubTopics").FirstOrDefault(), "Topic"))
            node.Children.Add(Read(sub));
        return node;
    }
}

/// <summary>XMind (a zip holding content.json, or content.xml in older files): each sheet's topics are entries.</summary>
public class XMindConverter : OutlineConverterBase
{
    protected override Task<ImportNode> ReadOutlineAsync(string sourcePath, CancellationToken cancellationToken)
    {
        using var zip = new ZipFile(sourcePath);
        var name = Path.GetFileNameWithoutExtension(sourcePath);
        if (zip.GetEntry("content.json") is { } json)
        {
            using var reader = new StreamReader(zip.GetInputStream(json));
            var sheets = JArray.Parse(reader.ReadToEnd());
            return Task.FromResult(ImportNode.Root(name, sheets.Select(s => ReadJson(s["rootTopic"]!))));
        }
        using var stream = zip.GetInputStream(zip.GetEntry("content.xml"));
        var doc = XDocument.Load(stream);
        return Task.FromResult(ImportNode.Root(name, ChildrenNamed(doc.Root, "sheet").SelectMany(s => ChildrenNamed(s, "topic")).Select(ReadXml)));
    }

    static ImportNode ReadJson(JToken topic)
    {
        var node = new ImportNode { Name = (string?)topic["title"] ?? "", Notes = (string?)topic["notes"]?["plain"]?["content"] };
        foreach (var child in topic["children"]?["attached"] ?? new JArray())
            node.Children.Add(ReadJson(child));
        return node;
    }

    static ImportNode ReadXml(XElement topic)
    {
        var node = new ImportNode
        {
            Name = ChildrenNamed(topic, "title").FirstOrDefault()?.Value ?? "",
            Notes = ChildrenNamed(ChildrenNamed(topic, "notes").FirstOrDefault(), "plain").FirstOrDefault()?.Value,
        };
        foreach (var topics in ChildrenNamed(ChildrenNamed(topic, "children").FirstOrDefault(), "topics"))
            node.Children.AddRange(ChildrenNamed(topics, "topic").Select(ReadXml));
        return node;
    }
}

/// <summary>
/// A folder of markdown files: the folder and each subfolder is an entry, each .md file an entry
/// named after the file with its text as notes. Hidden folders (".name") are left out.
/// </summary>
public class MarkdownFilesConverter : OutlineConverterBase
{
    protected override async Task<ImportNode> ReadOutlineAsync(string sourcePath, CancellationToken cancellationToken)
    {
        if (File.Exists(sourcePath))
            return await ReadFileAsync(sourcePath, cancellationToken);
        var node = new ImportNode { Name = Path.GetFileName(Path.TrimEndingDirectorySeparator(sourcePath)) };
        foreach (var directory in Directory.GetDirectories(sourcePath).Where(d => !Path.GetFileName(d).StartsWith('.')).Order())
            node.Children.Add(await ReadOutlineAsync(directory, cancellationToken));
        foreach (var file in Directory.GetFiles(sourcePath, "*.md").Order())
            node.Children.Add(await ReadFileAsync(file, cancellationToken));
        return node;
    }

    static async Task<ImportNode> ReadFileAsync(string file, CancellationToken cancellationToken) =>
        new() { Name = Path.GetFileNameWithoutExtension(file), Notes = await File.ReadAllTextAsync(file, cancellationToken) };
}

/// <summary>An Obsidian vault: markdown files as in <see cref="MarkdownFilesConverter"/>, and each [[wiki link]] to another note a jump link.</summary>
public class ObsidianVaultConverter : MarkdownFilesConverter
{
    static readonly Regex WikiLinkRx = new(@"\[\[([^\]|#]+)");

    protected override IEnumerable<(ImportNode From, ImportNode To)> GetJumps(ImportNode root)
    {
        var all = new List<ImportNode>();
        void Collect(ImportNode n) { all.Add(n); n.Children.ForEach(Collect); }
        Collect(root);
        var notesByName = all.Where(n => n.Notes != null).GroupBy(n => n.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var from in all.Where(n => n.Notes != null))
            foreach (var target in WikiLinkRx.Matches(from.Notes!).Select(m => Path.GetFileName(m.Groups[1].Value.Trim())).Distinct(StringComparer.OrdinalIgnoreCase))
                if (notesByName.TryGetValue(target, out var to) && to != from)
                    yield return (from, to);
    }
}

/// <summary>
/// A folder tree: each folder is an entry linked to its folder; with <see cref="CreateThoughtsForFiles"/>
/// each file is one too. Folders that are symbolic links are followed only through <see cref="ResolveSymbolicLink"/>.
/// </summary>
public class FolderConverter : OutlineConverterBase
{
    public Func<string, string>? ResolveSymbolicLink { get; }
    public bool CreateThoughtsForFiles { get; }

    public FolderConverter(Func<string, string>? resolveSymbolicLink, bool createThoughtsForFiles)
    {
        ResolveSymbolicLink = resolveSymbolicLink;
        CreateThoughtsForFiles = createThoughtsForFiles;
    }

    protected override Task<ImportNode> ReadOutlineAsync(string sourcePath, CancellationToken cancellationToken) =>
        Task.FromResult(Read(sourcePath, cancellationToken));

    ImportNode Read(string folder, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var node = new ImportNode { Name = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder)), LinkedPath = folder };
        foreach (var directory in Directory.GetDirectories(folder).Order())
        {
            var target = directory;
            if (new DirectoryInfo(directory).LinkTarget != null)
            {
                if (ResolveSymbolicLink == null)
                    continue;
                target = ResolveSymbolicLink(directory);
            }
            var child = Read(target, cancellationToken);
            child.Name = Path.GetFileName(directory);
            node.Children.Add(child);
        }
        if (CreateThoughtsForFiles)
            node.Children.AddRange(Directory.GetFiles(folder).Order().Select(f => new ImportNode { Name = Path.GetFileName(f), LinkedPath = f }));
        return node;
    }
}

/// <summary>
/// A brain archive (.brz, as written by the export): unpacked into the job's merge folder and
/// imported as it is. An archive that names its members can be restored by them only; one made
/// for anyone to restore names none, and the importing user becomes its admin.
/// </summary>
public class BRZConverter : ConverterBase
{
    public override bool IsConversion => false;

    public override async Task<ConversionResult> ConvertAsync(ISyncDataStore syncDataStore, string sourcePath, Guid jobId, Guid userId,
        bool intoExistingBrain, Guid brainId, Guid thoughtId, CancellationToken cancellationToken, Action<string>? progress)
    {
        var mergeDirectory = syncDataStore.GetFinalPath(jobId);
        await FileUtility.UnzipAsync(sourcePath, mergeDirectory);

        DataExchangeMetaData meta;
        using (var reader = await syncDataStore.GetReaderAsync(jobId, SyncDataType.Merge, DataExchangeConstants.META_JSON_FILE))
            meta = JsonConvert.DeserializeObject<DataExchangeMetaData>(await reader.ReadLineAsync() ?? "")
                ?? throw new InvalidDataException("The brain archive has no meta data.");
        meta.AddMissingEntityFiles(mergeDirectory);

        var entries = new List<CoreBrainAccessEntry>();
        if (syncDataStore.Exists(jobId, SyncDataType.Merge, DataExchangeConstants.ACCESS_JSON_FILE))
        {
            using var reader = await syncDataStore.GetReaderAsync(jobId, SyncDataType.Merge, DataExchangeConstants.ACCESS_JSON_FILE);
            await foreach (var entry in JsonFileEntityStore.ReadEntitiesAsync<CoreBrainAccessEntry>(reader))
                entries.Add(entry);
        }
        if (entries.Count == 0)
            entries.Add(new CoreBrainAccessEntry(meta.BrainId, userId, AccessType.Admin));
        else if (!entries.Any(e => e.AccessorId == userId))
            return ConversionResult.Failed("This brain archive can only be restored by a member of the brain.");

        return new ConversionResult { DidSucceed = true, BrainId = meta.BrainId, BrainAccessEntries = entries };
    }
}
