/*
 * Hosts five popup menus over a plex view: a plex-wide command list, a thought menu, a link menu,
 * a tag menu and a radial menu for thoughts. Public Show methods parse the string ids they
 * receive, resolve them through BrainContext and store the results in fields. They then force a
 * re-render so BuildRenderTree passes those fields to the child menu, and only then open the
 * matching popover at the cursor. Command clicks from any list menu close the list popovers. A
 * radial quadrant starts linking through VulcanJS, and closing the radial menu without a choice
 * reopens the same thought in the list-style thought menu.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Core.Model;
using WelreLio.Client;
using Venus.Controls.Menu;
using Venus.Controls;
using VulcanShared.Commands;
using VulcanShared.Controls.Menus;
using VulcanShared.Pages;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Core;
using VulcanShared.Control;
using Venus;
using WelreLio.Sys.Logging;

namespace VulcanShared.Controls;

public class PlexContextMenuControl : VenusComponentBase, IDisposable
{
    static readonly ILogger logger = WelreLio.Sys.Logging.LogManager.GetLogger("VulcanShared.Controls.Menus.ThoughtContextMenuControl");
    #region Properties
    [Inject]
    private ILocalizer Localizer { get; set; }
    [Inject]
    private BackendPlatformInfo BackendPlatformInfo { get; set; }
    [Inject]
    private VulcanCommandManager VulcanCommandManager { get; set; }
    [Inject]
    private VulcanInteractionManager InteractionManager { get; set; }
    [Inject]
    private Venus.VenusSession VenusSession { get; set; }
    [Inject]
    private VulcanJS VulcanJS { get; set; }
    [Inject]
    private VenusJS VenusJS { get; set; }

    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; }
    /// <summary>
    /// Every call reads through the cascaded InteractionContext, so it depends on that parameter
    /// being supplied.
    /// </summary>
    public BrainContext BrainContext => InteractionContext.BrainContext;

    /// <summary>
    /// Adds the "then sort by" heading only when hasAnyCustomOrdering is true; that flag is
    /// refreshed by ShowContextMenuForPlexAsync before the plex popover opens.
    /// </summary>
    private RenderFragment RenderCustomSortThenBy => (builder =>
    {
        if (hasAnyCustomOrdering)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "block pr-2 py-1 text-vapp-text-secondary pl-6 text-xs bg-vapp-surface-1");
            builder.AddContent(2, Localizer["Commands.View.ThenSortBy"]);
            builder.CloseElement();
        }
    });

    /// <summary>
    /// Lets MenuListControl ask for custom content by id; any unknown id yields null.
    /// </summary>
    private RenderFragment GetCustomRenderFragment(string id) => id switch
    {
        "SortThenByCustomRenderFragment" => RenderCustomSortThenBy,
        _ => null
    };
    #endregion

    #region Variables

    private Popover _plexMenuPopover;
    private Popover _thoughtMenuPopover;
    private Popover _linkMenuPopover;
    private Popover _tagMenuPopover;
    private Popover _radialMenuPopover;
    private RadialMenu _radialMenu;
    /// <summary>
    /// These fields carry the target of the last Show call into BuildRenderTree. The actionX fields
    /// feed both the thought menu and the radial menu.
    /// </summary>
    Thought actionThought = null;
    Guid? actionTopoRootId = null;
    String? actionRelationType = null;
    Link actionLink = null;
    Thought tagContextThought = null;
    Thought tagContextTag = null;
    double tagCursorX = 0;
    double tagCursorY = 0;
    #endregion

    #region Layout
    /// <summary>
    /// Sequence numbers 0 to 43 are unique across all five popovers and must stay fixed for
    /// Blazor's diffing. The reference captures fill the _xxxPopover fields the Show and Hide
    /// methods use, so those fields are null until the first render.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Popover>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(menuBuilder =>
        {
            menuBuilder.OpenComponent<MenuListControl>(2);
            menuBuilder.AddComponentParameter(3, "MenuData", _plexContextMenuData);
            menuBuilder.AddComponentParameter(4, "OnMenuItemClickedAsync", new Func<string, Task>(HandleCommandClickedAsync));
            menuBuilder.AddComponentParameter(5, "GetCustomRenderFragmentFunc", new Func<string, RenderFragment>(GetCustomRenderFragment));
            menuBuilder.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(6, reference => _plexMenuPopover = (Popover)reference);
        builder.CloseComponent();

        builder.OpenComponent<Popover>(7);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(menuBuilder =>
        {
            menuBuilder.OpenComponent<ThoughtContextMenuControl>(9);
            menuBuilder.AddComponentParameter(10, "ActionThought", actionThought);
            menuBuilder.AddComponentParameter(11, "TopologicalRootId", actionTopoRootId);
            menuBuilder.AddComponentParameter(12, "RelationType", actionRelationType);
            menuBuilder.AddComponentParameter(13, "OnCommandExecutedAsync", new Func<string, Task>(HandleCommandClickedAsync));
            menuBuilder.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(14, reference => _thoughtMenuPopover = (Popover)reference);
        builder.CloseComponent();

        builder.OpenComponent<Popover>(15);
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(menuBuilder =>
        {
            menuBuilder.OpenComponent<LinkContextMenuControl>(17);
            menuBuilder.AddComponentParameter(18, "ActionLink", actionLink);
            menuBuilder.AddComponentParameter(19, "OnCommandExecutedAsync", new Func<string, Task>(HandleCommandClickedAsync));
            menuBuilder.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(20, reference => _linkMenuPopover = (Popover)reference);
        builder.CloseComponent();

        builder.OpenComponent<Popover>(21);
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(menuBuilder =>
        {
            menuBuilder.OpenComponent<TagContextMenuControl>(23);
            menuBuilder.AddComponentParameter(24, "TargetThought", tagContextThought);
            menuBuilder.AddComponentParameter(25, "TargetTag", tagContextTag);
            menuBuilder.AddComponentParameter(26, "CursorX", tagCursorX);
            menuBuilder.AddComponentParameter(27, "CursorY", tagCursorY);
            menuBuilder.AddComponentParameter(28, "OnCommandExecutedAsync", new Func<string, Task>(HandleCommandClickedAsync));
            // When the tag menu's content changes size, the tag popover is repositioned to stay
            // inside the viewport.
            menuBuilder.AddComponentParameter(29, "OnContentResized", new Action(() => _tagMenuPopover.KeepOnScreen()));
            menuBuilder.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(30, reference => _tagMenuPopover = (Popover)reference);
        builder.CloseComponent();

        builder.OpenComponent<Popover>(31);
        // The radial popover skips both keep-on-screen and fade-in, so it opens exactly at the
        // cursor and without delay.
        builder.AddComponentParameter(32, "SkipKeepOnScreen", true);
        builder.AddComponentParameter(33, "SkipFadeIn", true);
        builder.AddAttribute(34, "ChildContent", (RenderFragment)(menuBuilder =>
        {
            menuBuilder.OpenComponent<RadialMenu>(35);
            menuBuilder.AddComponentParameter(36, "IsDeku", BackendPlatformInfo.IsDeku);
            menuBuilder.AddComponentParameter(37, "OnTopQuadrantSelected", new Action(OnTopRadialMenuQuadrantSelected));
            menuBuilder.AddComponentParameter(38, "OnBottomQuadrantSelected", new Action(OnBottomRadialMenuQuadrantSelected));
            menuBuilder.AddComponentParameter(39, "OnLeftQuadrantSelected", new Action(OnLeftRadialMenuQuadrantSelected));
            menuBuilder.AddComponentParameter(40, "OnRightQuadrantSelected", new Action(OnRightRadialMenuQuadrantSelected));
            menuBuilder.AddComponentParameter(41, "OnMenuClosedWithoutQuadrantSelected", new Action(OnMenuClosedWithoutQuadrantSelected));
            menuBuilder.AddComponentReferenceCapture(42, reference => _radialMenu = (RadialMenu)reference);
            menuBuilder.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(43, reference => _radialMenuPopover = (Popover)reference);
        builder.CloseComponent();
    }
    #endregion

    #region Lifecycle
    protected override void Initialize()
    {
        // InteractionManager is initialized before GetMenuData because it is passed into the menu
        // data it builds.
        InteractionManager.Initialize(InteractionContext);
        // Subscribed here and removed in Dispose, so the handler does not outlive the component.
        InteractionContext.DataEvicted += DataEvictedHandlerAsync;
        _plexContextMenuData = VulcanCommandManager.GetMenuData("PlexContextMenu", InteractionManager);
    }
    #endregion

    #region Event handlers
    /// <summary>
    /// InvokeAsync marshals the re-render onto the renderer's context, because the event may fire
    /// from elsewhere.
    /// </summary>
    private async Task DataEvictedHandlerAsync(object? arg1, DataChangedEventArgs arg2)
    {
        await InvokeAsync(StateHasChanged);
    }
    #endregion
    #region Methods
    private MenuData? _plexContextMenuData;
    private bool hasAnyCustomOrdering;

    /// <summary>
    /// The flag is awaited before Show, so the custom "then sort by" heading reflects the currently
    /// active thought.
    /// </summary>
    public async Task ShowContextMenuForPlexAsync(PlexControl.JSPoint cursorPoint)
    {
        hasAnyCustomOrdering = await BrainContext.HasAnyCustomOrdering(BrainContext.ActiveThoughtId);
        _plexMenuPopover.Show(cursorPoint.x, cursorPoint.y);
    }
    /// <summary>
    /// A malformed or null thoughtIdString makes Guid.Parse throw, and the catch below only logs
    /// it. A failed or empty lookup shows nothing and logs nothing.
    /// </summary>
    public async Task ShowRadialMenuForThoughtAsync(PlexControl.JSPoint cursorPoint, String thoughtIdString, String topoRootIdString = "", String relationType = "")
    {
        try
        {
            Guid thoughtId = Guid.Parse(thoughtIdString);
            var thoughtResp = await BrainContext.GetThoughtAsync(thoughtId);

            if (thoughtResp.IsSuccess() && thoughtResp.Thought is not null)
            {
                actionThought = thoughtResp.Thought;
                // TryParse turns the default "" or any bad id into null, so the child menu gets no
                // topological root instead of an error.
                actionTopoRootId = Guid.TryParse(topoRootIdString, out Guid topoRootId) ? topoRootId : null;
                actionRelationType = relationType;
                // The re-render must finish before Show, or the popover would open with the
                // previous thought's parameters.
                await ForceRenderAsync();
                _radialMenuPopover.Show(cursorPoint.x, cursorPoint.y);
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to get thought response for {thoughtIdString}: {ex.Message}"));
        }
    }

    public async Task ShowContextMenuForThoughtAsync(PlexControl.JSPoint cursorPoint, String thoughtIdString, String topoRootIdString = "", String relationType = "")
    {
        try
        {
            Guid thoughtId = Guid.Parse(thoughtIdString);
            var thoughtResp = await BrainContext.GetThoughtAsync(thoughtId);

            if (thoughtResp.IsSuccess() && thoughtResp.Thought is not null)
            {
                actionThought = thoughtResp.Thought;
                actionTopoRootId = Guid.TryParse(topoRootIdString, out Guid topoRootId) ? topoRootId : null;
                actionRelationType = relationType;
                await ForceRenderAsync();
                _thoughtMenuPopover.Show(cursorPoint.x, cursorPoint.y);
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to get thought response for {thoughtIdString}: {ex.Message}"));
        }
    }

    public async Task ShowContextMenuForLinkAsync(PlexControl.JSPoint cursorPoint, String linkId)
    {
        try
        {
            Guid id = Guid.Parse(linkId);
            // Unlike the thought menus, the link is read straight from the in-memory BrainGraph,
            // and its result is not null-checked before the menu opens.
            actionLink = BrainContext.BrainGraph.GetLink(id);
            await ForceRenderAsync();
            _linkMenuPopover.Show(cursorPoint.x, cursorPoint.y);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to get link response for {linkId}: {ex.Message}"));
        }
    }

    public async Task ShowContextMenuForTagAsync(PlexControl.JSPoint cursorPoint, String thoughtIdString, String tagIdString)
    {
        try
        {
            Guid thoughtId = Guid.Parse(thoughtIdString);
            Guid tagId = Guid.Parse(tagIdString);
            var thoughtResp = await BrainContext.GetThoughtAsync(thoughtId);
            // Tags are stored as thoughts, so the same lookup resolves both ids. The menu opens
            // only if both resolve.
            var tagResp = await BrainContext.GetThoughtAsync(tagId);

            if (thoughtResp.IsSuccess() && thoughtResp.Thought is not null
                && tagResp.IsSuccess() && tagResp.Thought is not null)
            {
                tagContextThought = thoughtResp.Thought;
                tagContextTag = tagResp.Thought;
                // The cursor is also passed to TagContextMenuControl as parameters, beyond
                // positioning the popover.
                tagCursorX = cursorPoint.x;
                tagCursorY = cursorPoint.y;
                await ForceRenderAsync();
                _tagMenuPopover.Show(cursorPoint.x, cursorPoint.y);
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to show tag context menu for thought {thoughtIdString}, tag {tagIdString}: {ex.Message}"));
        }
    }

    /// <summary>
    /// Each list menu closes all four list popovers once any command runs; commandId is not
    /// inspected and the radial popover is left open.
    /// </summary>
    private async Task HandleCommandClickedAsync(string commandId)
    {
        _plexMenuPopover.Hide();
        _thoughtMenuPopover.Hide();
        _linkMenuPopover.Hide();
        _tagMenuPopover.Hide();
    }

    /// <summary>
    /// Closes the same four list popovers as a command click; the radial popover is not included.
    /// </summary>
    public void HideAllMenus()
    {
        _plexMenuPopover.Hide();
        _thoughtMenuPopover.Hide();
        _linkMenuPopover.Hide();
        _tagMenuPopover.Hide();
    }

    private void HideRadialMenu()
    {
        _radialMenuPopover.Hide();
        // DeactivateMenuAsync is started without awaiting, so the caller continues straight to
        // linking or reopening. Faults are only logged.
        StateHasChanged();
        _radialMenu.DeactivateMenuAsync().EnableExceptionLogging();
    }

    private void OnTopRadialMenuQuadrantSelected()
    {
        HideRadialMenu();
        StartLinking(LinkRelation.Parent);
    }

    private void OnBottomRadialMenuQuadrantSelected()
    {
        HideRadialMenu();
        StartLinking(LinkRelation.Child);
    }

    private void OnLeftRadialMenuQuadrantSelected()
    {
        HideRadialMenu();
        // Both horizontal quadrants start a Jump link; only top (Parent) and bottom (Child)
        // differ.
        StartLinking(LinkRelation.Jump);
    }

    private void OnRightRadialMenuQuadrantSelected()
    {
        HideRadialMenu();
        StartLinking(LinkRelation.Jump);
    }

    private void StartLinking(LinkRelation linkRelation)
    {
        // Linking starts from the radial popover's stored position rather than the live cursor.
        // actionThought must already be set by ShowRadialMenuForThoughtAsync.
        PlexControl.JSPoint point = new PlexControl.JSPoint { x = (float)_radialMenuPopover.X, y = (float)_radialMenuPopover.Y };
        VulcanJS.PlexAnimatorInvokeVoidAsync("startLinkingFromQuadrant", linkRelation, point, actionThought.Id.ToString()).EnableExceptionLogging();
    }

    private void OnMenuClosedWithoutQuadrantSelected()
    {
        HideRadialMenu();
        // The thought menu reopens where the radial menu was. Null root and relation turn back
        // into "", which the Show method parses back to null, so the same context round-trips.
        PlexControl.JSPoint point = new PlexControl.JSPoint { x = (float)_radialMenuPopover.X, y = (float)_radialMenuPopover.Y };
        ShowContextMenuForThoughtAsync(point, actionThought.Id.ToString(), actionTopoRootId?.ToString() ?? "", actionRelationType ?? "").EnableExceptionLogging();
    }

    public void Dispose()
    {
        InteractionContext.DataEvicted -= DataEvictedHandlerAsync;
        // The menu data is disposed only if Initialize created it.
        _plexContextMenuData?.Dispose();
    }
    #endregion
}
