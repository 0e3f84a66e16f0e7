using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus.Services;
using WelreLio.Sys;

namespace Venus.Controls.Toolbar;

/// <summary>
/// The notes editor's toolbar. A NotesEditor connects it to its event bus (NotesEditor.SetToolbar);
/// it then shows that editor's paragraph style, the custom buttons and the word/character counts.
/// </summary>
public class VenusEditorToolbar : ComponentBase, IDisposable
{
    [Inject] ILocalizer Localizer { get; set; }

    [Parameter] public bool IsHidden { get; set; }
    [Parameter] public EventCallback OnBackgroundDoubleClick { get; set; }
    [Parameter] public EventCallback OnNoteStyleButtonClickedAsync { get; set; }
    [Parameter] public List<CustomToolbarButton>? CustomButtons { get; set; }
    [Parameter] public bool AlwaysShowFullToolbar { get; set; }
    [Parameter] public int? MaxContentWidth { get; set; }
    [Parameter] public int? UnconstrainedRightPadding { get; set; }

    private NotesEditorEventBus? _bus;
    private bool _showWordCount;
    private bool _showCharacterCount;
    private int _wordCount;
    private int _characterCount;
    /// <summary>On mobile the toolbar shows only in edit mode; elsewhere this stays true.</summary>
    private bool _isInEditMode = true;

    /// <summary>True while an editor's bus is connected to this toolbar.</summary>
    public bool IsConnected => _bus != null;

    public void Connect(NotesEditorEventBus bus)
    {
        if (ReferenceEquals(_bus, bus)) return;
        Disconnect();
        _bus = bus;
        _bus.ParagraphStyleFAIconChanged += OnBusChanged;
        _bus.EditorFocusChanged += OnBusChanged;
        InvokeAsync(StateHasChanged);
    }

    public void UpdateCountVisibility(bool showWordCount, bool showCharacterCount)
    {
        _showWordCount = showWordCount;
        _showCharacterCount = showCharacterCount;
        InvokeAsync(StateHasChanged);
    }

    public void UpdateCounts(int words, int characters)
    {
        _wordCount = words;
        _characterCount = characters;
        if (_showWordCount || _showCharacterCount)
            InvokeAsync(StateHasChanged);
    }

    public void OnMobileEditModeChanged(bool isInEditMode)
    {
        _isInEditMode = isInEditMode;
        InvokeAsync(StateHasChanged);
    }

    private void OnBusChanged<T>(T _) => InvokeAsync(StateHasChanged);

