using System.Collections.Concurrent;
using Keza.Model;
using WelreLio.Client.AttachmentCreation;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using EntityType = WelreLio.Core.Model.Attachment.EntityType;

namespace WelreLio.Client;

/// <summary>
/// Members the other pieces and the screens call on BrainContext that no piece declared: brain
/// settings and attachment removal through the connector, reading notes, the filters' effect on
/// the active thought, and the caches of markdown derived from thoughts (backlinks, unlinked
/// mentions), which any change to thoughts invalidates.
/// </summary>
public abstract partial class BrainContext
{
    /// <summary>The notes folder of a source, for exporters outside BrainContext (HierarchyExporter).</summary>
    internal string GetNotesDirectoryForExport(Guid sourceId) => GetNotesDirectory(sourceId);

    private readonly ConcurrentDictionary<(Guid, bool, SortMethod), string> backlinksMarkdownCache = new();
    private readonly ConcurrentDictionary<(Guid, bool, bool, SortMethod, object?), (string, IReadOnlyList<(int MetadocLineNum, Guid SourceThoughtId, int SourceLineNum)>)> unlinkedMentionsMarkdownCache = new();

    /// <summary>
    /// An image file that changed on disk (icon, wallpaper) is loaded again the next time it is
    /// shown, as the sync code does for changed attachment images.
    /// </summary>
    protected static void RemoveImageFromCache(string? path)
    {
        if (!string.IsNullOrEmpty(path))
            KezaImageManager.Instance.ForceImageReload(path);
    }

    /// <summary>The longest file or folder name most file systems accept.</summary>
    private const int MAX_ATTACHMENT_NAME_LENGTH = 255;

    /// <summary>
    /// Checks that the file or folder name at the end of an attachment's path fits the file
    /// system's name length; error tells why not.
    /// </summary>
    public static bool VerifyAttachmentNameLength(AttachmentType type, string path, out string error)
    {
        string name = Path.GetFileName(path.TrimEnd('/', '\\'));
        error = name.Length > MAX_ATTACHMENT_NAME_LENGTH
            ? $"The name of the {type} attachment '{name}' is longer than {MAX_ATTACHMENT_NAME_LENGTH} characters."
            : string.Empty;
        return error.Length == 0;
    }

    public async Task<BrainSettingListResponse> GetBrainSettingListAsync()
    {
        using var _ = BeginOperation();
        return await BrainLogicConnector.GetBrainSettingListAsync(Brain.Id);
    }

    public async Task<BasicResponse> SetAttachmentLocationAsync(string newLocation, AttachmentType newType, Guid attachmentId)
    {
        using var _ = BeginOperation();
        return await BrainLogicConnector.SetAttachmentLocationAsync(Brain.Id, attachmentId, newType, newLocation);
    }

    public async Task<AttachmentsResponse> DeleteAttachmentFromBlobstoreAsync(Attachment attachment, Attachment? hiddenTextAttachment, bool updateUndoRedoStack)
    {
        using var _ = BeginOperation();
        return await BrainLogicConnector.DeleteAttachmentFromBlobstoreAsync(Brain.Id, attachment, hiddenTextAttachment, updateUndoRedoStack);
    }

    /// <summary>Thoughts of this brain whose names match the query, best first.</summary>
    public async Task<List<Thought>> SearchForThoughtsAsync(string query, bool hidePrivateThoughts, int maxResults)
    {
        using var _ = BeginOperation();
        var results = await searcher.PerformSearchInCurrentBrainAsync(query, maxResults, this, _ => { }, new CancellationTokenSource(),
            SearchMode.ThoughtName, hidePrivateThoughtsSettingOverride: hidePrivateThoughts);
        return results.SearchResults.Select(r => r.Source).OfType<Thought>().ToList();
    }

    /// <summary>Search hits in the text of this brain's notes and attachments.</summary>
    public async Task<List<SearchResult>> AttachmentSearchAsync(string query)
    {
        using var _ = BeginOperation();
        var results = await searcher.PerformSearchInCurrentBrainAsync(query, int.MaxValue, this, _ => { }, new CancellationTokenSource(), SearchMode.AttachmentContent);
        return results.SearchResults;
    }

