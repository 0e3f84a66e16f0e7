using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus.Controls.Dialogs;
using Venus.Services;
using WelreLio.Sys;

namespace Venus.Controls.Toolbar;

/// <summary>
/// The notes editor's toolbar. A NotesEditor connects it to its event bus (NotesEditor.SetToolbar);
/// it then shows the note style button, that editor's paragraph style and Insert menus, the custom
/// buttons and the word/character counts.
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
        // Unfocused editors show a dimmed toolbar unless the full toolbar is always wanted; by its
        // colour, as an opacity would hold the toolbar's menus under their click-away overlays.
        var dim = !AlwaysShowFullToolbar && _bus?.IsEditorFocused == false ? " text-vapp-text-muted" : "";
        builder.AddAttribute(1, "class", "venus-editor-toolbar flex items-center gap-1 px-2 h-10 bg-vusr-surface-1" + dim);
        builder.AddAttribute(2, "ondblclick", OnBackgroundDoubleClick);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "flex items-center gap-1 mx-auto w-full");
        builder.AddAttribute(5, "style", (MaxContentWidth is int w ? $"max-width:{w}px;" : "")
            + (UnconstrainedRightPadding is int p ? $"padding-right:{p}px;" : ""));

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "class", "px-2 py-1 rounded hover:bg-vapp-btn-hover");
        builder.AddAttribute(8, "onclick", OnNoteStyleButtonClickedAsync);
        builder.AddAttribute(9, "title", Localizer["Commands.View.BrainTheme"]);
        builder.OpenElement(10, "i");
        builder.AddAttribute(11, "class", "fa-solid fa-fw fa-palette");
        builder.CloseElement();
        builder.CloseElement();

        if (_bus != null)
            BuildEditingControls(builder);

        foreach (var button in CustomButtons ?? [])
        {
            builder.OpenElement(13, "div");
            builder.SetKey(button.Id);
            builder.AddAttribute(14, "class", "flex items-center");
            builder.AddContent(15, button.Content);
            builder.CloseElement();
        }

        if (_showWordCount || _showCharacterCount)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "ml-auto text-xs text-vapp-text-muted whitespace-nowrap");
            builder.AddContent(18, string.Join(" · ", new[]
            {
                _showWordCount ? Localizer.Format("VenusEditorToolbar.WordCount", _wordCount.ToString("N0")) : null,
                _showCharacterCount ? Localizer.Format("VenusEditorToolbar.CharacterCount", _characterCount.ToString("N0")) : null
            }.Where(s => s != null)));
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The commands of the "VenusEditor.Insert" menu, run by the connected editor.</summary>
    static readonly string[] InsertCommands = ["Notes.InsertTable", "Notes.InsertMathematicalExpression", "Notes.InsertImage", "Notes.InsertThoughtOrWebLink", "Notes.InsertHorizontalRule", "Notes.InsertDate"];
    /// <summary>The note's copies other than the plain Copy (Ctrl+C): the whole note, or the selection.</summary>
    static readonly string[] CopyCommands = ["Notes.CopyAsMarkdown", "Notes.CopyAsHtmlSource", "Notes.CopyAsPlainText"];
    private string? _openMenu;

    /// <summary>
    /// The paragraph style button (the current style's icon) with its ParagraphStyleDialog, the
    /// Insert menu and the copy menu; they act on the connected editor through its bus.
    /// </summary>
    private void BuildEditingControls(RenderTreeBuilder builder)
    {
        var bus = _bus!;
        builder.OpenRegion(12);
        BuildMenuButton(builder, 0, "ParagraphStyle", Localizer["Commands.Notes.ParagraphFormatting"],
            $"<i class=\"fa-solid fa-fw {bus.CurrParagraphStyleFAIcon ?? "fa-paragraph"}\"></i>", menu =>
            {
                menu.OpenComponent<ParagraphStyleDialog>(0);
                menu.AddComponentParameter(1, "OnParagraphTypeSet", (Action<string>)(type => { CloseMenu(); bus.ChangeParagraphStyleAsync(type); }));
                menu.CloseComponent();
            });
        BuildMenuButton(builder, 1, "VenusEditor.Insert", Localizer["VenusEditor.Insert"],
            $"<i class=\"fa-solid fa-fw fa-plus\"></i><span class=\"text-sm\">{Localizer["VenusEditor.Insert"]}</span>", CommandMenu(bus, InsertCommands));
        BuildMenuButton(builder, 2, "VenusEditor.Copy", Localizer["Commands.Notes.Copy"], "<i class=\"fa-solid fa-fw fa-copy\"></i>", CommandMenu(bus, CopyCommands));
        builder.CloseRegion();
    }

    private RenderFragment CommandMenu(NotesEditorEventBus bus, string[] commands) => menu =>
    {
        menu.OpenElement(0, "div");
        menu.AddAttribute(1, "class", "popup-window w-48 text-xs py-1");
        menu.AddAttribute(2, "role", "menu");
        menu.AddAttribute(3, "onmousedown", "event.preventDefault();");
        foreach (var command in commands)
        {
            menu.OpenElement(4, "div");
            menu.AddAttribute(5, "class", "cursor-pointer block pl-2 py-1 hover:bg-vapp-btn-hover");
            menu.AddAttribute(6, "role", "menuitem");
            menu.AddAttribute(7, "onclick", EventCallback.Factory.Create(this, () => { CloseMenu(); return bus.ExecuteCommandAsync(command); }));
            menu.AddContent(8, Localizer["Commands." + command]);
            menu.CloseElement();
        }
        menu.CloseElement();
    };

    /// <summary>A toolbar button that opens its menu below it; a click anywhere else closes the menu.</summary>
    private void BuildMenuButton(RenderTreeBuilder builder, int sequence, string id, string title, string buttonMarkup, RenderFragment menu)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "relative");
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "id", id);
        builder.AddAttribute(4, "class", "flex items-center gap-1 px-2 py-1 rounded hover:bg-vapp-btn-hover");
        builder.AddAttribute(5, "title", title);
        // Mousedown is cancelled so the editor keeps its selection for the chosen command.
        builder.AddAttribute(6, "onmousedown", "event.preventDefault();");
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create(this, () => _openMenu = _openMenu == id ? null : id));
        builder.AddMarkupContent(8, buttonMarkup);
        builder.CloseElement();
        if (_openMenu == id)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "fixed inset-0 z-40");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create(this, CloseMenu));
            builder.CloseElement();
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "absolute left-0 top-full mt-1 z-50");
            builder.AddContent(14, menu);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void CloseMenu()
    {
        _openMenu = null;
        InvokeAsync(StateHasChanged);
    }

    public void Dispose() => Disconnect();
}
