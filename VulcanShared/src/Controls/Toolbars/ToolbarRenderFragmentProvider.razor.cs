/*
 * Builds the brain toolbar's pieces as Blazor render fragments that a parent layout asks for by
 * string id. It covers the home, back and forward buttons, the pins, types, tags and selection
 * menus, settings, sync, navigation mode, the Plex text-size slider and the search box with its
 * results popup. Initialization subscribes to data-eviction and thought-activation events, loads
 * pins, the type and tag trees and the home thought name, and reloads them when evictions require
 * it. The parent is told to redraw through OnDataLoaded, OnSearchStateChanged and
 * OnActiveThoughtChanged, because these fragments render inside the parent rather than this
 * component. Child controls are kept through reference captures so that menus can be opened and
 * closed from code, and Dispose cancels background loads and unsubscribes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using Venus;
using Venus.Controls;
using Venus.Controls.Menu;
using Venus.Helpers;
using Venus.Model;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys;
using VulcanShared.Commands;
using VulcanShared.Control;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Controls.Toolbars;

/// <summary>
/// A component whose own output is not shown here; the parent calls GetRenderFragment and places
/// the returned fragments. It must be disposed so that background loads stop and the event handlers
/// it added are removed.
/// </summary>
public class ToolbarRenderFragmentProvider : VenusComponentBase, IDisposable
{
    #region Cascades

    /// <summary>
    /// Cascaded context that nearly everything goes through. When it is null, or its brain context
    /// is disposed or disposing, GetRenderFragment returns null and initialization and data loading
    /// exit early.
    /// </summary>
    [CascadingParameter] public IInteractionContext? InteractionContext { get; set; }
    /// <summary>
    /// Raised when search starts or stops, so the parent can redraw and pick up the opacity change
    /// on the other toolbar items.
    /// </summary>
    [Parameter] public Action? OnSearchStateChanged { get; set; }
    /// <summary>
    /// Raised whenever the toolbar's fragments need to render again: after pins, types or tags
    /// load, when the slider moves, and when the selection menu opens.
    /// </summary>
    [Parameter] public Action? OnDataLoaded { get; set; }
    /// <summary>
    /// Raised, on the renderer's dispatcher, each time the brain context starts activating a
    /// thought.
    /// </summary>
    [Parameter] public Action? OnActiveThoughtChanged { get; set; }
    [Parameter] public bool IsSearchRightAligned { get; set; }
    [Parameter] public bool IsVertical { get; set; }

    #endregion Cascades

    #region Injections

    [Inject] private VenusJS VenusJS { get; set; } = null!;
    [Inject] private IDekuWidgetProvider DekuWidgetProvider { get; set; } = null!;
    [Inject] private VulcanCommandManager VulcanCommandManager { get; set; } = null!;
    [Inject] private PageContainerLocator PageContainerLocator { get; set; } = null!;
    [Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;
    [Inject] private ILocalizer Localizer { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private VulcanInteractionManager InteractionManager { get; set; } = null!;

    #endregion Injections

    #region Parameters

    /// <summary>
    /// Extra CSS classes put before the opacity classes on each wrapped toolbar item; an empty
    /// string leaves only the opacity classes.
    /// </summary>
    [Parameter] public string ItemClass { get; set; } = "";

    #endregion Parameters

    #region State

    /// <summary>
    /// One instance for the component's life, given to descendants through a fixed cascading value
    /// in RenderSearchControl.
    /// </summary>
    private SearchInputLocator _searchInputLocator = new();
    /// <summary>
    /// A random id for each instance, used as the DOM id of the search results popup.
    /// OnAfterRenderAsync uses it to align the popup and Dispose uses it to remove the popup
    /// element.
    /// </summary>
    private string _searchOutputPopupId = Guid.NewGuid().ToString();
    /// <summary>
    /// Cancelled in Dispose, so that background type and tag loads started by UpdateData stop
    /// writing fields and stop raising OnDataLoaded.
    /// </summary>
    private CancellationTokenSource _disposalCts = new();
    /// <summary>
    /// Maps a command id to its shortcut text. It is filled once in InitializeAsync and read by
    /// GetTooltipWithShortcut; until then it is empty, so tooltips show only the label.
    /// </summary>
    private Dictionary<string, string> _shortcuts = new();

    // Selection menu state
    private MenuData? _pinsExtraMenuData;
    private MenuData? _selectMenuData;
    private MenuListControl? _selectionMenuListControl;
    private ThoughtListMenuControl? _pinsMenu;
    private ThoughtListMenuControl? _typesMenu;
    private ThoughtListMenuControl? _tagsMenu;
    private ThoughtListMenuControl? _selectionMenu;
    private SearchInputControl? _searchInputControl;
    private SearchOutputControl? _searchOutputControl;
    /// <summary>
    /// The tag ids shared by every selected thought, rebuilt each time the selection menu opens.
    /// Clicks update it right away so the check marks follow, while the matching changes are only
    /// queued on the brain context.
    /// </summary>
    private HashSet<Guid>? _selectedTagsForSelection;
    /// <summary>
    /// Null means the selected thoughts have no type, so "Untyped" gets the check mark. A real id
    /// means all of them share that type. A freshly generated Guid means their types differ, so no
    /// entry is checked.
    /// </summary>
    private Guid? _selectedTypeForSelection;
    /// <summary>
    /// The value shown next to the slider; it is reloaded from BrainSettings each time the
    /// text-size menu opens.
    /// </summary>
    private int _plexTextSizePercent;
    private Debouncer<int>? _plexTextSizeDebouncer;

    /// <summary>
    /// Each list stays null until its first load finishes. For types and tags, null shows a spinner
    /// in place of the menu.
    /// </summary>
    private List<Thought>? _pinsList;
    private ThoughtTypeTree? _typesList;
    private ThoughtTagTree? _tagsList;
    private string? _homeThoughtName;

    #endregion State

    #region Computed Properties

    private BrainContext? BrainContext => InteractionContext?.BrainContext;
    /// <summary>
    /// False once the brain context starts disposing, so handlers that fire late do nothing instead
    /// of touching a context that is going away.
    /// </summary>
    private bool HasBrainContext => BrainContext != null && !BrainContext.IsDisposedOrDisposing;
    private PageContainer PageContainer => PageContainerLocator.Current;
    private ExtendedBrainInfo? Brain => BrainContext?.Brain;

    public SearchOutputControl? SearchOutputControl => _searchOutputControl;
    public SearchInputControl? SearchInputControl => _searchInputControl;

    /// <summary>
    /// Asks the context for the selection on every read, so each access can return a new list; an
    /// absent context gives an empty list.
    /// </summary>
    private List<Thought> SelectionList => InteractionContext?.GetSelectedThoughts() ?? [];

    private bool IsHomeThoughtActive => BrainContext?.ActiveThought?.Id == Brain?.HomeThoughtId;

    private bool IsSearchActive => _searchInputControl?.IsSearching ?? false;

    /// <summary>
    /// While searching, every wrapped item fades to invisible and stops taking pointer input,
    /// leaving room for the search box; both states keep the same 200 duration transition.
    /// </summary>
    private string ToolbarItemOpacityClass => IsSearchActive
        ? ItemClass + " opacity-0 pointer-events-none transition-opacity duration-200"
        : ItemClass + " opacity-100 transition-opacity duration-200";

    /// <summary>
    /// The results popup shows only while searching, and not while the typed text is a valid URL
    /// for linking.
    /// </summary>
    private bool ShowSearchOutputControl => _searchInputControl is { IsSearching: true } &&
                                           !_searchInputControl.IsInputtingValidUrlForLinking(_searchInputControl.DisplayQueryText);

    #endregion Computed Properties

    #region Render

    /// <summary>
    /// Maps a layout slot id to its fragment. An unknown id, or no live brain context, gives null,
    /// so the caller must handle null. Each call builds a new delegate, and the fragment reads the
    /// component's fields when it renders.
    /// </summary>
    public RenderFragment? GetRenderFragment(string id)
    {
        if (!HasBrainContext)
            return null;

        return id switch
        {
            "HomeButtonCustomRenderFragment" => RenderHomeButton,
            "NavigateBackwardCustomRenderFragment" => RenderCommandButton("arrow-left", "Brain.NavigateBackward"),
            "NavigateForwardCustomRenderFragment" => RenderCommandButton("arrow-right", "Brain.NavigateForward"),
            "PinsMenuCustomRenderFragment" => RenderPinsMenu,
            "TypesMenuCustomRenderFragment" => RenderTypesMenu,
            "TagsMenuCustomRenderFragment" => RenderTagsMenu,
            "SelectionMenuCustomRenderFragment" => RenderSelectionMenu,
            "BrainSettingsMenuCustomRenderFragment" => RenderBrainSettingsMenu,
            "SyncButtonsCustomRenderFragment" => RenderSyncButtons,
            "NavigationModeCustomRenderFragment" => RenderNavigationModeButtons,
            "SearchControlCustomRenderFragment" => RenderSearchControl,
            "PlexTextSizeCustomRenderFragment" => RenderPlexTextSize,
            _ => null,
        };
    }

    private RenderFragment RenderHomeButton => builder =>
    {
        // Sequence numbers in these builders are fixed literals, not counters. Blazor's diffing
        // matches frames by sequence, so each position in the source keeps the same number on
        // every render.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", ToolbarItemOpacityClass);
        builder.OpenComponent<CompactButton>(2);
        builder.AddComponentParameter(3, "FAIcon", "home");
        builder.AddComponentParameter(4, "Disabled", IsHomeThoughtActive);
        // Clicking home navigates to the brain's home thought route through
        // HandleThoughtClickedAsync.
        builder.AddComponentParameter(5, "OnClickCallback", EventCallback.Factory.Create(this, async () => await HandleThoughtClickedAsync(Brain!.HomeThoughtId)));
        // Null until UpdateData finishes loading the home thought, and an empty string when that
        // thought could not be found.
        builder.AddComponentParameter(6, "Label", _homeThoughtName);
        builder.AddComponentParameter(7, "Tooltip", GetTooltipWithShortcut(_homeThoughtName!, "Brain.ActivateHomeThought"));
        builder.AddComponentParameter(8, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
        builder.CloseComponent();
        builder.CloseElement();
    };

    /// <summary>
    /// A button that runs the command (Back, Forward through the thoughts visited), in the form of
    /// the home button.
    /// </summary>
    private RenderFragment RenderCommandButton(string icon, string commandId) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", ToolbarItemOpacityClass);
        builder.OpenComponent<CompactButton>(2);
        builder.AddComponentParameter(3, "FAIcon", icon);
        // Runs the command by id through the command manager, so the button does exactly what the
        // command does from other entry points.
        builder.AddComponentParameter(4, "OnClickCallback", EventCallback.Factory.Create(this, () => VulcanCommandManager.ExecuteCommandById(InteractionManager, commandId)));
        // The label key is built from the command id; for example "Brain.NavigateBackward" looks
        // up "Commands.Brain.NavigateBackward".
        builder.AddComponentParameter(5, "Label", Localizer["Commands." + commandId]);
        builder.AddComponentParameter(6, "Tooltip", GetTooltipWithShortcut(Localizer["Commands." + commandId], commandId));
        builder.AddComponentParameter(7, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
        builder.CloseComponent();
        builder.CloseElement();
    };

    private RenderFragment RenderPinsMenu => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", ToolbarItemOpacityClass);
        // Readers with no pins get an empty wrapper div instead of the menu. A null pins list
        // counts as zero, because the lifted comparison with null is false.
        if (BrainContext!.Brain.AccessContext.CanWrite || _pinsList?.Count > 0)
        {
            builder.OpenComponent<ThoughtListMenuControl>(2);
            builder.AddComponentParameter(3, "ThoughtList", _pinsList);
            builder.AddComponentParameter(4, "FAIcon", "map-pin");
            builder.AddComponentParameter(5, "Label", Localizer["BrainToolbar.Pins"]);
            builder.AddComponentParameter(6, "UseCompactButton", true);
            builder.AddComponentParameter(7, "Vertical", IsVertical);
            builder.AddComponentParameter(8, "OnThoughtClickedAsync", new Func<Guid, Task>(HandleThoughtClickedAsync));
            // The extra pins menu data renders in the menu's footer as an inline list, not a
            // popup; clicking any item there closes every popup.
            builder.AddComponentParameter(9, "BottomRenderFragment", (RenderFragment)(menuBuilder =>
            {
                menuBuilder.OpenComponent<MenuListControl>(10);
                menuBuilder.AddComponentParameter(11, "MenuData", _pinsExtraMenuData);
                menuBuilder.AddComponentParameter(12, "IsPopup", false);
                menuBuilder.AddComponentParameter(13, "OnMenuItemClickedAsync", new Func<string, Task>(MenuItemClickedAsync));
                menuBuilder.CloseComponent();
            }));
            // Keeps the rendered menu so ShowPinsMenu and ClosePopups can open or close it from
            // code.
            builder.AddComponentReferenceCapture(14, value => _pinsMenu = (ThoughtListMenuControl)value);
            builder.CloseComponent();
        }
        builder.CloseElement();
    };

    private RenderFragment RenderTypesMenu => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", ToolbarItemOpacityClass);
        // The spinner shows until the background type load in UpdateData sets the tree; the later
        // OnDataLoaded call makes the parent render this again.
        if (_typesList == null)
        {
            builder.OpenComponent<Spinner>(2);
            builder.AddComponentParameter(3, "ContainerSize", "32px");
            builder.AddComponentParameter(4, "Size", "20px");
            builder.AddComponentParameter(5, "StyleString", "display: flex; align-items: center; justify-content: center;");
            builder.CloseComponent();
        }
        else if (BrainContext!.Brain.AccessContext.CanWrite || _typesList?.Count > 0)
        {
            builder.OpenComponent<ThoughtListMenuControl>(6);
            // The type tree is passed as its ItemTree<Thought> base, which is the parameter type
            // the menu reads.
            builder.AddComponentParameter(7, "ThoughtTree", (ItemTree<Thought>)_typesList!);
            builder.AddComponentParameter(8, "FAIcon", "shapes");
            builder.AddComponentParameter(9, "Label", Localizer["BrainToolbar.Types"]);
            builder.AddComponentParameter(10, "Tooltip", GetTooltipWithShortcut(Localizer["BrainToolbar.Types"], "Brain.ActivateType"));
            builder.AddComponentParameter(11, "UseCompactButton", true);
            builder.AddComponentParameter(12, "Vertical", IsVertical);
            builder.AddComponentParameter(13, "OnThoughtClickedAsync", new Func<Guid, Task>(HandleThoughtClickedAsync));
            builder.AddComponentParameter(14, "CreateNewLocalizationString", "ThoughtContextMenu.NewType");
            // Typing a new name in the menu creates a type thought through
            // CreateNewTypeThoughtAsync, which first checks for Pro access.
            builder.AddComponentParameter(15, "OnCreateNewClickedCallbackAsync", new Func<string, Task>(CreateNewTypeThoughtAsync));
            builder.AddComponentParameter(16, "MaxDisplayCount", 200);
            builder.AddComponentReferenceCapture(17, value => _typesMenu = (ThoughtListMenuControl)value);
            builder.CloseComponent();
        }
        builder.CloseElement();
    };

    private RenderFragment RenderTagsMenu => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", ToolbarItemOpacityClass);
        // Same loading and access rules as the types menu, applied to the tag tree.
        if (_tagsList == null)
        {
            builder.OpenComponent<Spinner>(2);
            builder.AddComponentParameter(3, "ContainerSize", "32px");
            builder.AddComponentParameter(4, "Size", "20px");
            builder.AddComponentParameter(5, "StyleString", "display: flex; align-items: center; justify-content: center;");
            builder.CloseComponent();
        }
        else if (BrainContext!.Brain.AccessContext.CanWrite || _tagsList?.Count > 0)
        {
            builder.OpenComponent<ThoughtListMenuControl>(6);
            builder.AddComponentParameter(7, "ThoughtTree", (ItemTree<Thought>)_tagsList!);
            builder.AddComponentParameter(8, "FAIcon", "tags");
            builder.AddComponentParameter(9, "Label", Localizer["BrainToolbar.Tags"]);
            builder.AddComponentParameter(10, "Tooltip", GetTooltipWithShortcut(Localizer["BrainToolbar.Tags"], "Brain.ActivateTag"));
            builder.AddComponentParameter(11, "UseCompactButton", true);
            builder.AddComponentParameter(12, "Vertical", IsVertical);
            builder.AddComponentParameter(13, "OnThoughtClickedAsync", new Func<Guid, Task>(HandleThoughtClickedAsync));
            builder.AddComponentParameter(14, "CreateNewLocalizationString", "ThoughtContextMenu.NewTag");
            // New tags go through CreateNewTagThoughtAsync, which has the same Pro check as types.
            builder.AddComponentParameter(15, "OnCreateNewClickedCallbackAsync", new Func<string, Task>(CreateNewTagThoughtAsync));
            builder.AddComponentParameter(16, "MaxDisplayCount", 200);
            builder.AddComponentReferenceCapture(17, value => _tagsMenu = (ThoughtListMenuControl)value);
            builder.CloseComponent();
        }
        builder.CloseElement();
    };

    private RenderFragment RenderSelectionMenu => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", ToolbarItemOpacityClass);
        // Only users with write access get the selection menu, because every action in it changes
        // the selected thoughts.
        if (BrainContext!.Brain.AccessContext.CanWrite)
        {
            builder.OpenComponent<ThoughtListMenuControl>(2);
            // Opening the menu computes the shared tags and type for its submenus. Closing it,
            // reported through the toggle callback with false, applies the queued tag changes.
            builder.AddComponentParameter(3, "OnMenuOpenedCallback", EventCallback.Factory.Create(this, OpeningSelectionMenuAsync));
            builder.AddComponentParameter(4, "OnMenuToggledCallback", EventCallback.Factory.Create<bool>(this, OnSelectionMenuToggled));
            // The list is read at render time. Any later change to the selection appears only
            // after the parent renders again, which OpeningSelectionMenuAsync asks for.
            builder.AddComponentParameter(5, "ThoughtList", SelectionList);
            builder.AddComponentParameter(6, "FAIcon", "object-group");
            builder.AddComponentParameter(7, "Label", Localizer["BrainToolbar.Select"]);
            builder.AddComponentParameter(8, "UseCompactButton", true);
            builder.AddComponentParameter(9, "Vertical", IsVertical);
            builder.AddComponentParameter(10, "OnThoughtClickedAsync", new Func<Guid, Task>(HandleThoughtClickedAsync));
            builder.AddComponentParameter(11, "MaxDisplayCount", 1000);
            builder.AddComponentParameter(12, "HeightToReserve", "14rem");
            builder.AddComponentParameter(13, "TopRenderFragment", (RenderFragment)(topBuilder =>
            {
                topBuilder.OpenComponent<MenuListControl>(14);
                topBuilder.AddComponentParameter(15, "MenuData", _selectMenuData);
                topBuilder.AddComponentParameter(16, "IsPopup", false);
                topBuilder.AddComponentParameter(17, "OnMenuItemClickedAsync", new Func<string, Task>(MenuItemClickedAsync));
                // The menu data's custom items ask for fragments by id; GetMenuRenderFragment
                // answers only for the set-type and set-tags ids.
                topBuilder.AddComponentParameter(18, "GetCustomRenderFragmentFunc", new Func<string, RenderFragment>(GetMenuRenderFragment));
                topBuilder.AddComponentReferenceCapture(19, value => _selectionMenuListControl = (MenuListControl)value);
                topBuilder.CloseComponent();
                topBuilder.OpenElement(20, "div");
                topBuilder.AddAttribute(21, "class", "pl-6 text-sm text-vapp-text-primary");
                topBuilder.AddContent(22, Localizer["BrainToolbar.ThoughtsSelected"]);
                topBuilder.AddContent(23, ": ");
                // "N0" uses the current culture and no decimals; for example, 1234 shows as
                // "1,234" under an English culture.
                topBuilder.AddContent(24, SelectionList.Count.ToString("N0"));
                topBuilder.CloseElement();
            }));
            builder.AddComponentReferenceCapture(25, value => _selectionMenu = (ThoughtListMenuControl)value);
            builder.CloseComponent();
        }
        builder.CloseElement();
    };

    private RenderFragment RenderBrainSettingsMenu => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", ToolbarItemOpacityClass);
        builder.OpenComponent<BrainSettingsMenu>(2);
        builder.CloseComponent();
        builder.CloseElement();
    };

    private RenderFragment RenderSyncButtons => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", ToolbarItemOpacityClass);
        // The sync buttons come from the widget provider only on the Deku platform; elsewhere the
        // wrapper div is empty.
        if (BackendPlatformInfo.IsDeku && DekuWidgetProvider != null)
        {
            builder.AddContent(2, DekuWidgetProvider.GetSyncToolbarButtons());
        }
        builder.CloseElement();
    };

    private RenderFragment RenderNavigationModeButtons => builder =>
    {
        // Rendered with no wrapper div, so the opacity classes go to the component as its Class
        // parameter.
        builder.OpenComponent<NavigationModeButtons>(0);
        builder.AddComponentParameter(1, "Class", ToolbarItemOpacityClass);
        builder.CloseComponent();
    };

    private RenderFragment RenderPlexTextSize => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", ToolbarItemOpacityClass);
        builder.OpenComponent<MenuControl>(2);
        // Each time the menu opens, the shown percent is reloaded from the current brain settings,
        // so changes made elsewhere appear there.
        builder.AddComponentParameter(3, "OnMenuOpenedCallback", EventCallback.Factory.Create<bool>(this, OnPlexTextSizeMenuOpened));
        builder.AddComponentParameter(4, "ButtonFragment", (RenderFragment)(buttonBuilder =>
        {
            buttonBuilder.OpenComponent<CompactButton>(5);
            buttonBuilder.AddComponentParameter(6, "FAIcon", "text-height");
            buttonBuilder.AddComponentParameter(7, "Tooltip", Localizer["Commands.View.PlexTextSize"]);
            buttonBuilder.AddComponentParameter(8, "IsMenuButton", true);
            buttonBuilder.AddComponentParameter(9, "ShowDropdownIndicator", true);
            buttonBuilder.AddComponentParameter(10, "DropdownDirection", "down");
            buttonBuilder.AddComponentParameter(11, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
            buttonBuilder.CloseComponent();
        }));
        builder.AddComponentParameter(12, "MenuFragment", (RenderFragment)(menuBuilder =>
        {
            menuBuilder.OpenElement(13, "div");
            menuBuilder.AddAttribute(14, "class", "popup-window w-48 text-xs focus:outline-none bg-vapp-elevated-2 border border-vapp-border rounded-md shadow p-3");
            // Stops clicks from bubbling out of the panel, so dragging or clicking the slider
            // doesn't reach click handlers on ancestor elements.
            menuBuilder.AddEventStopPropagationAttribute(15, "onclick", true);
            menuBuilder.OpenElement(16, "div");
            menuBuilder.AddAttribute(17, "class", "flex flex-col gap-3");

            menuBuilder.OpenElement(18, "div");
            menuBuilder.AddAttribute(19, "class", "flex items-center justify-between");
            menuBuilder.OpenElement(20, "span");
            menuBuilder.AddAttribute(21, "class", "text-vapp-text-primary");
            menuBuilder.AddContent(22, Localizer["Commands.View.PlexTextSize"]);
            menuBuilder.CloseElement();
            menuBuilder.OpenElement(23, "span");
            menuBuilder.AddAttribute(24, "class", "text-vapp-text-primary font-semibold");
            menuBuilder.AddContent(25, _plexTextSizePercent);
            menuBuilder.AddContent(26, "%");
            menuBuilder.CloseElement();
            menuBuilder.CloseElement();

            menuBuilder.OpenElement(27, "div");
            menuBuilder.AddAttribute(28, "class", "flex items-center gap-2");
            menuBuilder.AddMarkupContent(29, "<i class=\"fa-solid fa-a text-xs text-vapp-text-secondary\"></i>");
            menuBuilder.OpenElement(30, "div");
            menuBuilder.AddAttribute(31, "class", "relative flex-1 flex items-center");
            menuBuilder.OpenElement(32, "input");
            menuBuilder.AddAttribute(33, "class", "w-full relative z-10");
            menuBuilder.AddAttribute(34, "type", "range");
            // The slider moves from 50 to 150 in steps of 5, and its position is bound to the
            // field, so it starts at the value loaded when the menu opened.
            menuBuilder.AddAttribute(35, "min", 50);
            menuBuilder.AddAttribute(36, "max", 150);
            menuBuilder.AddAttribute(37, "step", "5");
            menuBuilder.AddAttribute(38, "value", _plexTextSizePercent);
            // Input fires while dragging and is debounced before saving; change fires when the
            // user lets go and saves right away.
            menuBuilder.AddAttribute(39, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPlexTextSizeSliderInput));
            menuBuilder.AddAttribute(40, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPlexTextSizeSliderChange));
            menuBuilder.CloseElement();
            menuBuilder.OpenElement(41, "div");
            menuBuilder.AddAttribute(42, "class", "pointer-events-none absolute inset-0 z-0");
            menuBuilder.OpenElement(43, "div");
            menuBuilder.AddAttribute(44, "class", "absolute -translate-x-1/2");
            // A small dot marks the 100 percent default on the track.
            menuBuilder.AddAttribute(45, "style", GetPlexTextSizeTickStyle());
            menuBuilder.AddMarkupContent(46, "<div class=\"bg-vapp-text-muted rounded-full\" style=\"width:6px;height:6px;\"></div>");
            menuBuilder.CloseElement();
            menuBuilder.CloseElement();
            menuBuilder.CloseElement();
            menuBuilder.AddMarkupContent(47, "<i class=\"fa-solid fa-a text-xl text-vapp-text-secondary\"></i>");
            menuBuilder.CloseElement();

            menuBuilder.CloseElement();
            menuBuilder.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    };

    private void OnPlexTextSizeMenuOpened(bool isOpen)
    {
        // Reads the live settings value, which the slider handlers also write to.
        _plexTextSizePercent = InteractionContext!.BrainSettings.PlexFontScalePercent;
    }

    private string GetPlexTextSizeTickStyle()
    {
        var defaultValue = 100.0;
        var min = 50.0;
        var max = 150.0;
        // For the default of 100, fraction = (100 - 50) / (150 - 50) = 0.5.
        var fraction = (defaultValue - min) / (max - min);

        var edgePaddingPercent = 10.0 / 3.0;
        // The track is inset by 10/3 percent at each end, so 0.5 maps to 0.5 × (100 − 6.667) +
        // 3.333 = 50%. The range ends map to 3.333% for 50 and 96.667% for 150.
        var pct = fraction * (100 - edgePaddingPercent * 2) + edgePaddingPercent;

        return "left: " + pct.ToCss() + "%; top: -14px;";
    }

    private void EnsurePlexTextSizeDebouncer()
    {
        if (_plexTextSizeDebouncer != null)
            return;

        // Created once, on the first slider input, and disposed in Dispose. Work is queued under
        // one fixed key, and the callback hands the percent to SetPlexFontScaleAsync.
        _plexTextSizeDebouncer = new Debouncer<int>(150, scalePercent =>
        {
            // Runs the save on the renderer's dispatcher through InvokeAsync and returns to the
            // debouncer without waiting for it to finish.
            _ = InvokeAsync(async () => await SetPlexFontScaleAsync(scalePercent));
            return Task.CompletedTask;
        }, true);
    }

    private async Task OnPlexTextSizeSliderInput(ChangeEventArgs args)
    {
        // A missing value, or text that doesn't parse as an invariant integer, leaves everything
        // unchanged.
        if (args?.Value == null)
            return;

        if (!int.TryParse(args.Value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var scalePercent))
            return;

        // Once normalized, a value equal to the one shown is dropped, so repeated input events at
        // the same step don't queue saves again.
        scalePercent = BrainSettings.NormalizePlexFontScalePercent(scalePercent);
        if (scalePercent == _plexTextSizePercent)
            return;

        _plexTextSizePercent = scalePercent;
        // Writes the scale and its matching preset into the in-memory settings and adjusts the
        // layout right away, so the text resizes live before anything is saved.
        var settings = InteractionContext!.BrainSettings;
        settings.PlexFontScalePercent = scalePercent;
        settings.PlexFontSize = BrainSettings.GetPresetForPlexFontScalePercent(scalePercent);
        InteractionContext.MaybeAdjustPlexLayout();
        EnsurePlexTextSizeDebouncer();
        // Saving is left to the debouncer, so a quick drag through many steps doesn't send one
        // settings update for each step.
        _plexTextSizeDebouncer!.AddWork("plexTextSize", scalePercent);
        // Asks the parent to render again so the percent next to the slider updates.
        OnDataLoaded?.Invoke();
    }

    private async Task OnPlexTextSizeSliderChange(ChangeEventArgs args)
    {
        if (args?.Value == null)
            return;

        if (!int.TryParse(args.Value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var scalePercent))
            return;

        // Unlike the input handler, the value is saved even when it equals the one shown, because
        // the input handler has already set the field before this runs.
        scalePercent = BrainSettings.NormalizePlexFontScalePercent(scalePercent);
        _plexTextSizePercent = scalePercent;
        await SetPlexFontScaleAsync(scalePercent);
    }

    private async Task SetPlexFontScaleAsync(int scalePercent)
    {
        // The font size preset is derived from the percent, so the two saved settings always
        // match.
        var preset = BrainSettings.GetPresetForPlexFontScalePercent(scalePercent);

        // Both values are saved together as strings; the scale uses the invariant culture, so 110
        // becomes "110".
        var updated = new Dictionary<BrainSettingKey, string>
        {
            [BrainSettingKey.Plex_Font_Scale] = scalePercent.ToString(CultureInfo.InvariantCulture),
            [BrainSettingKey.Plex_Font_Size] = preset.ToString()
        };

        await InteractionManager.SetBrainSettingsAsync(updated);
        // Adjusts the layout again after saving, in case the saved settings changed what the
        // layout reads.
        InteractionContext!.MaybeAdjustPlexLayout();
    }

    private RenderFragment RenderSearchControl => builder =>
    {
        // IsFixed tells Blazor the cascaded locator never changes, so descendants aren't tracked
        // for updates to it.
        builder.OpenComponent<CascadingValue<SearchInputLocator>>(0);
        builder.AddComponentParameter(1, "Value", _searchInputLocator);
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(searchBuilder =>
        {
            searchBuilder.OpenComponent<SearchInputControl>(4);
            searchBuilder.AddComponentParameter(5, "InsertThoughtLinkInNoteCallback", EventCallback.Factory.Create(this, async (Guid thoughtId) => await InsertThoughtLinkInNoteAsync(thoughtId)));
            searchBuilder.AddComponentParameter(6, "UpdateThoughtLinkInNoteCallback", EventCallback.Factory.Create(this, async (Guid thoughtId) => await UpdateThoughtLinkInNoteAsync(thoughtId)));
            searchBuilder.AddComponentParameter(7, "InsertUrlInNoteCallback", EventCallback.Factory.Create(this, async (string url) => await InsertUrlInNoteAsync(url)));
            searchBuilder.AddComponentParameter(8, "UpdateUrlInNoteCallback", EventCallback.Factory.Create(this, async (string url) => await UpdateUrlInNoteAsync(url)));
            searchBuilder.AddComponentParameter(9, "OnCreateThoughtClickedAsync", new Func<Guid, LinkRelation, Task>(HandleCreateThoughtClickedAsync));
            searchBuilder.AddComponentParameter(10, "OnGoToNextResultTypeTabAsync", new Func<Task>(HandleGoToNextResultTypeTabAsync));
            searchBuilder.AddComponentParameter(11, "OnGoToPreviousResultTypeTabAsync", new Func<Task>(HandleGoToPreviousResultTypeTabAsync));
            // The search input reports every change of its searching state, and
            // HandleSearchStateChanged passes that on to the parent.
            searchBuilder.AddComponentParameter(12, "OnIsSearchingChanged", new Action(HandleSearchStateChanged));
            searchBuilder.AddComponentParameter(13, "IsRightAligned", IsSearchRightAligned);
            searchBuilder.AddComponentReferenceCapture(14, value => _searchInputControl = (SearchInputControl)value);
            searchBuilder.CloseComponent();
            // Reads the captured reference from the previous render. The overlay and popup
            // therefore appear on the render after searching starts, which the parent's redraw
            // from OnSearchStateChanged provides.
            if (_searchInputControl?.IsSearching == true)
            {
                searchBuilder.OpenComponent<BackgroundOverlayControl>(15);
                searchBuilder.AddComponentParameter(16, "IsFullyTransparent", true);
                // A click anywhere on the transparent overlay resets the search and tells the
                // parent, which closes the search.
                searchBuilder.AddComponentParameter(17, "OnClickCallback", EventCallback.Factory.Create(this, async () => { await _searchInputControl?.ResetAsync(true); HandleSearchStateChanged(); }));
                searchBuilder.CloseComponent();
                if (ShowSearchOutputControl)
                {
                    searchBuilder.OpenElement(18, "div");
                    searchBuilder.AddAttribute(19, "id", _searchOutputPopupId);
                    searchBuilder.AddAttribute(20, "class", "popup-window absolute flex flex-col bg-vapp-surface-2 z-50 overflow-hidden w-[80vw] md:w-[60vw] max-w-[500px] h-[70vh]");
                    // The popup sits 4 pixels below the top toolbar (a height of 48 gives "top:
                    // 52px;") and starts hidden in the markup; OnAfterRenderAsync then aligns it.
                    searchBuilder.AddAttribute(21, "style", "top: " + (InteractionContext!.TopToolbarHeight + 4).ToCss() + "px; visibility: hidden;");
                    searchBuilder.OpenComponent<SearchOutputControl>(22);
                    searchBuilder.AddComponentReferenceCapture(23, value => _searchOutputControl = (SearchOutputControl)value);
                    searchBuilder.CloseComponent();
                    searchBuilder.CloseElement();
                }
            }
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Called when search state changes. Notifies the parent layout.
    /// </summary>
    private void HandleSearchStateChanged()
    {
        OnSearchStateChanged?.Invoke();
    }

    #endregion Render

    #region Initialization

    protected override async Task InitializeAsync()
    {
        if (!HasBrainContext) return;

        // The interaction manager is set up with this context before the menu data and shortcuts
        // are asked from it below.
        InteractionManager.Initialize(InteractionContext!);

        // Both handlers are removed in Dispose; without that, the context would keep calling into
        // a disposed component.
        InteractionContext!.DataEvicted += DataEvictedHandlerAsync;
        BrainContext!.ActivatingThought += OnActivatingThought;
        _pinsExtraMenuData = VulcanCommandManager.GetMenuData("PinsExtraMenu", InteractionManager);
        _selectMenuData = VulcanCommandManager.GetMenuData("SelectMenu", InteractionManager);
        _shortcuts = InteractionManager.GetCommandShortcuts();

        await UpdateData();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        // After each render where the popup is shown, a JS helper lines up the popup's top-left
        // corner with the bottom-left of the search input's container, 4 pixels lower.
        if (HasBrainContext && ShowSearchOutputControl && _searchInputControl != null)
            await VenusJS.VenusUtilsInvokeVoidAsync("alignElementAnchorPoints", _searchInputControl.ContainerId.ToString(), _searchOutputPopupId, AnchorPoint.BottomLeft, AnchorPoint.TopLeft, 0, 4, true, true);
    }

    private string GetTooltipWithShortcut(string label, string commandId)
    {
        // With label "Tags" and a stored shortcut S, the tooltip reads "Tags (S)"; when the
        // command has no shortcut, only the label is returned.
        if (_shortcuts.TryGetValue(commandId, out var shortcut))
            return $"{label} ({shortcut})";
        return label;
    }

    #endregion Initialization

    #region Core Methods

    /// <summary>
    /// Reloads toolbar data. Pins are awaited. Types and tags load in fire-and-forget background
    /// tasks that each raise OnDataLoaded when done. The home thought name is awaited last. An
    /// ObjectDisposedException means welrelio context went away mid-load and ends that step
    /// silently.
    /// </summary>
    private async Task UpdateData()
    {
        if (!HasBrainContext) return;

        try
        {
            // Pins are awaited first. If the context was disposed during that load, the method
            // returns before starting the type and tag loads or the home name lookup.
            _pinsList = await BrainContext!.GetPinsAsync();
            OnDataLoaded?.Invoke();
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        // Load types in background
        var ct = _disposalCts.Token;
        // The type load is not awaited; failures other than disposal are logged under the given
        // name, and its result reaches the UI through OnDataLoaded. An earlier tree stays shown
        // until the new one replaces it.
        Task.Run(async () =>
        {
            // Checks before starting, since the component may have been disposed, or the context
            // lost, before the task ran.
            if (ct.IsCancellationRequested || !HasBrainContext) return;
            try
            {
                _typesList = await BrainContext!.GetThoughtTypeTreeAsync();
                // Checked again after the await, so a tree that arrives after disposal doesn't
                // trigger a redraw.
                if (ct.IsCancellationRequested) return;
                // OnDataLoaded belongs to the parent component, so it is raised on the renderer's
                // dispatcher and not on the thread pool.
                await InvokeAsync(() => OnDataLoaded?.Invoke());
            }
            catch (ObjectDisposedException) { }
        }, ct).EnableExceptionLogging("ToolbarRenderFragmentProvider.UpdateData.TypesList");

        // Load tags in background
        Task.Run(async () =>
        {
            // Runs the same steps as the type load, for the tag tree.
            if (ct.IsCancellationRequested || !HasBrainContext) return;
            try
            {
                _tagsList = await BrainContext!.GetThoughtTagTreeAsync();
                if (ct.IsCancellationRequested) return;
                await InvokeAsync(() => OnDataLoaded?.Invoke());
            }
            catch (ObjectDisposedException) { }
        }, ct).EnableExceptionLogging("ToolbarRenderFragmentProvider.UpdateData.TagsList");

        // Load home thought name
        if (HasBrainContext)
        {
            try
            {
                // The home thought is looked up only for its name, which becomes the home button's
                // label and tooltip.
                var result = await BrainContext!.GetThoughtAsync(Brain!.HomeThoughtId, false);
                _homeThoughtName = result.Thought?.CleanedUpName ?? "";
            }
            catch (ObjectDisposedException) { }
        }
    }

    public Task MenuItemClickedAsync(string id)
    {
        // Clicking any item in these inline menu lists closes every toolbar popup, whatever the
        // item's id.
        ClosePopups();
        return Task.CompletedTask;
    }

    public void ShowTagsMenu()
    {
        // Each Show method closes every popup first, so the menu it opens is the only one left
        // open; a menu that has not rendered yet is skipped.
        ClosePopups();
        _tagsMenu?.Open();
    }

    public void ShowTypesMenu()
    {
        ClosePopups();
        _typesMenu?.Open();
    }

    public void ShowPinsMenu()
    {
        ClosePopups();
        _pinsMenu?.Open();
    }

    public void ShowSelectionMenu()
    {
        ClosePopups();
        _selectionMenu?.Open();
    }

    private void CloseSelectionMenu()
    {
        // Submenus inside the selection menu's top list are hidden first, so none stays open after
        // the menu itself closes.
        _selectionMenuListControl?.HideAllSubmenus();
        _selectionMenu?.Close();
    }

    /// <summary>
    /// Tag toggles in the selection menu are only queued on welrelio context. They are applied to
    /// the currently selected ids in one batch when the menu closes, not when each item is clicked.
    /// </summary>
    private async Task OnSelectionMenuToggled(bool isOpen)
    {
        // Tag toggles made in the menu are applied only now, on close, to the thoughts selected at
        // that moment.
        if (!isOpen)
        {
            var selectedIds = InteractionManager.SelectedThoughts.Select(t => t.Id).ToList();
            await BrainContext!.ApplyPendingSelectionTagChangesAsync(selectedIds);
        }
    }

    private async Task OpeningSelectionMenuAsync()
    {
        // The toolbar renders again, so the menu lists the thoughts selected now (the list it was
        // given is the one of the toolbar's last render).
        OnDataLoaded?.Invoke();
        // The tag intersection is rebuilt before the type is worked out. The OnDataLoaded call
        // before it makes the menu list the current selection.
        await SetupSelectedTagsMenuAsync();
        _selectedTypeForSelection = null;
        bool first = true;
        // For example, types T1, T1 leave T1; types T1, T2 set a new random Guid and stop; an
        // empty selection leaves null.
        foreach (var thought in InteractionManager.SelectedThoughts)
        {
            if (first)
            {
                _selectedTypeForSelection = thought.TypeId;
                first = false;
            }
            else if (_selectedTypeForSelection != thought.TypeId)
            {
                _selectedTypeForSelection = Guid.NewGuid();
                break;
            }
        }
    }

    private async Task SetupSelectedTagsMenuAsync()
    {
        // Starts empty, so an empty selection checks no tags. The tag graph of each selected
        // thought is fetched one after another.
        _selectedTagsForSelection = [];
        var isFirst = true;
        foreach (var thought in InteractionManager.SelectedThoughts)
        {
            var result = await BrainContext!.GetThoughtGraphAsync(thought.Id);
            var tagIds = result.Data.Tags.Select(t => t.Id).ToHashSet();
            // Example: tags {x, y} and {y, z} give {x, y} after the first thought and {y} after
            // the second.
            if (isFirst)
            {
                _selectedTagsForSelection.UnionWith(tagIds);
                isFirst = false;
            }
            else
            {
                _selectedTagsForSelection.IntersectWith(tagIds);
            }

            // Once the intersection is empty, no later thought can add to it, so the remaining
            // graph fetches are skipped.
            if (_selectedTagsForSelection.Count == 0)
                break;
        }
    }

    private async Task SubmitCreateTagForSelectionAsync(string thoughtName)
    {
        // Without Pro access, a message is shown and nothing is created.
        if (BrainContext!.Brain.AccessContext.AllowPro == false)
        {
            PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.TypesAndTags);
            return;
        }

        // The new tag is created and queued as an addition for the selection; like every other tag
        // toggle here, it is applied when the menu closes. The menu stays open.
        var response = await BrainContext.CreateThoughtAsync(Guid.Empty, LinkRelation.NoValue, thoughtName, ThoughtKind.Tag, null,
            InteractionContext!.ClientInfo.UserSettings.AutoCapitalizeThoughtNameOnCreation, true, false);
        if (response.IsSuccess())
        {
            foreach (var outThought in response.Thoughts)
            {
                _selectedTagsForSelection!.Add(outThought.Id);
                BrainContext.QueueSelectionTagAddition(outThought.Id);
            }

            // Redraws so the new tag shows its check mark.
            StateHasChanged();
        }
    }

    private async Task SubmitCreateTypeForSelectionAsync(string thoughtName)
    {
        // Unlike tag creation, setting a type closes the menus first, because the type is applied
        // at once and not queued.
        ClosePopups();

        if (BrainContext!.Brain.AccessContext.AllowPro == false)
        {
            PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.TypesAndTags);
            return;
        }

        var response = await BrainContext.CreateThoughtAsync(Guid.Empty, LinkRelation.NoValue, thoughtName, ThoughtKind.Type, null,
                                                             InteractionContext!.ClientInfo.UserSettings.AutoCapitalizeThoughtNameOnCreation, true, false);
        if (response.IsSuccess())
        {
            // The first thought in the creation response is taken as the new type and set on every
            // selected thought.
            await BrainContext.SetSelectionTypeAsync(InteractionManager.SelectedThoughts.Select(t => t.Id).ToList(), response.Thoughts[0].Id);
        }
    }

    private Task ToggleThoughtTagForSelectionAsync(Guid tagId)
    {
        // Unchecking removes the tag from the local set and queues a removal; no Pro check applies
        // to removal.
        if (_selectedTagsForSelection!.Contains(tagId))
        {
            _selectedTagsForSelection!.Remove(tagId);
            BrainContext!.QueueSelectionTagRemoval(tagId);
        }
        else
        {
            // Only adding a tag needs Pro access; without it the set and the queue stay as they
            // were.
            if (BrainContext!.Brain.AccessContext.AllowPro == false)
            {
                PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.TypesAndTags);
                return Task.CompletedTask;
            }

            _selectedTagsForSelection!.Add(tagId);
            BrainContext!.QueueSelectionTagAddition(tagId);
        }

        // Redraws so the check marks in the tag submenu follow the local set.
        StateHasChanged();
        return Task.CompletedTask;
    }

    private async Task SetThoughtTypeForSelectionAsync(Guid typeId)
    {
        ClosePopups();

        if (BrainContext!.Brain.AccessContext.AllowPro == false)
        {
            PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.TypesAndTags);
            return;
        }

        // Sets the chosen type on all selected thoughts in one call to the brain context.
        await BrainContext.SetSelectionTypeAsync(InteractionManager.SelectedThoughts.Select(t => t.Id).ToList(), typeId);
    }

    private async Task RemoveThoughtTypeForSelectionAsync()
    {
        ClosePopups();
        // Clears the type on all selected thoughts; unlike setting a type, this has no Pro check.
        await BrainContext!.ClearSelectionTypeAsync(InteractionManager.SelectedThoughts.Select(t => t.Id).ToList());
    }

    private RenderFragment GetMenuRenderFragment(string id)
    {
        // Only these two custom ids are expected from the selection menu data; any other id
        // throws.
        return id switch
        {
            "SetTypeCustomRenderFragment" => SetTypeCustomRenderFragment,
            "SetTagsCustomRenderFragment" => SetTagsCustomRenderFragment,
            _ => throw new Exception("Unexpected id: " + id),
        };
    }

    private RenderFragment SetTypeCustomRenderFragment => builder =>
    {
        // The type tree loads in the background, so the submenu can open before it arrives and
        // shows a spinner until then.
        if (_typesList == null)
        {
            builder.OpenComponent<Spinner>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<ThoughtListMenu>(1);
        builder.AddComponentParameter(2, "ThoughtTree", (ItemTree<Thought>)_typesList);
        builder.AddComponentParameter(3, "OnThoughtClickedAsync", new Func<Guid, Task>(async clickedThoughtId => { await SetThoughtTypeForSelectionAsync(clickedThoughtId); }));
        builder.AddComponentParameter(4, "CreateNewLocalizationString", "ThoughtContextMenu.NewType");
        builder.AddComponentParameter(5, "ShowSelected", true);
        builder.AddComponentParameter(6, "AllowRightClick", false);
        // Marks the type shared by the whole selection. A random Guid for mixed types matches no
        // entry, so nothing is checked.
        builder.AddComponentParameter(7, "SelectedThoughtIds", new HashSet<Guid> { _selectedTypeForSelection ?? Guid.Empty });
        builder.AddComponentParameter(8, "OnCreateNewClickedCallbackAsync", new Func<string, Task>(SubmitCreateTypeForSelectionAsync));
        builder.AddComponentParameter(9, "MaxDisplayCount", 200);
        builder.AddComponentParameter(10, "CustomMenuItemFragment", (RenderFragment)(itemBuilder =>
        {
            itemBuilder.OpenElement(11, "div");
            itemBuilder.AddAttribute(12, "class", "cursor-pointer flex place-items-start px-1 py-1 text-sm hover:bg-vapp-btn-hover transition ease-out");
            itemBuilder.AddAttribute(13, "role", "menuitem");
            itemBuilder.AddAttribute(14, "tabindex", "-1");
            // An extra "Untyped" entry clears the type of every selected thought.
            itemBuilder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => { await RemoveThoughtTypeForSelectionAsync(); }));
            itemBuilder.OpenElement(16, "div");
            itemBuilder.AddAttribute(17, "class", "w-6 mr-1 text-center");
            // The check mark shows only when every selected thought is untyped, or the selection
            // is empty.
            if (_selectedTypeForSelection == null)
            {
                itemBuilder.AddMarkupContent(18, "<i class=\"fas fa-fw fa-check\"></i>");
            }
            itemBuilder.CloseElement();
            itemBuilder.OpenElement(19, "div");
            itemBuilder.AddContent(20, Localizer["ThoughtContextMenu.Untyped"]);
            itemBuilder.CloseElement();
            itemBuilder.CloseElement();
        }));
        builder.CloseComponent();
    };

    private RenderFragment SetTagsCustomRenderFragment => builder =>
    {
        if (_tagsList == null)
        {
            builder.OpenComponent<Spinner>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<ThoughtListMenu>(1);
        builder.AddComponentParameter(2, "ThoughtTree", (ItemTree<Thought>)_tagsList);
        builder.AddComponentParameter(3, "OnThoughtClickedAsync", new Func<Guid, Task>(async clickedThoughtId => { await ToggleThoughtTagForSelectionAsync(clickedThoughtId); }));
        builder.AddComponentParameter(4, "CreateNewLocalizationString", "ThoughtContextMenu.NewTag");
        builder.AddComponentParameter(5, "ShowSelected", true);
        builder.AddComponentParameter(6, "AllowRightClick", false);
        // Passes a copy, so later toggles that change the field don't change the set the child
        // already holds.
        builder.AddComponentParameter(7, "SelectedThoughtIds", _selectedTagsForSelection!.ToHashSet());
        builder.AddComponentParameter(8, "OnCreateNewClickedCallbackAsync", new Func<string, Task>(SubmitCreateTagForSelectionAsync));
        builder.AddComponentParameter(9, "MaxDisplayCount", 200);
        builder.CloseComponent();
    };

    #endregion Core Methods

    #region SelectionMenu Methods

    /// <summary>
    /// Handles data evicted event, updating cached lists based on what changed.
    /// </summary>
    private Task DataEvictedHandlerAsync(object sender, DataChangedEventArgs e)
    {
        // Evictions that arrive after the context starts disposing are ignored.
        if (!HasBrainContext) return Task.CompletedTask;

        // Runs on the renderer's dispatcher, because it updates the selection and may call
        // UpdateData, which raises OnDataLoaded.
        return InvokeAsync(async () =>
        {
            var needsUpdate = false;
            var selectedIds = SelectionList.Select(t => t.Id).ToList();
            var selectedSet = new HashSet<Guid>(selectedIds);

            // Example: selection {A, B}, where the evictor lists A as deleted and B as changed.
            // The selection becomes [B], it is set again, and the data reloads.
            foreach (var ev in e.Evictor.Thoughts)
            {
                if (selectedSet.Contains(ev.Id))
                {
                    if(ev.Delete)
                        selectedIds.RemoveAll(id => id == ev.Id);

                    needsUpdate = true;
                }
            }

            // Setting the selection again also covers thoughts that changed but were not deleted,
            // so the selection's data is fresh.
            if (needsUpdate)
                await InteractionContext!.SetSelectedThoughtIdsAsync(selectedIds);

            // Reloads pins, types, tags and the home name when the selection changed or the
            // evictor asks for any of these refreshes, including brain settings.
            if (needsUpdate || e.Evictor.NeedsPinsRefresh || e.Evictor.NeedsTypesRefresh || e.Evictor.NeedsTagsRefresh ||
                e.Evictor.NeedsBrainSettingsRefresh)
                await UpdateData();
        });
    }

    private async Task InsertThoughtLinkInNoteAsync(Guid thoughtId)
    {
        // These four methods pass search results on to the current page container, which edits the
        // note.
        await PageContainer.InsertThoughtLinkInNoteAsync(thoughtId);
    }

    private async Task UpdateThoughtLinkInNoteAsync(Guid thoughtId)
    {
        await PageContainer.UpdateThoughtLinkInNoteAsync(thoughtId);
    }

    private async Task InsertUrlInNoteAsync(string url)
    {
        await PageContainer.InsertUrlInNoteAsync(url);
    }

    private async Task UpdateUrlInNoteAsync(string url)
    {
        await PageContainer.UpdateUrlInNoteAsync(url);
    }

    private async Task CreateNewTypeThoughtAsync(string thoughtName)
    {
        // Without Pro access, the menus are closed and a message is shown; otherwise the type is
        // created unlinked, using the user's auto-capitalize setting.
        if (BrainContext!.Brain.AccessContext.AllowPro == false)
        {
            ClosePopups();
            PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.TypesAndTags);
            return;
        }

        await BrainContext.CreateThoughtAsync(Guid.Empty, LinkRelation.NoValue, thoughtName, ThoughtKind.Type, null,
                                              InteractionContext!.ClientInfo.UserSettings.AutoCapitalizeThoughtNameOnCreation, true, false);
    }

    private async Task CreateNewTagThoughtAsync(string thoughtName)
    {
        // Same Pro check and creation steps as for types, with the Tag kind.
        if (BrainContext!.Brain.AccessContext.AllowPro == false)
        {
            ClosePopups();
            PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.TypesAndTags);
            return;
        }

        await BrainContext.CreateThoughtAsync(Guid.Empty, LinkRelation.NoValue, thoughtName, ThoughtKind.Tag, null,
                                              InteractionContext!.ClientInfo.UserSettings.AutoCapitalizeThoughtNameOnCreation, true, false);
    }

    private Task HandleThoughtClickedAsync(Guid thoughtId)
    {
        // Every thought click in the toolbar menus navigates to that thought's route in the
        // current brain.
        NavigationManager.NavigateTo(Utils.GetBrainRoute(BrainContext!.Brain.Id, thoughtId));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Forwards create thought from the toolbar's SearchInputControl to the SearchOutputControl.
    /// </summary>
    private async Task HandleCreateThoughtClickedAsync(Guid thoughtId, LinkRelation relation)
    {
        // Does nothing when the results popup is not rendered, for example while the typed text is
        // a linkable URL.
        if (_searchOutputControl != null)
            await _searchOutputControl.CreateThoughtAsync(thoughtId, relation);
    }

    /// <summary>
    /// Forwards "go to next result type tab" from the toolbar's SearchInputControl to the SearchOutputControl.
    /// </summary>
    private async Task HandleGoToNextResultTypeTabAsync()
    {
        if (_searchOutputControl != null)
            await _searchOutputControl.GoToNextResultTypeTabAsync();
    }

    /// <summary>
    /// Forwards "go to previous result type tab" from the toolbar's SearchInputControl to the SearchOutputControl.
    /// </summary>
    private async Task HandleGoToPreviousResultTypeTabAsync()
    {
        if (_searchOutputControl != null)
            await _searchOutputControl.GoToPreviousResultTypeTabAsync();
    }

    #endregion SelectionMenu Methods

    #region Popup Management

    public void ClosePopups()
    {
        // The search reset is started but not awaited, so the menus close right away; its
        // exceptions are logged under the given name.
        _searchInputControl?.ResetAsync(true).EnableExceptionLogging("ToolbarRenderFragmentProvider.ClosePopups");
        _pinsMenu?.Close();
        _typesMenu?.Close();
        _tagsMenu?.Close();
        CloseSelectionMenu();
    }

    #endregion Popup Management

    #region Event Handling

    private async void OnActivatingThought(object? sender, ActivatingEventArgs e)
    {
        // The event can arrive off the renderer's dispatcher, so the parent is notified through
        // InvokeAsync.
        await InvokeAsync(() =>
        {
            OnActiveThoughtChanged?.Invoke();
        });
    }

    #endregion Event Handling

    #region Disposal

    public void Dispose()
    {
        // Cancellation comes before the fields are cleaned up, so background loads that are still
        // running see it at their next check and stop writing state.
        _plexTextSizeDebouncer?.Dispose();
        _disposalCts.Cancel();
        _disposalCts.Dispose();

        // The handlers are detached from the same context objects they were added to; each is
        // skipped when its context is absent.
        if (InteractionContext != null)
            InteractionContext.DataEvicted -= DataEvictedHandlerAsync;

        if (BrainContext != null)
            BrainContext.ActivatingThought -= OnActivatingThought;

        // Both menu data objects came from the command manager in InitializeAsync and are released
        // here.
        _pinsExtraMenuData?.Dispose();
        _selectMenuData?.Dispose();

        // Remove the search output popup from the DOM on the next render.
        VenusJS.QueueActionOnNextRender(async () =>
        {
            // Runs on the next render through VenusJS and removes the popup element by its DOM id.
            await VenusJS.VenusUtilsInvokeVoidAsync("removeElementFromDom", _searchOutputPopupId);
        });
    }

    #endregion Disposal
}