    /// <summary>
    /// Moves attachments of one source to newIndex among its top-level attachments, keeping their
    /// order; the source's attachments are then numbered 0, 1, 2... and each changed position is saved.
    /// </summary>
    public async Task SetAttachmentIndexAsync(int newIndex, List<Attachment> attachmentsToMove)
    {
        using var _ = BeginOperation();
        if (attachmentsToMove.Count == 0)
            return;

        var first = attachmentsToMove[0];
        var response = await GetTopLevelAttachmentsAsync(first.SourceId, first.SourceType, true);
        if (response.HasErrors())
            return;

        var movedIds = attachmentsToMove.Select(a => a.Id).ToHashSet();
        var ordered = response.Item.OrderBy(a => a.Position).Where(a => !movedIds.Contains(a.Id)).ToList();
        ordered.InsertRange(Math.Clamp(newIndex, 0, ordered.Count), attachmentsToMove);

        for (int i = 0; i < ordered.Count; i++)
        {
            if (ordered[i].Position != i)
                await BrainLogicConnector.SetAttachmentPositionAsync(Brain.Id, ordered[i].Id, i);
        }
    }

    public async Task<AttachmentsResponse> RemoveAttachmentAsync(Guid attachmentId, bool isUserAction = true)
    {
        using var _ = BeginOperation();
        return await BrainLogicConnector.RemoveAttachmentAsync(Brain.Id, attachmentId, isUserAction);
    }

    /// <summary>
    /// The wallpaper shown for the brain: with getBestAttOnly, the active thought's dynamic
    /// wallpaper when there is one; otherwise the brain's own "wallpaper.*" attachment.
    /// </summary>
    public async Task<(Attachment? wallpaper, bool isDynamic)> GetWallpaperAttachmentAsync(bool getBestAttOnly = false)
    {
        if (getBestAttOnly && CurrentBrainDynamicWallpaper != null)
            return (CurrentBrainDynamicWallpaper, true);

        var response = await GetTopLevelAttachmentsAsync(Brain.Id, EntityType.Brain);
        var wallpaper = response.HasErrors() ? null : response.Item.FirstOrDefault(a => a.Name?.StartsWith("wallpaper.") == true);
        return (wallpaper, false);
    }

    /// <summary>
    /// Makes the image file the brain's wallpaper (replacing any earlier one); the file is only
    /// read, the caller keeps it. The cached wallpaper image is reloaded afterwards.
    /// </summary>
    public async Task SetOrChangeWallpaperAsync(string filePath)
    {
        using var _ = BeginOperation();
        await using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            await BrainLogicConnector.ChangeWallpaperAsync(Brain.Id, stream);

        var path = await GetWallpaperPathAsync();
        if (path != null)
            RemoveImageFromCache(path);
    }

    /// <summary>
    /// Makes the image file the brain's icon (replacing any earlier one); the file is only read,
    /// the caller keeps it.
    /// </summary>
    public async Task SetOrChangeBrainIconAsync(string filePath)
    {
        using var _ = BeginOperation();
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        await BrainLogicConnector.ChangeBrainIconAsync(Brain.Id, stream);
    }

