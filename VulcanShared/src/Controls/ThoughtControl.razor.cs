using VulcanShared.Model.Orion;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Text;
using Microsoft.AspNetCore.Components.Web;
using Venus.Controls;
using System.Diagnostics.CodeAnalysis;
using WelreLio.Client;
using VulcanShared.Controls.Menus;
using WelreLio.Core;
using WelreLio.Core.Model;
using System.Runtime.InteropServices;

namespace VulcanShared.Controls;

public class ThoughtControl : ComponentBase
{
    /// <summary>
    /// WelreLio Core Thought Model.
    /// </summary>
    [Parameter, MaybeNull]
    public Thought Thought { get; set; }

    /// <summary>
    /// If this control is clickable. The Execute Command will not be invoked if false.
    /// If this is false, you do not need to set OnClickCallBack.
    /// </summary>
    [Parameter]
    public bool IsClickable { get; set; } = true;

    /// <summary>
    /// Set this to execute an action other than the default action.
    /// </summary>
    [Parameter]
    public EventCallback<Thought> OnClickCallback { get; set; }

    /// <summary>
    /// Allows right clicking on Thought Control to pull up a context menu.
    /// </summary>
    [Parameter]
    public bool AllowRightClick { get; set; } = true;

    /// <summary>
    /// If true, a placeholder (invisible) icon will be added even if there is no icon.
    /// </summary>
    [Parameter]
    public bool ShowIconPlaceholder { get; set; } = true;

    /// <summary>
    /// Shows the full Thought Label.
    /// </summary>
    [Parameter]
    public string? DisplayName { get; set; }

    /// <summary>
    /// Shows Icon to the left of the Thought Label on the control.
    /// </summary>
    [Parameter]
    public string? IconAddress { get; set; }

    /// <summary>
    /// If true, the thought control will show its content in compact format.
    /// </summary>
    [Parameter]
    public bool IsCompact { get; set; } = false;

    /// <summary>
    /// Hides the border around the Thought.
    /// </summary>
    [Parameter]
    public bool SuppressBorder { get; set; }

    /// <summary>
    /// In an attachments list, shows an up or down chevron to indicate if the slot is a child or parent relationship.
    /// </summary>
    [Parameter]
    public LinkRelation LinkRelation { get; set; }

    [Parameter]
    public bool DoNotWrap { get; set; }

    /// <summary>
    /// Adds a couple px padding on the outer DIV wrapper to space this Thought View a little from other thoughts inside a list.
    /// </summary>
    [Parameter]
    public bool AddPadding { get; set; } = false;

    /// <summary>
    /// Adds a class name to the root HTML element of this control.
    /// Useful for when other things need to style the thought control with CSS Tailwind by class name.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// If true, the control will have an outline around it, indicating it's the Active Thought View of a Thought Page.
    /// </summary>
    [Parameter]    
    public bool IsActive { get; set; }

    [Parameter]
    public bool PlaceContextMenuOverlayUnderContentRoot { get; set; }

    /// <summary>
    /// If true, clicking on the control will show a popover menu for editing the related thought.
    /// </summary>
    [Parameter]
    public bool ShowRelatedThoughtEditMenuOnClick { get; set; }

    /// <summary>
    /// When a related thought menu is used, and the user does a command in the popover that changes the "top" page, this callback will be invoked first to
    /// reload welrelio page.
    /// </summary>
    [Parameter]
    public Func<Task>? ForceBrainPageReloadAsync { get; set; }

    /// <summary>
    /// Can be used to keep the width consistent for displays, such as 25 chars.
    /// </summary>
    [Parameter]
    public string? MaxWidth { get; set; }

    [Parameter]
    public int AttachmentCount { get; set; }

    [Parameter]
    public bool UsePinnedAndPastThoughtsListFontSize { get; set; }

    /// <summary>
    /// A thought control cannot be multi selected if true. The thought may still be selected because of a different control.
    /// </summary>
    [Parameter]
    public bool DisableMultiSelect { get; set; }

