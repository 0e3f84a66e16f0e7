using Keza;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using Venus.Controls;
using VulcanShared.Controls.Menus;
using VulcanShared.Model;
using VulcanShared.Pages.BrainView;
using VulcanShared.Services;
using WeCantSpell.Hunspell;
using WelreLio.Client;
using WelreLio.Client.Notes;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Theme = Ixlerio.View.Theme;

namespace VulcanShared.Controls;

/// <summary>
/// Edits the notes of one entity (or, with ActiveAttachmentId, one markdown attachment) in a
/// NotesEditor: loads the markdown, keeps the user's edits and saves them when asked.
/// </summary>
public class NoteEditControl : VenusComponentBase, IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.NoteEditControl");

    [CascadingParameter] public IInteractionContext InteractionContext { get; set; }

    [Inject] VulcanClientInfo ClientInfo { get; set; }
    [Inject] ILocalizer Localizer { get; set; }
    [Inject] BackendPlatformInfo BackendPlatformInfo { get; set; }
    [Inject] VulcanSpellCheckerManager VulcanSpellCheckerManager { get; set; }
    [Inject] CoreFilePathResolver CoreFilePathResolver { get; set; }
    [Inject] VulcanConfiguration VulcanConfiguration { get; set; }
    [Inject] CoreConfiguration CoreConfiguration { get; set; }

    [Parameter] public ContentEntityContext EntityContext { get; set; }
    [Parameter] public Guid? ActiveAttachmentId { get; set; }
    [Parameter] public bool IsEditing { get; set; }
    [Parameter] public Guid BrainId { get; set; }
    /// <summary>A new value means the cached notes were evicted: they are read again, unless this control's own save evicted them.</summary>
    [Parameter] public Guid EvictorId { get; set; }
    [Parameter] public Theme ContentAreaTheme { get; set; }
    [Parameter] public ThoughtGraph ThoughtGraph { get; set; }
    [Parameter] public bool ShowPlaceholderOnlyOnHover { get; set; }
    [Parameter] public Func<double?, Task> OnNavigateUpFromNoteRequested { get; set; }
    [Parameter] public Func<Task> OnNavigateLeftFromNoteRequested { get; set; }

    public NotesEditor NotesEditor { get; private set; }

    public Guid EntityId => EntityContext?.EntityId ?? Guid.Empty;
    public bool IsEmpty => string.IsNullOrWhiteSpace(_markdown);

    public string LastLinkTooltipUrl { get; private set; }
    public Thought LastLinkTooltipThought { get; private set; }
    public bool IsLastLinkTooltipAMention { get; private set; }
    public string LastMisspelledWord { get; private set; }
    public List<VulcanSpellChecker> VulcanSpellCheckers { get; } = new();

    private BrainContext BrainContext => InteractionContext?.BrainContext;

    /// <summary>The notes' images (stored as ".data/md-images/NAME") as the page loads them: from the local resource server.</summary>
    private const string StoredImagesAddress = "](.data/md-images/";
    private string PageImagesAddress => $"]({VulcanConfiguration.ResourcePrefix}/notes-image-request/{BrainContext?.Brain?.Id}/";

    private string _markdown = "";
    private string _savedMarkdown;
    private bool _isDirty;
    /// <summary>Saves under way, and the evictors of those done: their evictions are this control's own.</summary>
    private int _savesRunning;
    private readonly ConcurrentSet<Guid> _ownEvictorIds = new();
    private (Guid EntityId, Guid? AttachmentId, Guid EvictorId) _loadedKey;
    private Attachment.EntityType _loadedSourceType;
    private SpellCheckTextRecognizer _spellCheckRecognizer;
    /// <summary>Edits are saved a second after the typing stops, so closing the app or the brain loses none.</summary>
    private Debouncer<bool> _saveDebouncer;
    private ContextPopover _linkMenu;

    protected override async Task InitializeAsync() => await LoadSpellCheckersAsync();

    protected override async Task OnParametersSetAsync()
    {
        var key = (EntityId, ActiveAttachmentId, EvictorId);
        if (key == _loadedKey) return;
        var isSameNote = (key.EntityId, key.ActiveAttachmentId) == (_loadedKey.EntityId, _loadedKey.AttachmentId);
        // Its own save evicts the note it wrote: the editor holds that text already, nothing is read.
        if (isSameNote && (_savesRunning > 0 || _ownEvictorIds.TryRemove(EvictorId)))
        {
            _loadedKey = key;
            return;
        }
        // Edits of the entity shown before are saved before the next one is read.
        await SaveIfDirtyAsync();
        // The evictors of the note shown before are no longer looked for.
        if (!isSameNote) _ownEvictorIds.Clear();
        _loadedKey = key;
        _loadedSourceType = EntityContext?.Source.SourceType ?? Attachment.EntityType.Unknown;
        await LoadAsync(isSameNote);
    }

    /// <param name="onlyIfChangedElsewhere">The same note was evicted: the stored notes replace the editor's only when they are not this control's own last save.</param>
    private async Task LoadAsync(bool onlyIfChangedElsewhere = false)
    {
        LastLinkTooltipUrl = null;
        LastLinkTooltipThought = null;
        IsLastLinkTooltipAMention = false;
        LastMisspelledWord = null;
        if (BrainContext == null || EntityContext == null && ActiveAttachmentId == null)
        {
            _markdown = "";
            return;
        }
        try
        {
            var stored = ActiveAttachmentId is Guid attachmentId
                ? (await BrainContext.GetMarkdownAttachmentContentAsync(attachmentId)).Item2
                : (await BrainContext.GetMarkdownForNotesAsync(EntityId, _loadedSourceType)).markdown;
            // Reloading its own save would undo what was typed since.
            if (onlyIfChangedElsewhere && stored == _savedMarkdown) return;
            _markdown = stored.Replace(StoredImagesAddress, PageImagesAddress);
        }
        catch (Exception ex)
        {
            logger.Error($"Failed to load notes of {EntityId}: {ex.Message}");
            // A note being edited keeps what the editor holds: a failed read replaces nothing.
            if (onlyIfChangedElsewhere) return;
            _markdown = "";
        }
        _isDirty = false;
    }

    public async Task SaveIfDirtyAsync()
    {
        if (!_isDirty || BrainContext == null) return;
        _isDirty = false;
        var (entityId, attachmentId, _) = _loadedKey;
        var markdown = _markdown.Replace(PageImagesAddress, StoredImagesAddress);
        _savedMarkdown = markdown;
        Interlocked.Increment(ref _savesRunning);
        try
        {
            if (attachmentId is Guid id)
            {
                var saved = await BrainContext.SaveMarkdownAttachmentAsync(id, markdown, true);
                if (saved.HasErrors()) throw new IOException(saved.Errors[0]);
            }
            else if (entityId != Guid.Empty)
            {
                var saved = await BrainContext.SaveNotesAsync(entityId, _loadedSourceType, markdown, false, NoteType.MarkdownText);
                if (saved.HasErrors()) throw new IOException(saved.Errors[0]);
                if (saved.EvictorId is Guid evictorId) _ownEvictorIds.TryAdd(evictorId);
                // Images pasted or chosen in the editor (data: and file: addresses) are stored beside the notes.
                if (markdown.Contains("](data:image/", StringComparison.Ordinal))
                    await BrainContext.ExtractBase64EmbeddedImagesFromNotesAsync(entityId);
                if (markdown.Contains("](file://", StringComparison.Ordinal))
                    await BrainContext.ExtractExternalEmbeddedImagesFromNotesAsync(entityId);
            }
        }
        catch (Exception ex)
        {
            _isDirty = true;
            logger.Error($"Failed to save notes of {entityId}: {ex.Message}");
            WriteRecoveryFile(attachmentId ?? entityId, markdown);
        }
        finally
        {
            Interlocked.Decrement(ref _savesRunning);
        }
    }

    /// <summary>
    /// Notes that could not be saved are kept as a note recovery file beside the log file, which
    /// the account menu's Note Recovery Files section sends to support or clears.
    /// </summary>
    private void WriteRecoveryFile(Guid noteId, string markdown)
    {
        try
        {
            var directory = Path.GetDirectoryName(CoreConfiguration.LogFilePath);
            if (string.IsNullOrEmpty(directory)) return;
            Directory.CreateDirectory(directory);
            var note = new Dialogs.NoteHistory { NoteId = noteId, NoteText = markdown };
            File.WriteAllText(Path.Combine(directory, $"note-recovery-{DateTime.UtcNow:yyyyMMddHHmmssfff}.json"), Newtonsoft.Json.JsonConvert.SerializeObject(note));
        }
        catch (Exception ex)
        {
            logger.Error($"Failed to write the note recovery file of {noteId}: {ex.Message}");
        }
    }

    /// <summary>The note's title changed outside the editor: saves pending edits and shows the stored notes again.</summary>
    public async Task HandleEditorSaveNoteTitleAndRerenderAsync()
    {
        await SaveIfDirtyAsync();
        await LoadAsync();
        StateHasChanged();
    }

    /// <summary>The note's file was renamed after its title: saves pending edits and reads the notes from the renamed file.</summary>
    public Task HandleRenameBrainNoteToFilenameAsync() => HandleEditorSaveNoteTitleAndRerenderAsync();

    public async Task UpdateNotesEditorSettingsAsync()
    {
        await LoadSpellCheckersAsync();
        if (NotesEditor != null)
        {
            await NotesEditor.ApplySettingsAsync(ClientInfo.UserSettings);
            await NotesEditor.RefreshTextProcessingAsync();
        }
    }

    #region Links

    public Task InsertThoughtLinkInNoteAsync(string thoughtName, string url) => NotesEditor?.InsertLinkAsync(thoughtName, url) ?? Task.CompletedTask;

    public Task UpdateThoughtLinkInNoteAsync(string thoughtName, string url) => NotesEditor?.UpdateLinkAsync(thoughtName, url) ?? Task.CompletedTask;

    public Task InsertUrlInNoteAsync(string url) => NotesEditor?.InsertLinkAsync(url, url) ?? Task.CompletedTask;

    /// <summary>Changes the url of the link under the cursor; an empty url removes the link.</summary>
    public Task UpdateUrlInNoteAsync(string url) => NotesEditor?.UpdateLinkAsync(null, url) ?? Task.CompletedTask;

    public void EditLinkForLastTooltip() => NotesEditor?.EditLinkAsync().EnableExceptionLogging();

    /// <summary>Turns the unlinked mention under the last tooltip into a link to the thought.</summary>
    public async Task InsertLinkForLastMention(Thought thought)
    {
        if (NotesEditor == null || BrainContext == null) return;
        var remoteHost = await ClientInfo.GetBrainThoughtLinkRemoteHostAsync();
        await NotesEditor.UpdateLinkAsync(null, BrainContext.MakeBrainThoughtLinkURL(thought, remoteHost, true));
    }

    private async Task OnLinkTooltipAsync((string Url, bool IsMention) link)
    {
        LastLinkTooltipUrl = link.Url;
        IsLastLinkTooltipAMention = link.IsMention;
        LastLinkTooltipThought = null;
        if (string.IsNullOrEmpty(link.Url) || BrainContext == null) return;
        var linkType = CoreUtilities.ParseNotesLink(link.Url, out _, out var thoughtId, out _);
        // A thought link written [[name]] stands for the thought of that name.
        if (link.Url.StartsWith("[[", StringComparison.Ordinal) && link.Url.EndsWith("]]", StringComparison.Ordinal)
            && await new ThoughtTextRecognizer(BrainContext, InteractionContext.GetPhraseCache()).IsRecognizedAsync(link.Url[2..^2], TextRecognizer.CacheMode.Auto)
                is (TextRecognizer.PhraseStatus.Recognized, Guid namedThoughtId))
            (linkType, thoughtId) = (NotesLinkType.ThoughtLink, namedThoughtId);
        if ((linkType == NotesLinkType.ThoughtLink || linkType == NotesLinkType.BrainAndThoughtLink) && thoughtId != Guid.Empty)
        {
            var rt = await BrainContext.GetThoughtAsync(thoughtId);
            if (rt.IsSuccess())
                LastLinkTooltipThought = rt.Thought;
        }
    }

    /// <summary>A clicked link shows its menu where it was clicked.</summary>
    private void OnLinkClick((double X, double Y) position) => _linkMenu?.ShowPopover(position.X, position.Y);

    #endregion

    public Task InsertImagesFromLocalPathsAsync(IEnumerable<string> paths) => NotesEditor?.InsertImagesAsync(paths) ?? Task.CompletedTask;

    #region Spell check

    /// <summary>Loads the dictionary the user chose ("auto": the one for the UI language) when spell checking is on.</summary>
    private async Task LoadSpellCheckersAsync()
    {
        foreach (var checker in VulcanSpellCheckers) checker.Dispose();
        VulcanSpellCheckers.Clear();
        var settings = ClientInfo.UserSettings;
        if (settings?.EnableSpellcheck != true) return;
        try
        {
            var languages = await VulcanSpellCheckerManager.GetAvailableDictionaryLanguagesAsync();
            var wanted = settings.SpellcheckDictionary;
            if (string.IsNullOrEmpty(wanted) || wanted == "auto")
            {
                var culture = System.Globalization.CultureInfo.CurrentUICulture;
                wanted = languages.FirstOrDefault(l => l.Replace('_', '-').Equals(culture.Name, StringComparison.OrdinalIgnoreCase))
                         ?? languages.FirstOrDefault(l => l.StartsWith(culture.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase));
            }
            if (wanted == null || !languages.Contains(wanted)) return;

            var dir = CoreFilePathResolver.ResolveDictionariesDirectory();
            var wordList = await Task.Run(() => WordList.CreateFromFiles(Path.Combine(dir, wanted + ".dic"), Path.Combine(dir, wanted + ".aff")));
            var customPath = Path.Combine(dir, "custom-dict.txt");
            var customWords = new HashSet<string>(File.Exists(customPath) ? File.ReadAllLines(customPath).Where(w => w.Length > 0) : [],
                StringComparer.OrdinalIgnoreCase);
            var checker = new VulcanSpellChecker(BackendPlatformInfo, dir, VulcanSpellCheckerManager);
            checker.Init(wanted, wordList, customWords);
            VulcanSpellCheckers.Add(checker);
        }
        catch (Exception ex)
        {
            logger.Warn($"Spell check dictionary not loaded: {ex.Message}");
        }
        _spellCheckRecognizer = new SpellCheckTextRecognizer(VulcanSpellCheckers, ClientInfo.IgnoredSpellcheckWords);
    }

    public void ClearSpellCheckCache() => _spellCheckRecognizer?.ClearCache();

    private async Task<bool> IsWordRecognizedAsync(string word)
    {
        if (_spellCheckRecognizer == null) return true;
        var (status, _) = await _spellCheckRecognizer.IsRecognizedAsync(word, TextRecognizer.CacheMode.Auto);
        return status == TextRecognizer.PhraseStatus.Recognized;
    }

    #endregion

    private Task OnMarkdownChangedAsync(string markdown)
    {
        _markdown = markdown ?? "";
        _isDirty = true;
        (_saveDebouncer ??= new Debouncer<bool>(1000, _ => SaveIfDirtyAsync(), true)).AddWork("save", true);
        return Task.CompletedTask;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "note-edit-control" + (ShowPlaceholderOnlyOnHover ? " placeholder-on-hover" : ""));
        if (ContentAreaTheme != null)
            builder.AddAttribute(2, "style", $"color: rgb({ContentAreaTheme.TextColor.Red},{ContentAreaTheme.TextColor.Green},{ContentAreaTheme.TextColor.Blue})");
        // The theme's note styles (headings, lists, tables, code, links), as the backlinks show them.
        if (ContentAreaTheme != null)
            builder.AddMarkupContent(14, "<style>" + ContentAreaTheme.GetCSS(".note-edit-control .ql-editor", out _, true, null, 5, false, null,
                InteractionContext?.BrainSettings?.NotesLineHeight) + "</style>");
        builder.OpenComponent<NotesEditor>(3);
        builder.AddComponentParameter(4, "Markdown", _markdown);
        builder.AddComponentParameter(5, "ReadOnly", !IsEditing);
        builder.AddComponentParameter(6, "Placeholder", Localizer["NoteEditControl.Placeholder"]);
        builder.AddComponentParameter(7, "OnMarkdownChanged", EventCallback.Factory.Create<string>(this, OnMarkdownChangedAsync));
        builder.AddComponentParameter(8, "OnLinkTooltip", EventCallback.Factory.Create<(string, bool)>(this, OnLinkTooltipAsync));
        builder.AddComponentParameter(9, "OnMisspelledWord", EventCallback.Factory.Create<string>(this, w => LastMisspelledWord = w));
        builder.AddComponentParameter(10, "OnNavigateUp", OnNavigateUpFromNoteRequested);
        builder.AddComponentParameter(11, "OnNavigateLeft", OnNavigateLeftFromNoteRequested);
        builder.AddComponentParameter(12, "IsWordRecognizedAsync", new Func<string, Task<bool>>(IsWordRecognizedAsync));
        builder.AddComponentParameter(15, "OnLinkClick", EventCallback.Factory.Create<(double, double)>(this, OnLinkClick));
        builder.AddComponentReferenceCapture(13, r => NotesEditor = (NotesEditor)r);
        builder.CloseComponent();
        builder.OpenComponent<ContextPopover>(16);
        builder.AddComponentParameter(17, "PopoverContent", (RenderFragment)(menu =>
        {
            menu.OpenComponent<NoteLinkContextMenuControl>(0);
            menu.AddComponentParameter(1, "OnCommandClickedAsync", (Func<string, Task>)(_ => { _linkMenu?.HidePopover(); return Task.CompletedTask; }));
            menu.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(18, r => _linkMenu = (ContextPopover)r);
        builder.CloseComponent();
        builder.CloseElement();
    }

    public void Dispose()
    {
        // Dispose is synchronous: pending edits are saved without waiting.
        _saveDebouncer?.Dispose();
        SaveIfDirtyAsync().EnableExceptionLogging();
        foreach (var checker in VulcanSpellCheckers) checker.Dispose();
    }
}