    private static readonly System.Text.RegularExpressions.Regex NoteLinkUrlRegex =
        new(@"\]\((brain://[^)\s]*)\)", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Records which thoughts of this brain the markdown notes of a thought link to (brain://
    /// thought links, same-brain short form or host/brain/thought form naming this brain); the set
    /// replaces what was recorded for that thought before. Read back with
    /// <see cref="GetNoteOutgoingRefs"/>.
    /// </summary>
    public void RecordNoteOutgoingRefsFromMarkdown(Guid thoughtId, string? markdown)
    {
        var refs = new HashSet<Guid>();
        if (!string.IsNullOrEmpty(markdown))
        {
            foreach (System.Text.RegularExpressions.Match m in NoteLinkUrlRegex.Matches(markdown))
            {
                var type = CoreUtilities.ParseNotesLink(m.Groups[1].Value, out var brainId, out var targetId, out _);
                if (type == NotesLinkType.ThoughtLink || (type == NotesLinkType.BrainAndThoughtLink && brainId == Brain?.Id))
                    if (targetId != thoughtId)
                        refs.Add(targetId);
            }
        }
        _noteOutgoingRefs[thoughtId] = refs;
    }

    /// <summary>The thoughts the notes of a thought were last recorded as linking to; empty when none were recorded.</summary>
    public IReadOnlyCollection<Guid> GetNoteOutgoingRefs(Guid thoughtId) =>
        _noteOutgoingRefs.TryGetValue(thoughtId, out var refs) ? refs : Array.Empty<Guid>();

    /// <summary>
    /// Moves a thought of the graph to a new index within its zone around the active
    /// thought (children, parents or jumps, searched in that order), through the link positions
    /// of <see cref="ReorderLinkFromNaturalOrderAsync"/>; the graph's zones must be in the order
    /// shown (the plex's graph). Siblings, which have no link to the active thought, and thoughts
    /// not in the graph are left as they are.
    /// </summary>
    public async Task SetThoughtToIndexAsync(Guid thoughtId, int index, ThoughtGraph graph)
    {
        if (graph?.ActiveThought == null)
            return;

        var zone = new[] { graph.Children, graph.Parents, graph.Jumps }
            .FirstOrDefault(list => list != null && list.Any(t => t.Id == thoughtId));
        if (zone == null)
            return;

        await ReorderLinkFromNaturalOrderAsync(index, thoughtId, graph.ActiveThought.Id, zone, graph.Links);
    }

    /// <summary>
    /// Creates a new thought linked from the active thought in <paramref name="direction"/> (child,
    /// parent or jump; no value creates an orphan), named after the file, with the file copied
    /// into the brain as its attachment (the source is left in place). Returns the new thought, or
    /// null when nothing was created.
    /// </summary>
    public async Task<Thought?> CreateThoughtFromFileAsync(LinkRelation direction, string filePath)
    {
        using var _ = BeginOperation(nameof(CreateThoughtFromFileAsync));
        Guid parentId = direction == LinkRelation.NoValue ? Guid.Empty : ActiveThoughtId;
        var destination = new NewThoughtAttachmentDestination(parentId, direction == LinkRelation.NoValue ? LinkRelation.Child : direction);

        var group = await AttachmentCreationOperationGroup.Create(
            AlertClientId,
            new[] { filePath },
            GetAttachmentsDispositionDictionary(AttachmentDisposition.InternalAndLeaveSource, filePath),
            AttachmentConflictResolution.AskUser,
            notificationManager,
            () => destination,
            WelreLio.Core.Model.Transient.UrlUpdateType.FaviconOnly);

        var response = await ProcessAttachmentCreationOperationGroupAsync(group, activateThought: false);
        if (!response.IsSuccess() || destination.EntityId == Guid.Empty)
            return null;

        return (await GetThoughtAsync(destination.EntityId, false)).Thought;
    }

    /// <summary>
    /// One new thought per file directly in the folder (hidden files and sub-folders skipped, in
    /// name order), each made as <see cref="CreateThoughtFromFileAsync"/> does. Returns the last
    /// thought created, or null when none was.
    /// </summary>
    public async Task<Thought?> CreateThoughtsFromFolderAsync(LinkRelation direction, string folderPath)
    {
        if (!Directory.Exists(folderPath))
            return null;

        Thought? last = null;
        var files = new DirectoryInfo(folderPath).GetFiles()
            .Where(f => !f.Attributes.HasFlag(FileAttributes.Hidden) && !f.Name.StartsWith('.'))
            .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase);
        foreach (var file in files)
            last = await CreateThoughtFromFileAsync(direction, file.FullName) ?? last;
        return last;
    }

    /// <summary>
    /// The brain's own attachment holding the named file (such as
    /// <see cref="Attachment.KEYBOARD_SHORTCUTS_FILE_KEY"/>), or null when it has none.
    /// </summary>
    public async Task<Attachment?> GetBrainAttachmentAsync(string fileName)
    {
        var response = await GetTopLevelAttachmentsAsync(Brain.Id, EntityType.Brain);
        return response.HasErrors() ? null : response.Item.FirstOrDefault(a => a.IsBrainAttachment && a.Location == fileName);
    }

    /// <summary>
    /// Attaches the stream's content to the brain under the file name. The attachment is dated
    /// when it is written, or at <paramref name="timestampOverride"/> (a seeded default file dated
    /// back, so that any copy a user saved elsewhere is newer and wins when they meet).
    /// </summary>
    public async Task<AttachmentsResponse> CreateBrainAttachmentAsync(string fileName, Stream content, DateTime? timestampOverride = null)
    {
        using var _ = BeginOperation();
        if (timestampOverride is not { } timestamp)
            return await BrainLogicConnector.WriteBrainFileAsync(Brain.Id, fileName, content);
        var attachment = new Attachment(Brain.Id, Brain.Id, EntityType.Brain, fileName, fileName, 0, timestamp, AttachmentType.InternalFile);
        return await BrainLogicConnector.UpdateAttachmentAsync(Brain.Id, Brain.Id, EntityType.Brain, attachment, content, timestamp, timestamp, null, false);
    }

    /// <summary>
    /// Replaces the file content of one of the brain's own attachments; only a user's action can
    /// be undone.
    /// </summary>
    public async Task<AttachmentsResponse> UpdateBrainAttachmentAsync(Attachment attachment, Stream content, bool isUserAction)
    {
        using var _ = BeginOperation();
        return await BrainLogicConnector.UpdateAttachmentAsync(Brain.Id, attachment.SourceId, attachment.SourceType, attachment, content,
            attachment.CreationDateTime, DateTime.UtcNow, null, isUserAction);
    }

    /// <summary>The brain's attachments of the type at the location (a url or a path).</summary>
    public async Task<GenericResponse<List<Attachment>>> GetAttachmentsByLocationAsync(AttachmentType type, string location)
    {
        using var _ = BeginOperation();
        var response = await BrainLogicConnector.GetAttachmentsByLocationAsync(BrainId, type, location);
        return response.HasErrors()
            ? GenericResponse<List<Attachment>>.CreateError(response.Errors)
            : GenericResponse<List<Attachment>>.CreateSuccess(response.Data?.Attachments ?? new List<Attachment>());
    }

    /// <summary>The file of the brain's icon, or null when it has none.</summary>
    public async Task<string?> GetBrainIconPathAsync()
    {
        var icon = await GetBrainAttachmentAsync(Attachment.BRAIN_ICON_FILE_KEY);
        return icon == null ? null : Brain.BrainFilePathResolver.ResolveFullAttachmentLocation(icon);
    }

    /// <summary>Removes the brain's icon attachment, if it has one.</summary>
    public async Task RemoveBrainIconAttachmentAsync()
    {
        var icon = await GetBrainAttachmentAsync(Attachment.BRAIN_ICON_FILE_KEY);
        if (icon != null)
            await RemoveAttachmentAsync(icon.Id);
    }

    /// <summary>The file of the brain's wallpaper, or null when it has none.</summary>
    public async Task<string?> GetWallpaperPathAsync()
    {
        var (wallpaper, _) = await GetWallpaperAttachmentAsync();
        return wallpaper == null ? null : Brain.BrainFilePathResolver.ResolveFullAttachmentLocation(wallpaper);
    }

    /// <summary>The notes of a thought or link as markdown; empty when it has none.</summary>
    public async Task<string> GetNoteInMarkdownFormatAsync(Guid sourceId)
    {
        return (await GetMarkdownForNotesAsync(sourceId, EntityType.Unknown, false)).markdown;
    }

    /// <summary>
    /// Reads the notes file of a source. HTML notes get their asset base URL back (and, when asked,
    /// missing asset attachments restored); a source without notes gives empty markdown.
    /// </summary>
    public async Task<NotesResponse> GetNotesAsync(Guid sourceId, EntityType sourceType = EntityType.Unknown, bool useInternalProtocol = false,
        bool embedVideos = false, bool attemptAttachmentRestore = false, string? notesAssetFolder = null, CancellationTokenSource? cts = null)
    {
        using var scope = BeginOperation();

        var notesAttachment = await GetNotesAttachmentAsync(sourceId, sourceType);
        if (notesAttachment == null)
            return NotesResponse.CreateSuccess("", NoteType.MarkdownText);

        string path = Brain.BrainFilePathResolver.ResolveFullAttachmentLocation(notesAttachment);
        if (!File.Exists(path))
            return NotesResponse.CreateError($"Notes file not found: {path}");

        string notes = await File.ReadAllTextAsync(path);
        NoteType noteType = notesAttachment.NoteType;
        if (noteType == NoteType.RichNoteWithParagraphGaps || noteType == NoteType.RichNoteWithNoParagraphGaps)
        {
            if (attemptAttachmentRestore)
                (_, notes) = await RestoreMissingNotesAssetAttachmentsAndMakeNotesReadyAsync(sourceId, notesAttachment.SourceType, notes, useInternalProtocol, embedVideos, notesAssetFolder, cts);
            else
                notes = MakeNotesReadyWithBaseUrl(notes, notesAssetFolder ?? GetNotesBaseUrl(GetNotesDirectory(sourceId), useInternalProtocol), useInternalProtocol, embedVideos);
        }

        return NotesResponse.CreateSuccess(notes, noteType);
    }

    /// <summary>
    /// The reverse of GetCleanedUpNotesContent for stored notes: the base URL placeholder is
    /// replaced with the notes folder's URL; with <paramref name="useInternalProtocol"/> the file
    /// addresses in links and sources take the internal protocol, and with
    /// <paramref name="embedVideos"/> a link to a video service (as the stored notes keep a
    /// video frame) becomes the video's frame again.
    /// </summary>
    protected static string MakeNotesReadyWithBaseUrl(string notes, string baseUrl, bool useInternalProtocol, bool embedVideos)
    {
        notes = notes.Replace(Attachment.NOTES_THOUGHT_BASE_URL, baseUrl);
        if (useInternalProtocol)
            notes = Sys.HtmlUtility.SmartReplace(AddressAttributeRegex, notes, FILE_PROTOCOL, INTERNAL_FILE_PROTOCOL);
        if (embedVideos)
            notes = AddressLinkRegex.Replace(notes, m =>
            {
                var url = System.Net.WebUtility.HtmlDecode(m.Groups[1].Value);
                return AttachmentPreviewHelper.UrlLooksLikeVideoService(url) ? AttachmentPreviewHelper.GetHtmlForDisplayingVideo(url) ?? m.Value : m.Value;
            });
        return notes;
    }

    private static readonly System.Text.RegularExpressions.Regex AddressAttributeRegex = new(@"\b(?:src|href)\s*=\s*[""'][^""']*[""']",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>A link whose text is its own address, as HtmlUtility.ReplaceIframesWithUrls writes one for a frame.</summary>
    private static readonly System.Text.RegularExpressions.Regex AddressLinkRegex = new(@"<a href=""([^""]*)"">\1</a>");

    /// <summary>
    /// After the filters or thoughts changed: when the active thought is now hidden (forgotten
    /// while forgotten thoughts are left out, or private while private thoughts are hidden), the
    /// home thought is activated instead.
    /// </summary>
    public async Task CheckIfActiveThoughtWillBeHiddenAsync()
    {
        if (ActiveThought == null)
            return;

        var thought = (await GetThoughtAsync(ActiveThought.Id, false)).Thought;
        bool hidden = thought == null
            || (!IncludeForgottenThoughts && thought.IsForgotten)
            || (ShouldHidePrivateThoughts && thought.IsPrivate);
        if (hidden && Brain.HomeThoughtId != ActiveThought.Id)
            await ActivateThoughtAsync(Brain.HomeThoughtId);
    }

    /// <summary>Drops the markdown derived from thoughts, which any change to thoughts can make stale.</summary>
    public void InvalidateDerivedThoughtCaches()
    {
        backlinksMarkdownCache.Clear();
        unlinkedMentionsMarkdownCache.Clear();
    }

    public bool TryGetCachedBacklinksMarkdown(Guid sourceId, bool hidePrivate, SortMethod sortMethod, out string markdown)
    {
        return backlinksMarkdownCache.TryGetValue((sourceId, hidePrivate, sortMethod), out markdown!);
    }

    public void CacheBacklinksMarkdown(Guid sourceId, bool hidePrivate, SortMethod sortMethod, string markdown)
    {
        backlinksMarkdownCache[(sourceId, hidePrivate, sortMethod)] = markdown;
    }

    public bool TryGetCachedUnlinkedMentionsMarkdown(Guid sourceId, bool hidePrivate, bool contextSensitiveNames, SortMethod sortMethod, object? nameMention,
        out string markdown, out IReadOnlyList<(int MetadocLineNum, Guid SourceThoughtId, int SourceLineNum)> mentionSourceLocations)
    {
        if (unlinkedMentionsMarkdownCache.TryGetValue((sourceId, hidePrivate, contextSensitiveNames, sortMethod, nameMention), out var entry))
        {
            (markdown, mentionSourceLocations) = entry;
            return true;
        }

        markdown = null!;
        mentionSourceLocations = [];
        return false;
    }

    public void CacheUnlinkedMentionsMarkdown(Guid sourceId, bool hidePrivate, bool contextSensitiveNames, SortMethod sortMethod, object? nameMention,
        string markdown, IReadOnlyList<(int MetadocLineNum, Guid SourceThoughtId, int SourceLineNum)> mentionSourceLocations)
    {
        unlinkedMentionsMarkdownCache[(sourceId, hidePrivate, contextSensitiveNames, sortMethod, nameMention)] = (markdown, mentionSourceLocations);
    }
}
