/*
 * Renders a popup menu for one tag attached to a thought, with replace, remove and show-properties
 * actions. Each parameter update resets the menu to its action list and loads the brain's tag
 * tree. Choosing replace swaps the content for a ThoughtListMenu over that tree and calls
 * OnContentResized so the host can adapt to the new size. Actions run through BrainContext and
 * then report their localization key to OnCommandExecutedAsync. The two replace paths first
 * require a Pro account, and they report differently when it is missing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using VulcanShared.Control;

namespace VulcanShared.Controls.Menus;

public class TagContextMenuControl : VenusComponentBase
{
    [Inject]
    private PageContainerLocator PageContainerLocator { get; set; } = null!;
    [Inject]
    private VenusSession VenusSession { get; set; } = null!;
    [Inject]
    private ILocalizer Localizer { get; set; } = null!;

    [Parameter]
    public Thought TargetThought { get; set; } = null!;
    [Parameter]
    public Thought TargetTag { get; set; } = null!;
    [Parameter]
    public double CursorX { get; set; }
    [Parameter]
    public double CursorY { get; set; }
    [Parameter]
    public Func<string, Task> OnCommandExecutedAsync { get; set; } = null!;
    [Parameter]
    public Action OnContentResized { get; set; } = null!;

    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; } = null!;

    private WelreLio.Client.BrainContext BrainContext => InteractionContext.BrainContext;
    private readonly static ILogger logger = LogManager.GetLogger("VulcanShared.Controls.Menus.TagContextMenuControl");

    private string TextSize => VenusSession.IsMobileUser ? "text-md" : "text-sm";
    private string MenuItemPaddingY => VenusSession.IsMobileUser ? "py-2" : "py-1";

    private ItemTree<Thought>? _tagsList;
    private bool _showReplaceTagList = false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing renders until both parameters are set, and OnParametersSetAsync skips loading
        // the tag tree in the same case.
        if (TargetThought == null || TargetTag == null)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "no-text-select popup-window focus:outline-none overflow-y-auto " + TextSize);
        builder.AddAttribute(2, "style", "max-height: 90vh; max-width: 20rem; min-width: 16rem;");
        builder.AddAttribute(3, "role", "menu");
        builder.AddAttribute(4, "tabindex", "-1");

        if (!_showReplaceTagList)
        {
            // AddMenuItem uses sequence numbers from sequence to sequence+9, so items start at 5,
            // 15 and 26 and the separator sits at 25. A new item needs its own block of ten so
            // that sequences don't collide.
            AddMenuItem(builder, 5, EventCallback.Factory.Create<MouseEventArgs>(this, new Action(ShowReplaceTagList)), "TagContextMenu.ReplaceTag");
            AddMenuItem(builder, 15, EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(RemoveTagAsync)), "TagContextMenu.RemoveTag");
            builder.AddMarkupContent(25, "<div><div class=\"px-0 border-b h-[1px] border-vapp-border\"></div></div>");
            AddMenuItem(builder, 26, EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(ShowTagPropertiesAsync)), "TagContextMenu.ShowTagProperties");
        }
        else
        {
            // The list branch starts at 36, above the last action item's highest sequence, which
            // is 26+9=35.
            builder.OpenComponent<ThoughtListMenu>(36);
            builder.AddComponentParameter(37, "ThoughtTree", _tagsList);
            builder.AddComponentParameter(38, "OnThoughtClickedAsync", new Func<Guid, Task>(ReplaceTagAsync));
            builder.AddComponentParameter(39, "CreateNewLocalizationString", "ThoughtContextMenu.NewTag");
            builder.AddComponentParameter(40, "ShowSelected", false);
            builder.AddComponentParameter(41, "AllowRightClick", false);
            builder.AddComponentParameter(42, "OnCreateNewClickedCallbackAsync", new Func<string, Task>(CreateAndReplaceTagAsync));
            builder.AddComponentParameter(43, "MaxDisplayCount", 200);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Emits three nested divs: a wrapper that handles the click, a menu item row whose hover style
    /// is left off for mobile users, and a flex row with an empty spacer before the localized
    /// label.
    /// </summary>
    private void AddMenuItem(RenderTreeBuilder builder, int sequence, EventCallback<MouseEventArgs> onClick, string localizationKey)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "onclick", onClick);
        builder.OpenElement(sequence + 2, "div");
        builder.AddAttribute(sequence + 3, "class", "block pr-2 " + MenuItemPaddingY + " cursor-pointer " + (VenusSession.IsMobileUser ? "" : "hover:bg-vapp-btn-hover") + " transition ease-out");
        builder.AddAttribute(sequence + 4, "role", "menuitem");
        builder.AddAttribute(sequence + 5, "tabindex", "-1");
        builder.OpenElement(sequence + 6, "div");
        builder.AddAttribute(sequence + 7, "class", "flex place-items-center");
        builder.AddMarkupContent(sequence + 8, "<span class=\"w-6 pl-2 inline-block\"></span>\n                    ");
        builder.AddContent(sequence + 9, Localizer[localizationKey, 0]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Every parameter update returns to the action list, so the menu never opens in replace
        // mode left over from an earlier use.
        _showReplaceTagList = false;

        if (TargetThought != null && TargetTag != null)
        {
            // The tree is fetched again on each parameter update. _tagsList stays null until the
            // fetch finishes, but the list is only shown after a click on the replace item.
            _tagsList = await BrainContext.GetThoughtTagTreeAsync();
        }
    }

    private void ShowReplaceTagList()
    {
        _showReplaceTagList = true;
        // The list is usually taller than the three action items, so the host is told that the
        // content size has changed.
        OnContentResized?.Invoke();
    }

    private async Task ReplaceTagAsync(Guid newTagId)
    {
        // Only Pro users can edit tags
        if (!BrainContext.Brain.AccessContext.AllowPro)
        {
            // A non-Pro user's choice is still reported to the host before the upgrade message
            // appears. CreateAndReplaceTagAsync shows only the message.
            await OnCommandExecutedAsync("TagContextMenu.ReplaceTag");
            PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.UserRequested);
            return;
        }

        // The new tag is added before the old one is removed. Neither call's result is checked
        // here, unlike in the create path.
        await BrainContext.SetTagAsync(TargetThought.Id, newTagId);
        await BrainContext.RemoveTagAsync(TargetThought.Id, TargetTag.Id);
        await OnCommandExecutedAsync("TagContextMenu.ReplaceTag");
    }

    private async Task CreateAndReplaceTagAsync(string tagName)
    {
        // Only Pro users can edit tags
        if (!BrainContext.Brain.AccessContext.AllowPro)
        {
            PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.UserRequested);
            return;
        }

        // Creates the tag by name, honoring the user's auto-capitalize setting. The old tag is
        // removed only on success; on failure the host is not notified.
        var response = await BrainContext.SetTagAsync(TargetThought.Id, tagName, InteractionContext.ClientInfo.UserSettings.AutoCapitalizeThoughtNameOnCreation);
        if (response.IsSuccess())
        {
            await BrainContext.RemoveTagAsync(TargetThought.Id, TargetTag.Id);
            await OnCommandExecutedAsync("TagContextMenu.ReplaceTag");
        }
    }

    private async Task RemoveTagAsync()
    {
        // Removal runs without the Pro check that the replace paths use.
        await BrainContext.RemoveTagAsync(TargetThought.Id, TargetTag.Id);
        await OnCommandExecutedAsync("TagContextMenu.RemoveTag");
    }

    private async Task ShowTagPropertiesAsync()
    {
        // If no dialog host is present, no dialog opens but the host is still notified. The cursor
        // coordinates place the dialog.
        InteractionContext.ActiveBrainDialogs?.ShowPropertiesDialog(TargetTag.Id, EntityType.Thought, CursorX, CursorY);
        await OnCommandExecutedAsync("TagContextMenu.ShowTagProperties");
    }
}
