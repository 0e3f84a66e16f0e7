using System.Collections.Concurrent;
using WelreLio.Core;
using WelreLio.Core.Model;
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
    private readonly ConcurrentDictionary<(Guid, bool, SortMethod), string> backlinksMarkdownCache = new();
    private readonly ConcurrentDictionary<(Guid, bool, bool, SortMethod, object?), (string, IReadOnlyList<(int MetadocLineNum, Guid SourceThoughtId, int SourceLineNum)>)> unlinkedMentionsMarkdownCache = new();

    public async Task<BrainSettingListResponse> GetBrainSettingListAsync()
    {
        using var _ = BeginOperation();
        return await BrainLogicConnector.GetBrainSettingListAsync(Brain.Id);
    }

    public async Task<AttachmentsResponse> RemoveAttachmentAsync(Guid attachmentId, bool isUserAction = true)
    {
        using var _ = BeginOperation();
        return await BrainLogicConnector.RemoveAttachmentAsync(Brain.Id, attachmentId, isUserAction);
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
    /// replaced with the notes folder's URL.
    /// </summary>
    protected static string MakeNotesReadyWithBaseUrl(string notes, string baseUrl, bool useInternalProtocol, bool embedVideos)
    {
        return notes.Replace(Attachment.NOTES_THOUGHT_BASE_URL, baseUrl);
    }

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