    /// <summary>
    /// This thought container is using a normal div if true, otherwise we use a button to allow keyboard tabbing navigation.
    /// </summary>
    [Parameter]
    public bool IsKeyboardSelectable { get; set; }

    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; } = default!;
    
    ContextPopover? _contextPopover;
    Popover? _relatedThoughtPopover;

    private BrainContext BrainContext => InteractionContext.BrainContext;
    private BrainSettings BrainSettings => InteractionContext.BrainSettings;
    public bool IsVisited
    {
        get
        {
            // A thought counts as visited only if it is not the active thought, it is in
            // InstancePtl, and it was activated less than one day ago, e.g. activated 23 hours ago
            // is visited, 25 hours ago is not.
            if (BrainContext.ActiveThought.Id != Thought.Id && BrainContext.InstancePtl.Contains(Thought.Id))
            {
                TimeSpan? difference = DateTime.UtcNow - Thought.ActivationDateTime;
                TimeSpan duration = TimeSpan.FromDays(1);
                // A null ActivationDateTime makes the subtraction null, which means never
                // activated and therefore not visited.
                if (difference == null)
                    return false;
                else
                    return difference < duration;
            }
            return false;
        }
    }

    /// <summary>
    /// break-inside keeps a padded thought from splitting across columns when the list uses CSS
    /// columns.
    /// </summary>
    string OuterDivStyle => AddPadding ? UISettings.TextThoughtDivWrapperStyle + $" break-inside: avoid-column;" : "";
    
    private string ClassString
    {
        get
        {
            StringBuilder cssBuilder = new StringBuilder();
            cssBuilder.Append($"relative no-text-select thought-control-wrap px-0 py-0 leading-tight ");
            cssBuilder.Append(IsClickable ? $"cursor-pointer " : "");
            // Rounding depends on the thought kind, so this class must match what
            // ThoughtControlContent draws inside.
            cssBuilder.Append(ThoughtControlContent.GetRoundedClass(Thought.Kind));
            // The transparent border reserves the outline width so turning on IsActive changes
            // only the color and does not shift layout.
            cssBuilder.Append($" border border-transparent");
            if (Class != null)
                cssBuilder.Append($" {Class}");
            return cssBuilder.ToString();
        }
    }
    
    private string Style
    {
        get
        {
            // Only the active thought gets an inline border color; others keep the transparent
            // border from ClassString.
            if (!IsActive)
                return "";
            return $"border-color: {InteractionContext.BrainSettings.Colors.ThoughtActiveOutline.ToRgbString()};";
        }
    }

    private Dictionary<string, object> KeyboardSelectableAttributes
    {
        get
        {
            // An empty dictionary adds no attributes, so non-selectable controls carry no marker
            // at all.
            if (!IsKeyboardSelectable)
                return new Dictionary<string, object>();

            return new Dictionary<string, object>
            {
                // This adds a "keyboard-selectable" attribute to the rendered HTML, and we'll handle keyboard movement in JS.
                { "keyboard-selectable", "" }
            };
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The related thought popover is rendered outside the wrapper div so it is not clipped or
        // styled by the padding wrapper, and it exists on every render so the reference is ready
        // when a click arrives.
        builder.OpenComponent<Popover>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(menuBuilder =>
        {
            menuBuilder.OpenComponent<RelatedThoughtEditMenuControl>(2);
            menuBuilder.AddComponentParameter(3, "RelatedThought", Thought);
            menuBuilder.AddComponentParameter(4, "OnCommandClickedAsync", new Func<string, Task>(HandleRelatedThoughtCommandClicked));
            menuBuilder.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(5, value => _relatedThoughtPopover = (Popover)value);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\n\n");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "style", OuterDivStyle);
        builder.OpenComponent<ContextPopover>(9);
        // Disabled when right click is not allowed, but the child content is still rendered
        // through the popover.
        builder.AddComponentParameter(10, "Disabled", !AllowRightClick);
        builder.AddComponentParameter(11, "PlaceOverlayUnderContentRoot", PlaceContextMenuOverlayUnderContentRoot);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)RenderThought);
        // Sequence jumps to 63 because RenderThought uses 13 to 61 across its two branches; these
        // must not overlap, and any attribute added there must shift this range.
        builder.AddAttribute(63, "PopoverContent", (RenderFragment)(menuBuilder =>
        {
            menuBuilder.OpenComponent<ThoughtContextMenuControl>(64);
            menuBuilder.AddComponentParameter(65, "ActionThought", Thought);
            menuBuilder.AddComponentParameter(66, "OnCommandExecutedAsync", new Func<string, Task>(HandleThoughtContextCommandClicked));
            menuBuilder.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(67, value => _contextPopover = (ContextPopover)value);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderThought(RenderTreeBuilder builder)
    {
        // Without a callback or edit popover, a clickable thought only gives visual feedback through script.
        bool useScriptFeedback = !OnClickCallback.HasDelegate && IsClickable && !ShowRelatedThoughtEditMenuOnClick;
        // Sequence numbers must stay constant per source position; each branch gets its own range
        // (13+ for script feedback, 38+ for the callback path) so the diff engine never matches a
        // string onclick against a delegate onclick at the same sequence.
        int seq = useScriptFeedback ? 13 : 38;

        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "data-display-name", Thought.ToString());
        builder.AddAttribute(seq + 2, "class", ClassString);
        builder.AddAttribute(seq + 3, "style", Style);
        // The script handler interpolates the thought id into the markup, so this path never
        // reaches HandleClick and multi-select with Ctrl or Meta is not handled on the server
        // here.
        if (useScriptFeedback)
            builder.AddAttribute(seq + 4, "onclick", $"thoughtSelectFeedback.pokeThought(this, '{Thought.Id}')");
        else
            builder.AddAttribute(seq + 4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClick));
        builder.AddAttribute(seq + 5, "id", $"tht-{Thought.Id}");
        builder.AddAttribute(seq + 6, "data-label", Thought.CachedLabel);
        // A null value omits the attribute entirely rather than rendering it as false.
        builder.AddAttribute(seq + 7, "data-active-thought", IsActive ? "true" : null);
        builder.AddMultipleAttributes(seq + 8, KeyboardSelectableAttributes);

        builder.OpenComponent<ThoughtControlContent>(seq + 9);
        builder.AddComponentParameter(seq + 10, "Thought", Thought);
        builder.AddComponentParameter(seq + 11, "DisplayName", DisplayName);
        builder.AddComponentParameter(seq + 12, "IconAddress", IconAddress);
        builder.AddComponentParameter(seq + 13, "IsCompact", IsCompact);
        builder.AddComponentParameter(seq + 14, "IsClickable", IsClickable);
        builder.AddComponentParameter(seq + 15, "SuppressBorder", SuppressBorder);
        builder.AddComponentParameter(seq + 16, "IsVisited", IsVisited);
        builder.AddComponentParameter(seq + 17, "LinkRelation", LinkRelation);
        builder.AddComponentParameter(seq + 18, "ShowIconPlaceholder", ShowIconPlaceholder);
        builder.AddComponentParameter(seq + 19, "DoNotWrap", DoNotWrap);
        builder.AddComponentParameter(seq + 20, "BrainSettings", BrainSettings);
        builder.AddComponentParameter(seq + 21, "ClientId", InteractionContext.ClientInfo.ClientId);
        builder.AddComponentParameter(seq + 22, "MaxWidth", MaxWidth);
        builder.AddComponentParameter(seq + 23, "AttachmentCount", AttachmentCount);
        builder.AddComponentParameter(seq + 24, "UsePinnedAndPastThoughtsListFontSize", UsePinnedAndPastThoughtsListFontSize);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void HideThoughtContextMenu()
    {
        // The reference is captured during render, so this must only run after the first render
        // has completed.
        _contextPopover!.HidePopover();
    }

    private Task HandleThoughtContextCommandClicked(string commandId)
    {
        // The command id is not inspected; any executed command just closes the menu.
        HideThoughtContextMenu(); // we've done what we're going to do
        return Task.CompletedTask;
    }

    void ShowRelatedThoughtEditMenu(MouseEventArgs e)
    {
        // Shown at the click position in client coordinates, so it needs the mouse event from the
        // click.
        _relatedThoughtPopover!.Show(e.ClientX, e.ClientY);
    }

    /// <summary>
    /// The popover is hidden before the reload is awaited, so a reload that re-renders the page
    /// does not leave it open.
    /// </summary>
    async Task HideRelatedThoughtEditMenuAsync()
    {
        _relatedThoughtPopover!.Hide();
        if (this.ForceBrainPageReloadAsync != null)
            await ForceBrainPageReloadAsync();
    }

    async Task HandleRelatedThoughtCommandClicked(string commandId)
    {
        await HideRelatedThoughtEditMenuAsync();
    }

    /// <summary>
    /// Modifier clicks take precedence over both the callback and the edit popover, so Ctrl or Meta
    /// click toggles selection even when OnClickCallback is set.
    /// </summary>
    async Task HandleClick(MouseEventArgs e)
    {
        if (!DisableMultiSelect && IsHoldingMultiSelectKeyModifier(e))
        {
            await ToggleThoughtSelectionAsync();
            return;
        }

        // The edit popover opens only when no callback is supplied; with a callback set,
        // ShowRelatedThoughtEditMenuOnClick is ignored.
        if (!OnClickCallback.HasDelegate && ShowRelatedThoughtEditMenuOnClick)
            ShowRelatedThoughtEditMenu(e);
        else
            await OnClickCallback.InvokeAsync(Thought); // this might also be an action dedicated to this event
    }

    bool IsHoldingMultiSelectKeyModifier(MouseEventArgs e)
    {
        // MetaKey covers the Command key on macOS, where Ctrl click is normally a right click.
        return e.CtrlKey || e.MetaKey;
    }

    /// <summary>
    /// Rebuilds the full selection from the current one and toggles this id, since the context
    /// takes the whole id list rather than a single add or remove.
    /// </summary>
    async Task ToggleThoughtSelectionAsync()
    {
        var selectedThoughtIds = InteractionContext.GetSelectedThoughts().Select(t => t.Id).ToList();
        if (selectedThoughtIds.Contains(Thought.Id))
            selectedThoughtIds.Remove(Thought.Id);
        else
            selectedThoughtIds.Add(Thought.Id);
        await InteractionContext.SetSelectedThoughtIdsAsync(selectedThoughtIds);
    }
}
