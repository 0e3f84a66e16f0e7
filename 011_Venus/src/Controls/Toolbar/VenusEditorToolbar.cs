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

    public void Dispose() => Disconnect();
}
