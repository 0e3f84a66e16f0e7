using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus;
using VulcanShared.Model;
using VulcanShared.Pages.BrainView;
using WelreLio.Client;

namespace VulcanShared.Controls;

/// <summary>
/// Heading of the properties display: the entity's icon, its editable name and, for thoughts, its
/// editable label, followed by TrailingContent. A changed name or label is saved when the field
/// loses focus or Enter is pressed (which also calls OnSubmit); ArrowDown moves to the note.
/// </summary>
public class EntityIconNameAndLabel : VenusComponentBase
{
    [Parameter] public ContentEntityContext? EntityContext { get; set; }
    [Parameter] public Action? OnSubmit { get; set; }
    [Parameter] public Func<double?, bool, Task>? OnNavigateDownToNote { get; set; }
    [Parameter] public EventCallback<bool> OnMenuToggledCallback { get; set; }
    [Parameter] public EventCallback<bool> OnFocusChanged { get; set; }
    [Parameter] public EventCallback<string> OnFieldFocusChanged { get; set; }
    [Parameter] public bool ShowEditControlsOnHover { get; set; }
    [Parameter] public bool HeroOverlayMode { get; set; }
    [Parameter] public string? HeroTextColor { get; set; }
    [Parameter] public bool HideIcon { get; set; }
    [Parameter] public bool DisableHeroImage { get; set; }
    [Parameter] public bool TrailingContentHighlighted { get; set; }
    [Parameter] public RenderFragment? TrailingContent { get; set; }

    [CascadingParameter] public IInteractionContext? InteractionContext { get; set; }
    [Inject] private VulcanConfiguration VC { get; set; } = null!;

    private ElementReference _nameInput;
    private ElementReference _labelInput;
    private string _name = "";
    private string _label = "";
    private Guid _entityId;
    private string? _loadedName;
    // The name saved last, until the entity's name comes back: the blur that follows Enter (the
    // properties dialog closing) saves it once only.
    private string? _savedName;

    private BrainContext? BrainContext => InteractionContext?.BrainContext;
    private bool CanWrite => BrainContext?.Brain?.AccessContext.CanWrite == true;

    protected override void OnParametersSet()
    {
        // The fields are reloaded only for another entity or a name changed elsewhere (the
        // properties dialog, an undo), so typing is not overwritten.
        if (EntityContext != null && (EntityContext.EntityId != _entityId || EntityContext.CleanedUpName != _loadedName))
        {
            _entityId = EntityContext.EntityId;
            _loadedName = EntityContext.CleanedUpName;
            _savedName = null;
            _name = EntityContext.CleanedUpName ?? "";
            _label = EntityContext.Label ?? "";
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (EntityContext == null)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex items-center gap-2" + (ShowEditControlsOnHover ? " group" : ""));
        if (HeroOverlayMode && !string.IsNullOrEmpty(HeroTextColor))
            builder.AddAttribute(2, "style", "color: " + HeroTextColor);

        if (!HideIcon && EntityContext.ShowImage && EntityContext.IconImageRequestId != Guid.Empty)
        {
            builder.OpenElement(3, "img");
            builder.AddAttribute(4, "class", "w-10 h-10 object-contain shrink-0");
            builder.AddAttribute(5, "src", VC.ResourcePrefix + "/image-request/" + EntityContext.IconImageRequestId);
            builder.AddAttribute(6, "alt", "");
            builder.CloseElement();
        }

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "flex flex-col flex-grow min-w-0");
        AddField(builder, 9, "name", _name, v => _name = v, "text-xl font-semibold", r => _nameInput = r);
        if (EntityContext.IsThought && (CanWrite || !string.IsNullOrEmpty(_label)))
            AddField(builder, 10, "label", _label, v => _label = v, "text-sm opacity-75", r => _labelInput = r);
        builder.CloseElement();

        if (TrailingContent != null)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", TrailingContentHighlighted ? "shrink-0" : "shrink-0 opacity-75");
            builder.AddContent(13, TrailingContent);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void AddField(RenderTreeBuilder builder, int seq, string field, string value, Action<string> set, string classes, Action<ElementReference> capture)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "class", "bg-transparent outline-none w-full " + classes);
        builder.AddAttribute(2, "value", value);
        builder.AddAttribute(3, "readonly", !CanWrite);
        builder.AddAttribute(4, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => set(e.Value?.ToString() ?? "")));
        builder.AddAttribute(5, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, async () =>
        {
            await OnFocusChanged.InvokeAsync(true);
            await OnFieldFocusChanged.InvokeAsync(field);
        }));
        builder.AddAttribute(6, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, async () =>
        {
            await SaveAsync();
            await OnFocusChanged.InvokeAsync(false);
        }));
        builder.AddAttribute(7, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDownAsync));
        builder.AddElementReferenceCapture(8, capture);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private async Task HandleKeyDownAsync(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            await SaveAsync();
            OnSubmit?.Invoke();
        }
        else if (e.Key == "ArrowDown" && OnNavigateDownToNote != null)
        {
            await SaveAsync();
            await OnNavigateDownToNote(null, false);
        }
    }

    private async Task SaveAsync()
    {
        if (EntityContext == null || BrainContext == null || !CanWrite)
            return;

        var name = _name.Trim();
        // A blank name is refused: the field shows the name kept.
        if (name.Length == 0)
            _name = EntityContext.CleanedUpName ?? "";
        else if (name != EntityContext.CleanedUpName && name != _savedName)
        {
            _savedName = name;
            if (EntityContext.IsThought)
                await BrainContext.SetThoughtNameAsync(name, EntityContext.EntityId);
            else if (EntityContext.IsLink)
                await BrainContext.SetLinkNameAsync(name, EntityContext.EntityId);
        }
        if (EntityContext.IsThought && _label.Trim() != (EntityContext.Label ?? ""))
            await BrainContext.SetThoughtLabelAsync(_label.Trim(), EntityContext.EntityId);
    }

    public async Task FocusEntityNameAsync(bool atEnd = true, double? xPosition = null, bool allowHtml = false)
    {
        await InvokeAsync(StateHasChanged);
        await _nameInput.FocusAsync();
    }

    public async Task FocusEntityLabelAsync(bool atEnd = true, double? xPosition = null)
    {
        await InvokeAsync(StateHasChanged);
        if (_labelInput.Context != null)
            await _labelInput.FocusAsync();
        else
            await _nameInput.FocusAsync();
    }
}
