/*
 * Renders two stacked lists: recent searches read from the client info, and recent thoughts passed
 * in by the parent. Clicking a search hands it back through OnRepeatSearchAsync, and its small x
 * button deletes it. Clicking a thought either toggles it in the multi-selection (Ctrl or Cmd
 * held) or raises OnRecentThoughtClickedCallback. When writing is allowed and no linking is under
 * way, each thought also gets a menu that links it to the active thought as child, parent or jump.
 * After such a command the menu closes, drawers may hide and the search input resets. After every
 * render a script call refreshes the keyboard-selectable elements.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Venus;
using Venus.Controls;
using Venus.Controls.Menu;
using Venus.Model;
using VulcanShared.Control;
using VulcanShared.Model;

namespace VulcanShared.Controls;

public class SearchOutputRecentSection : ComponentBase
{
    /// <summary>
    /// Cascaded from an ancestor; supplies the client info that stores recent searches, the write
    /// permission and the current multi-selection.
    /// </summary>
    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; }

    /// <summary>
    /// Compared against each thought's BrainId to choose its display name, and the source of every
    /// link. Link commands create nothing when it is null.
    /// </summary>
    [Parameter]
    public BrainContext BrainContext { get; set; }

    /// <summary>
    /// A plain Func rather than an EventCallback; RepeatSearchAsync skips the call when it is
    /// unset.
    /// </summary>
    [Parameter]
    public Func<VulcanShared.Model.UserSearch, Task> OnRepeatSearchAsync { get; set; }

    [Parameter]
    public EventCallback<Thought> OnRecentThoughtClickedCallback { get; set; }

    /// <summary>
    /// While true, the per-thought link menus are left out of the tree entirely.
    /// </summary>
    [Parameter]
    public bool IsLinking { get; set; }

    /// <summary>
    /// Its ResetAsync is awaited after every link command, so the link menus rely on it being
    /// supplied.
    /// </summary>
    [Parameter]
    public VulcanShared.Controls.SearchInputControl SearchInputControl { get; set; }

    [Parameter]
    public bool IsInsideDrawer { get; set; }

    /// <summary>
    /// Optional; hover previews are skipped when it is null.
    /// </summary>
    [Parameter]
    public SearchResultPreviewPopover PreviewPopover { get; set; }

    /// <summary>
    /// Re-read from ClientInfo on every access, so each render and count check sees the current
    /// list. A null ClientInfo yields a fresh empty list.
    /// </summary>
    private List<UserSearch> RecentSearches => InteractionContext.ClientInfo?.GetRecentSearches() ?? new List<UserSearch>();

    [Inject]
    private VenusJS VenusJS { get; set; }

    [Inject]
    private PageContainerLocator PageContainerLocator { get; set; }

    [Inject]
    private VenusSession VenusSession { get; set; }

    [Inject]
    private ILocalizer Localizer { get; set; }

    /// <summary>
    /// Recently selected Thoughts
    /// </summary>
    [Parameter]
    public Dictionary<Thought, string> RecentThoughts { get; set; } = new();

    /// <summary>
    /// Maps a thought id to the MenuControl rendered for that thought. The reference capture in
    /// BuildRenderTree fills it, and a finished link command reads it to close the right menu.
    /// Entries are overwritten on each render and never removed.
    /// </summary>
    private Dictionary<Guid, MenuControl> _linkThoughtMenuControlRefs = new();

    /// <summary>
    /// Loop bodies reuse the same sequence numbers on every iteration, as Blazor expects for
    /// repeated content. Rows carry no keys, so they are matched by position when a list changes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Recent searches
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col flex-grow overflow-hidden pb-4");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex flex-row items-baseline gap-2");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "font-semibold text-vapp-text-primary mb-2");
        builder.AddContent(6, Localizer["SearchOutput.RecentSearches"]);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n\t\t");
        builder.OpenElement(8, "div");
        // The clear-all button stays in the tree but is hidden with CSS when there is nothing to
        // clear.
        builder.AddAttribute(9, "class", RecentSearches.Count > 0 ? "block" : "hidden");
        builder.OpenComponent<CompactButton>(10);
        builder.AddComponentParameter(11, "XPadding", 0.25);
        builder.AddComponentParameter(12, "YPadding", 0.5);
        builder.AddComponentParameter(13, "FAIcon", "xmark");
        builder.AddComponentParameter(14, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
        // The callback's receiver is this component, so it re-renders after ClearRecentSearches
        // returns. That is why the method needs no StateHasChanged of its own.
        builder.AddComponentParameter(15, "OnClickCallback", EventCallback.Factory.Create(this, ClearRecentSearches));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n\t\n\t");

        builder.OpenElement(17, "div");
        // These valueless attributes share their name with the updateKeyboardSelectableElements
        // script called after each render.
        builder.AddAttribute(18, "keyboard-selectable-group");
        builder.AddAttribute(19, "class", "flex flex-col flex-grow gap-1 ml-2 overflow-y-auto min-h-16 overscroll-contain");
        if (RecentSearches.Count > 0)
        {
            foreach (var search in RecentSearches)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "keyboard-selectable");
                builder.AddAttribute(22, "class", "cursor-pointer group pl-2 pr-1 min-h-[28px] flex flex-row items-center justify-between hover:bg-vapp-surface-3 rounded transition ease-out duration-75 truncate");
                // The lambda captures this iteration's search, so each row repeats its own query.
                builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RepeatSearchAsync(search)));

                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "text-vapp-text-primary");
                builder.AddContent(26, search.QueryText);
                builder.CloseElement();
                builder.AddMarkupContent(27, "\n\t\t\t\t\t");

                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "opacity-0 group-hover:opacity-100 flex items-center h-4 rounded bg-vapp-surface-2 hover:bg-vapp-surface-3 px-2 text-vapp-text-primary transition ease-out duration-75");
                // Stops the click on the x from bubbling to the row, whose handler would otherwise
                // also repeat the search being deleted.
                builder.AddEventStopPropagationAttribute(30, "onclick", true);
                builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteSearch(search)));
                builder.AddMarkupContent(32, "<i class=\"fas fa-xmark\"></i>");
                builder.CloseElement();

                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "text-vapp-text-muted");
            builder.AddContent(35, Localizer["SearchOutput.NoRecentSearches"]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n\n");

        // Recent thoughts
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "flex flex-col flex-grow overflow-hidden pt-4 border-t border-vapp-border-subtle");
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "font-semibold text-vapp-text-primary mb-2");
        builder.AddContent(41, Localizer["SearchOutput.RecentThoughts"]);
        builder.CloseElement();
        builder.AddMarkupContent(42, "\n\t");

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "keyboard-selectable-group");
        builder.AddAttribute(45, "class", "flex flex-col flex-grow gap-1 ml-2 overflow-y-auto min-h-16 overscroll-contain");
        if (RecentThoughts.Count > 0)
        {
            foreach (var thought in RecentThoughts.Keys)
            {
                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "keyboard-selectable");
                builder.AddAttribute(48, "class", "pl-2 pr-1 group flex justify-between items-center hover:bg-vapp-surface-3 rounded cursor-pointer transition ease-out duration-75");
                // Passes the mouse event through so the handler can read the Ctrl and Meta keys.
                builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => HandleRecentThoughtClickAsync(e, thought)));
                // Mouse enter shows a hover preview for this row's thought, and mouse leave hides
                // it again.
                builder.AddAttribute(50, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, e => HandleThoughtMouseEnter(e, thought)));
                builder.AddAttribute(51, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, HandleThoughtMouseLeave));

                // Thoughts from another brain show welrelio name in front
                string displayName = thought.BrainId != BrainContext.BrainId
                    ? RecentThoughts[thought] + SearchResult.PartSeparatorString + thought.CleanedUpName
                    : null;

                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "class", "mr-2");
                builder.OpenComponent<ThoughtControl>(54);
                builder.AddComponentParameter(55, "Thought", thought);
                builder.AddComponentParameter(56, "LinkRelation", default(LinkRelation));
                builder.AddComponentParameter(57, "AddPadding", true);
                // Null for thoughts in the current brain. For another brain it joins the
                // dictionary value and the cleaned-up name: a value of "Work" and a name of "Plan"
                // give "Work", then SearchResult.PartSeparatorString, then "Plan".
                builder.AddComponentParameter(58, "DisplayName", displayName);
                builder.AddComponentParameter(59, "IsClickable", false);
                builder.AddComponentParameter(60, "DisableMultiSelect", true);
                builder.CloseComponent();
                builder.CloseElement();

                // Link menus appear only when no linking is under way and the context allows
                // writes.
                if (!IsLinking && InteractionContext.CanWrite)
                {
                    builder.OpenComponent<MenuControl>(61);
                    builder.AddComponentParameter(62, "ButtonAnchorPoint", AnchorPoint.BottomLeft);
                    builder.AddComponentParameter(63, "MenuAnchorPoint", AnchorPoint.TopLeft);
                    builder.AddAttribute(64, "ButtonFragment", (RenderFragment)(buttonBuilder =>
                    {
                        buttonBuilder.OpenElement(65, "div");
                        // On touch devices the button is always visible, since there is no hover;
                        // elsewhere it fades in while the row is hovered.
                        buttonBuilder.AddAttribute(66, "class", (!VenusSession.IsTouchDevice ? "opacity-0 group-hover:opacity-100" : "") + " bg-vusr-bg-app transition ease-out duration-75");
                        buttonBuilder.OpenComponent<CompactButton>(67);
                        buttonBuilder.AddComponentParameter(68, "FAIcon", "link");
                        buttonBuilder.AddComponentParameter(69, "Label", (string)Localizer["SearchOutput.CreateLink"]);
                        buttonBuilder.AddComponentParameter(70, "IsMenuButton", true);
                        buttonBuilder.AddComponentParameter(71, "ShowOutline", true);
                        buttonBuilder.AddComponentParameter(72, "XPadding", 0.25);
                        buttonBuilder.AddComponentParameter(73, "YPadding", 0.25);
                        buttonBuilder.AddComponentParameter(74, "SelectedXPadding", 0.25);
                        buttonBuilder.AddComponentParameter(75, "SelectedYPadding", 0.25);
                        buttonBuilder.CloseComponent();
                        buttonBuilder.CloseElement();
                    }));
                    builder.AddAttribute(76, "MenuFragment", (RenderFragment)(menuBuilder =>
                    {
                        menuBuilder.OpenComponent<MenuListControl>(77);
                        // Rebuilt whenever the menu fragment renders; the captured thought id
                        // makes each command target this row's thought.
                        menuBuilder.AddComponentParameter(78, "MenuItems", CreateLinkThoughtMenuItems(thought.Id));
                        menuBuilder.AddComponentParameter(79, "Width", "9rem");
                        menuBuilder.CloseComponent();
                    }));
                    // Records this row's MenuControl under its thought id so
                    // LinkThoughtMenuItemClickedAsync can hide it afterwards.
                    builder.AddComponentReferenceCapture(80, menuControl => _linkThoughtMenuControlRefs[thought.Id] = (MenuControl)menuControl);
                    builder.CloseComponent();
                }

                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "text-vapp-text-muted");
            builder.AddContent(83, Localizer["SearchOutput.NoRecentThoughts"]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// firstRender is ignored, so the script runs after every render and sees rows added or removed
    /// since the last one.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements");
    }

    private async Task RepeatSearchAsync(UserSearch search)
    {
        // With no handler, clicking a recent search does nothing.
        if (OnRepeatSearchAsync == null)
        {
            return;
        }

        await OnRepeatSearchAsync(search);
    }

    private void DeleteSearch(UserSearch search)
    {
        // Removes the search from the client info's stored list; the forced render re-reads it
        // through RecentSearches.
        InteractionContext.ClientInfo.RemoveRecentSearch(search);
        StateHasChanged();
    }

    private void ClearRecentSearches()
    {
        var clientInfo = InteractionContext.ClientInfo;
        // Without client info there is nothing to clear, so the call returns quietly.
        if (clientInfo == null)
        {
            return;
        }

        clientInfo.ClearRecentSearches();
    }

    /// <summary>
    /// Menu items for other link commands (not the main Link command)
    /// </summary>
    private List<MenuItem> CreateLinkThoughtMenuItems(Guid targetThoughtId)
    {
        // All three items share one handler and differ only in label and icon. The handler chooses
        // the relation by comparing commandId with these same localized strings.
        return new()
        {
            new MenuItem(Localizer["SearchOutput.LinkAsChild"], "square-down", (commandId) =>
            {
                return LinkThoughtMenuItemClickedAsync(commandId, targetThoughtId);
            }),
            new MenuItem(Localizer["SearchOutput.LinkAsParent"], "square-up", (commandId) =>
            {
                return LinkThoughtMenuItemClickedAsync(commandId, targetThoughtId);
            }),
            new MenuItem(Localizer["SearchOutput.LinkAsJump"], "square-left", (commandId) =>
            {
                return LinkThoughtMenuItemClickedAsync(commandId, targetThoughtId);
            }),
        };
    }

    /// <summary>
    /// Called when Thought menu item is clicked
    /// </summary>
    /// <param name="commandId">Command ID of the menu item</param>
    /// <param name="targetThoughtId">Thought to perform the action on</param>
    private async Task LinkThoughtMenuItemClickedAsync(string commandId, Guid targetThoughtId)
    {
        // Links always run from BrainContext.ActiveThought to the target. A null BrainContext, or
        // a commandId matching none of the three labels, creates no link but still runs the
        // cleanup below.
        try
        {
            if (BrainContext != null)
            {
                if (commandId == Localizer["SearchOutput.LinkAsChild"])
                {
                    await BrainContext.CreateOrModifyLinkAsync(BrainContext.ActiveThought.Id, targetThoughtId, LinkRelation.Child);
                }
                else if (commandId == Localizer["SearchOutput.LinkAsParent"])
                {
                    await BrainContext.CreateOrModifyLinkAsync(BrainContext.ActiveThought.Id, targetThoughtId, LinkRelation.Parent);
                }
                else if (commandId == Localizer["SearchOutput.LinkAsJump"])
                {
                    await BrainContext.CreateOrModifyLinkAsync(BrainContext.ActiveThought.Id, targetThoughtId, LinkRelation.Jump);
                }
            }
        }
        catch (ProUpgradeNoticeException)
        {
            // Shows the upgrade message for reaching the link limit. Any other exception is only
            // logged, with its message but not its stack trace.
            PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.AddLinkBrainLimitReached);
        }
        catch (Exception ex)
        {
            logger.Error($"Exception occurred while linking thought: {ex.Message}");
        }

        // Close the menu
        if (_linkThoughtMenuControlRefs.TryGetValue(targetThoughtId, out var menuControl) && menuControl != null)
        {
            menuControl.HideMenu();
        }
        else
        {
            logger.Warn($"Menu control not found for thought id {targetThoughtId}");
        }

        if (IsInsideDrawer)
        {
            // When the section sits inside a drawer, the drawers close after the command.
            PageContainerLocator.Current.HideDrawers();
        }

        // Clear the edit text
        await SearchInputControl.ResetAsync(true);
        // InvokeAsync queues the re-render on the renderer's dispatcher, so it works whichever
        // context the menu item's delegate resumes on.
        await InvokeAsync(() => StateHasChanged());
    }

    /// <summary>
    /// Display a preview popup when a link is moused over.
    /// </summary>
    private async Task HandleThoughtMouseEnter(MouseEventArgs e, Thought thought)
    {
        if (PreviewPopover != null)
        {
            // For mouseenter the event target is the row itself, so ClientY minus OffsetY gives
            // the row's top in the viewport. For example, with the pointer at ClientY 300 and 12
            // px into the row, the preview is placed at y 288.
            await PreviewPopover!.ShowPreviewForSourceAsync(thought, e.ClientY - e.OffsetY);
        }
    }

    /// <summary>
    /// Close the preview popup when the mouse moves away from the link.
    /// </summary>
    private void HandleThoughtMouseLeave()
    {
        PreviewPopover?.HidePreview();
    }

    private async Task HandleRecentThoughtClickAsync(MouseEventArgs e, Thought thought)
    {
        // Ctrl or Cmd toggles the thought in the multi-selection instead of raising
        // OnRecentThoughtClickedCallback. With A and B selected, clicking B leaves only A, and
        // clicking C gives A, B and C.
        if (e.CtrlKey || e.MetaKey)
        {
            // Works on a new list of ids, so the toggle never alters the collection returned by
            // GetSelectedThoughts.
            List<Guid> newItems = InteractionContext.GetSelectedThoughts().Select(t => t.Id).ToList();

            // Toggle item
            if (newItems.Contains(thought.Id))
            {
                newItems.Remove(thought.Id);
            }
            else
            {
                newItems.Add(thought.Id);
            }

            await InteractionContext.SetSelectedThoughtIdsAsync(newItems, true, false);
        }
        else
        {
            await OnRecentThoughtClickedCallback.InvokeAsync(thought);
        }
    }

    /// <summary>
    /// A named logger shared by all instances, used for linking errors and missing menu references.
    /// </summary>
    private static readonly WelreLio.Sys.Logging.ILogger logger = WelreLio.Sys.Logging.LogManager.GetLogger("VulcanShared.Controls.SearchOutputRecentSection");
}