    private void Disconnect()
    {
        if (_bus == null) return;
        _bus.ParagraphStyleFAIconChanged -= OnBusChanged;
        _bus.EditorFocusChanged -= OnBusChanged;
        _bus = null;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (IsHidden || !_isInEditMode)
            return;

        builder.OpenElement(0, "div");
        // Unfocused editors show a dimmed toolbar unless the full toolbar is always wanted.
        var dim = !AlwaysShowFullToolbar && _bus?.IsEditorFocused == false ? " opacity-50" : "";
        builder.AddAttribute(1, "class", "venus-editor-toolbar flex items-center gap-1 px-2 h-10 bg-vusr-surface-1" + dim);
        builder.AddAttribute(2, "ondblclick", OnBackgroundDoubleClick);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "flex items-center gap-1 mx-auto w-full");
        builder.AddAttribute(5, "style", (MaxContentWidth is int w ? $"max-width:{w}px;" : "")
            + (UnconstrainedRightPadding is int p ? $"padding-right:{p}px;" : ""));

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "class", "px-2 py-1 rounded hover:bg-vapp-btn-hover");
        builder.AddAttribute(8, "onclick", OnNoteStyleButtonClickedAsync);
        builder.OpenElement(9, "i");
        builder.AddAttribute(10, "class", "fa-solid fa-fw " + (_bus?.CurrParagraphStyleFAIcon ?? "fa-paragraph"));
        builder.CloseElement();
        builder.CloseElement();

        if (_bus != null)
            BuildEditingControls(builder);

        foreach (var button in CustomButtons ?? [])
        {
            builder.OpenElement(11, "div");
            builder.SetKey(button.Id);
            builder.AddAttribute(12, "class", "flex items-center");
            builder.AddContent(13, button.Content);
            builder.CloseElement();
        }

        if (_showWordCount || _showCharacterCount)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "ml-auto text-xs text-vapp-text-muted whitespace-nowrap");
            builder.AddContent(16, string.Join(" · ", new[]
            {
                _showWordCount ? Localizer.Format("VenusEditorToolbar.WordCount", _wordCount.ToString("N0")) : null,
                _showCharacterCount ? Localizer.Format("VenusEditorToolbar.CharacterCount", _characterCount.ToString("N0")) : null
            }.Where(s => s != null)));
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    static readonly string[] ParagraphStyles = ["paragraph", "header1", "header2", "header3", "list-bullet", "list-ordered", "list-check", "code-block"];
    static readonly string[] ParagraphStyleLabels = ["Normal", "Heading1", "Heading2", "Heading3", "UnorderedList", "OrderedList", "CheckboxList", "Code"];
    static readonly string[] InsertCommands = ["Notes.InsertTable", "Notes.InsertMathematicalExpression", "Notes.InsertImage", "Notes.InsertThoughtOrWebLink", "Notes.InsertHorizontalRule", "Notes.InsertDate"];
    private int _menuGeneration;
    const string SelectClass = "h-7 px-1 rounded bg-transparent text-sm hover:bg-vapp-btn-hover";

    /// <summary>The paragraph style, bold and italic, and the insert menu, sent to the connected editor's bus.</summary>
    private void BuildEditingControls(RenderTreeBuilder builder)
    {
        var bus = _bus!;
        builder.OpenRegion(100);
        builder.OpenElement(0, "select");
        // A new key per choice renders the menus anew, showing their titles again.
        builder.SetKey(("style", _menuGeneration));
        builder.AddAttribute(1, "class", SelectClass);
        builder.AddAttribute(2, "title", Localizer["Commands.Notes.ParagraphFormatting"]);
        builder.AddAttribute(3, "value", "");
        builder.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _menuGeneration++; return bus.ChangeParagraphStyleAsync(e.Value?.ToString() ?? "paragraph"); }));
        builder.OpenElement(5, "option");
        builder.AddAttribute(6, "value", "");
        builder.AddContent(7, Localizer["Commands.Notes.ParagraphFormatting"]);
        builder.CloseElement();
        for (var i = 0; i < ParagraphStyles.Length; i++)
        {
            builder.OpenElement(8, "option");
            builder.AddAttribute(9, "value", ParagraphStyles[i]);
            builder.AddContent(10, Localizer["VenusEditorToolbar." + ParagraphStyleLabels[i]]);
            builder.CloseElement();
        }
        builder.CloseElement();
        foreach (var (command, icon) in new[] { ("Notes.Formatting.Bold", "fa-bold"), ("Notes.Formatting.Italic", "fa-italic") })
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", "px-2 py-1 rounded hover:bg-vapp-btn-hover");
            builder.AddAttribute(13, "title", Localizer["Commands." + command]);
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create(this, () => bus.ExecuteCommandAsync(command)));
            builder.OpenElement(15, "i");
            builder.AddAttribute(16, "class", "fa-solid fa-fw " + icon);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(17, "select");
        builder.SetKey(("insert", _menuGeneration));
        builder.AddAttribute(18, "class", SelectClass);
        builder.AddAttribute(19, "value", "");
        builder.AddAttribute(20, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _menuGeneration++; return string.IsNullOrEmpty(e.Value?.ToString()) ? Task.CompletedTask : bus.ExecuteCommandAsync(e.Value!.ToString()!); }));
        builder.OpenElement(21, "option");
        builder.AddAttribute(22, "value", "");
        builder.AddContent(23, Localizer["VenusEditor.Insert"]);
        builder.CloseElement();
        foreach (var command in InsertCommands)
        {
            builder.OpenElement(24, "option");
            builder.AddAttribute(25, "value", command);
            builder.AddContent(26, Localizer["Commands." + command]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    public void Dispose() => Disconnect();
}
