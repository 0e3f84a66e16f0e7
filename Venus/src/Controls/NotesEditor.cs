using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Venus.Controls.Toolbar;
using Venus.Services;
using WelreLio.Sys.Logging;

namespace Venus.Controls;

/// <summary>
/// The rich-text notes editor. The editor itself lives in the page (venus-editor.js, one instance
/// per InstanceId); calls to it go through VenusJS's per-instance queue, and it reports its status
/// back through the [JSInvokable] methods below into its NotesEditorEventBus.
/// </summary>
public class NotesEditor : VenusComponentBase, IAsyncDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("Venus.Controls.NotesEditor");

    [Inject] VenusJS VenusJS { get; set; }
    [Inject] IJSRuntime JSRuntime { get; set; }

    /// <summary>The markdown the editor opens with; a new value reloads the editor.</summary>
    [Parameter] public string Markdown { get; set; } = "";
    [Parameter] public bool ReadOnly { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public string? Class { get; set; }
    /// <summary>Raised with the editor's markdown whenever the user changes it.</summary>
    [Parameter] public EventCallback<string> OnMarkdownChanged { get; set; }
    /// <summary>Raised when the editor shows a link tooltip: the link's url and whether it is an unlinked mention.</summary>
    [Parameter] public EventCallback<(string Url, bool IsMention)> OnLinkTooltip { get; set; }
    /// <summary>Raised when a link is clicked, after OnLinkTooltip reported it: where, in the page's client coordinates.</summary>
    [Parameter] public EventCallback<(double X, double Y)> OnLinkClick { get; set; }
    /// <summary>Raised with the word under the cursor that the spell checker marked, or null.</summary>
    [Parameter] public EventCallback<string?> OnMisspelledWord { get; set; }
    /// <summary>Raised when the cursor leaves the editor upwards, with its x position.</summary>
    [Parameter] public Func<double?, Task>? OnNavigateUp { get; set; }
    [Parameter] public Func<Task>? OnNavigateLeft { get; set; }
    /// <summary>Spell check: true when a word is spelled right (or checking is off).</summary>
    [Parameter] public Func<string, Task<bool>>? IsWordRecognizedAsync { get; set; }

    public string InstanceId { get; } = "venus-editor-" + Guid.NewGuid().ToString("N");

    private readonly NotesEditorEventBus _eventBus = new();
    private VenusEditorToolbar? _toolbar;
    private DotNetObjectReference<NotesEditor>? _selfRef;
    private IJSObjectReference? _module;
    private string? _loadedMarkdown;
    private bool _loadedReadOnly;
    private bool _created;

    public NotesEditorEventBus GetEventBus() => _eventBus;

    protected override void Initialize()
    {
        _eventBus.OnExecuteCommandRequested += id => CallAsync("executeCommand", id);
        _eventBus.OnParagraphStyleChangeRequested += style => CallAsync("setParagraphStyle", style);
        _eventBus.OnForeColorChangeRequested += color => CallAsync("setForeColor", color);
        _eventBus.OnRemoveForeColorRequested += () => CallAsync("setForeColor", null);
        _eventBus.OnBackColorChangeRequested += color => CallAsync("setBackColor", color);
        _eventBus.OnRemoveBackColorRequested += () => CallAsync("setBackColor", null);
        _eventBus.OnTextAlignChangeRequested += align => CallAsync("setTextAlign", align);
        _eventBus.OnInsertTableRequested += (rows, cols) => CallAsync("insertTable", rows, cols);
        _eventBus.OnFindReplaceRequested += p => CallAsync("findReplace", p);
        _eventBus.OnPrintNotesRequested += () => CallAsync("print");
        _eventBus.OnTextScaleChangeRequested += scale => CallAsync("setTextScale", scale);
        _eventBus.OnTextScaleFinalizeRequested += scale => { _eventBus.CurrentTextScale = scale; return Task.CompletedTask; };
    }

    /// <summary>Connects the toolbar to this editor's bus, so it shows this editor's state.</summary>
    public void SetToolbar(VenusEditorToolbar toolbar)
    {
        _toolbar = toolbar;
        toolbar.Connect(_eventBus);
    }

    public Task ExecuteCommandAsync(string commandId) => CallAsync("executeCommand", commandId);

    /// <summary>A toggle command is checked when the editor last reported it on.</summary>
    public Task<bool> IsCommandCheckedAsync(string commandId) =>
        Task.FromResult(_eventBus.CommandStates.TryGetValue(commandId, out var isChecked) && isChecked);

    /// <summary>Re-runs spell checking and link recognition over the whole text.</summary>
    public Task RefreshTextProcessingAsync() => CallAsync("refreshTextProcessing");

    public Task FocusEditor(double? xPosition, bool atLastLine = false, bool atStart = false, bool scrollIntoView = true) =>
        CallAsync("focus", xPosition, atLastLine, atStart, scrollIntoView);

    public Task<string> GetSelectedMarkdownAsync() => VenusJS.VenusEditorInvokeAsync<string>(InstanceId, "getSelectedMarkdown");

    public Task<string> GetMarkdownAsync() => VenusJS.VenusEditorInvokeAsync<string>(InstanceId, "getMarkdown");

    public Task InsertPlainTextAsync(string text, bool insertParagraph = false) => CallAsync("insertPlainText", text, insertParagraph);

    /// <summary>Inserts a link at the cursor, or over the selection.</summary>
    public Task InsertLinkAsync(string text, string url) => CallAsync("insertLink", text, url);

    /// <summary>Changes the link under the cursor; an empty url removes the link and keeps its text.</summary>
    public Task UpdateLinkAsync(string? text, string url) => CallAsync("updateLink", text, url);

    public Task EditLinkAsync() => CallAsync("editLink");

    public Task InsertImagesAsync(IEnumerable<string> paths) => CallAsync("insertImages", paths.ToArray());

    /// <summary>Settings changed (font, spell checking, ...): the editor rereads them.</summary>
    public Task ApplySettingsAsync(object settings) => CallAsync("applySettings", settings);

    private Task CallAsync(string method, params object?[] args) =>
        _created ? VenusJS.VenusEditorInvokeVoidAsync(InstanceId, method, args) : Task.CompletedTask;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            if (firstRender)
            {
                _selfRef = DotNetObjectReference.Create(this);
                _module = await JSRuntime.InvokeAsync<IJSObjectReference>("import", "./_content/Venus/js/dist/venus-editor.js");
                (_loadedMarkdown, _loadedReadOnly) = (Markdown, ReadOnly);
                await _module.InvokeVoidAsync("createEditor", InstanceId, _selfRef, Markdown ?? "", ReadOnly, Placeholder);
                _created = true;
            }
            else if (_created && (_loadedMarkdown != Markdown || _loadedReadOnly != ReadOnly))
            {
                (_loadedMarkdown, _loadedReadOnly) = (Markdown, ReadOnly);
                await CallAsync("setMarkdown", Markdown ?? "", ReadOnly);
            }
        }
        catch (Exception ex)
        {
            logger.Warn($"Notes editor {InstanceId} is not available: {ex.Message}");
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", InstanceId);
        builder.AddAttribute(2, "class", "venus-notes-editor " + Class);
        builder.AddAttribute(3, "data-placeholder", Placeholder);
        builder.CloseElement();
    }

    #region Reports from the editor

    [JSInvokable]
    public Task OnContentChanged(string markdown)
    {
        _loadedMarkdown = markdown;
        return OnMarkdownChanged.InvokeAsync(markdown);
    }

    [JSInvokable]
    public void OnCommandStateChanged(string commandId, bool isChecked) => _eventBus.UpdateCommandState(commandId, isChecked);

    [JSInvokable]
    public void OnFormatChanged(string paragraphStyle, string paragraphStyleLabel, string foreColor, string backColor, string textAlignIcon)
    {
        _eventBus.SetParagraphStyle(paragraphStyle);
        _eventBus.CurrParagraphStyleButtonLabel = paragraphStyleLabel;
        _eventBus.CurrentForeColor = foreColor;
        _eventBus.CurrentBackColor = backColor;
        _eventBus.CurrTextAlignIcon = textAlignIcon;
    }

    [JSInvokable]
    public void OnTableSelectionChanged(int rows, int cols) => _eventBus.UpdateTableSelectionCounts(rows, cols);

    [JSInvokable]
    public void OnFocusChanged(bool isFocused) => _eventBus.UpdateEditorFocusState(isFocused);

    [JSInvokable]
    public void OnTextScaleChanged(double scalePercent) => _eventBus.CurrentTextScale = scalePercent;

    [JSInvokable]
    public void OnFindReplaceMatchInfo(int currentIndex, int totalMatches) => _eventBus.UpdateFindReplaceMatchInfo(currentIndex, totalMatches);

    [JSInvokable]
    public void OnTextCountsChanged(int words, int characters) => _toolbar?.UpdateCounts(words, characters);

    [JSInvokable]
    public Task OnLinkTooltipShown(string url, bool isMention) => OnLinkTooltip.InvokeAsync((url, isMention));

    [JSInvokable]
    public async Task OnLinkClicked(string url, double x, double y)
    {
        await OnLinkTooltip.InvokeAsync((url, false));
        await OnLinkClick.InvokeAsync((x, y));
    }

    /// <summary>The editor asks which of these words are misspelled.</summary>
    [JSInvokable]
    public async Task<string[]> GetMisspelledWordsAsync(string[] words)
    {
        if (IsWordRecognizedAsync == null) return [];
        var misspelled = new List<string>();
        foreach (var word in words)
            if (!await IsWordRecognizedAsync(word))
                misspelled.Add(word);
        return misspelled.ToArray();
    }

    [JSInvokable]
    public Task OnMisspelledWordAtCursor(string? word) => OnMisspelledWord.InvokeAsync(word);

    [JSInvokable]
    public Task OnNavigateUpRequested(double? xPosition) => OnNavigateUp?.Invoke(xPosition) ?? Task.CompletedTask;

    [JSInvokable]
    public Task OnNavigateLeftRequested() => OnNavigateLeft?.Invoke() ?? Task.CompletedTask;

    #endregion

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_created && _module != null)
                await _module.InvokeVoidAsync("destroyEditor", InstanceId);
            if (_module != null)
                await _module.DisposeAsync();
        }
        catch (Exception ex) when (ex is JSDisconnectedException or JSException or TaskCanceledException)
        {
        }
        _selfRef?.Dispose();
    }
}
