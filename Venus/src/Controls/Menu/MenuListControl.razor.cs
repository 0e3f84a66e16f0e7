/*
 * Renders a nested, clickable menu as a Blazor component whose markup is built directly with a
 * RenderTreeBuilder. OnParametersSet turns either a plain MenuItems list or a MenuData record into
 * _menuItems. A MenuData record maps item ids to commands, custom fragments and separators.
 * BuildRenderTree draws those items as separators, headings, submenu titles and command rows, and
 * nests a child MenuListControl for each open submenu. Submenus open in one of two modes: desktop
 * style, driven by hover timers and placed beside the title by a positionSubmenu script call after
 * render, or accordion style, toggled by clicks and drawn inline below the title. All open state
 * lives in hash sets keyed by menu item id, and rendering reads only the _visibleSubMenus
 * snapshot, so UpdateSubMenuVisibility must run after any change to those sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.CommandManager;
using Venus.Utilities;
using Venus.Services;

namespace Venus.Controls.Menu
{
    /// <summary>
    /// Implements ICommandStatusComponent so it can be registered with the CommandStatusHub while
    /// rendering. Implements IDisposable so Blazor calls Dispose when the component leaves the
    /// render tree.
    /// </summary>
    public class MenuListControl : ComponentBase, ICommandStatusComponent, IDisposable
    {
        #region Parameters
        /// <summary>
        /// Used for nested submenus. Exactly one of MenuItems and MenuData must be set, or
        /// OnParametersSet throws.
        /// </summary>
        [Parameter] public List<MenuItem> MenuItems { get; set; }
        /// <summary>
        /// Top-level menu source. The ids in its MenuItems are looked up in its Commands dictionary
        /// to build the rows. Child menus receive a copy with MenuItems swapped for the submenu's
        /// definition.
        /// </summary>
        [Parameter] public MenuData MenuData { get; set; }
        /// <summary>
        /// Shortcut text keyed by command id. When set, it replaces MenuData.CommandShortcuts
        /// entirely; the two are not merged.
        /// </summary>
        [Parameter] public Dictionary<string, string> CommandShortcuts { get; set; }
        /// <summary>
        /// Passed to every command row built from MenuData. Rows built from custom fragments get a
        /// null handler instead.
        /// </summary>
        [Parameter] public Func<string, Task> OnMenuItemClickedAsync { get; set; }
        /// <summary>
        /// Called with the item id for MenuData ids containing "CustomRenderFragment". If it is
        /// unset or returns null, that item is dropped.
        /// </summary>
        [Parameter] public Func<string, RenderFragment> GetCustomRenderFragmentFunc { get; set; }
        [Parameter] public bool IsPopup { get; set; } = true; // If this is a submenu, needs to be false or the jquery positionSubmenu won't work properly.
        [Parameter] public string Width { get; set; } = "16rem"; // tailwind w-64
        [Parameter] public string MaxHeight { get; set; } = "90vh"; 
        [Parameter] public string MaxWidth { get; set; } = "20rem";

        // When not set, the style follows mobile detection. Non-mobile styling uses text size-sm, chevron icon, and allows hovering sub-menus to open them.
        // For mobile styling, use text-md, down-chevron icon, and require clicking to open sub-menus instead of hovering.
        [Parameter] public bool? UseAccordionStyle { get; set; }

        // Only for mobile user, used in mobile accordion style. Allows multiple submenus to be open at the same
        // time - mostly just seems to work well if done that way, so leaving the parameter here temporarily in case
        // we want to add that ability later, but not clear if it is ever really wanted...
        [Parameter] public bool AllowMultipleSubmenusOpen { get; set; }

        /// <summary>
        /// Nesting depth of this list, where 0 is the top level. Each level above 1 adds a w-6
        /// spacer before every row, and only level 0 shows the alternative-commands notice.
        /// Accordion children receive IndentLevel + 1, while floating desktop children keep the
        /// default 0.
        /// </summary>
        [Parameter] public int IndentLevel { get; set; } = 0;
        /// <summary>
        /// Appended to the wrapper div around each row's trailing icon.
        /// </summary>
        [Parameter] public string IconClasses { get; set; } = "opacity-70";

        // These properties are for controlling the size of the entire menu. If values are not set, we use the standard TextSize and
        // MenuItemPaddingY values, meaning the menu will be the same as the one on desktop.
        [Parameter] public string TextSizeClass { get; set; } = null;  // defaults to "text-sm";
        [Parameter] public string MenuItemPaddingYClass { get; set; } = null; // defaults to "py-1"

        // Adds spacing on the left and right side of the menu items.
        [Parameter] public bool AddSidePadding { get; set; }
        #endregion

        private static readonly ILogger logger = LogManager.GetLogger("Venus.Controls.Menu.MenuListControl");

        [Inject] private IconProvider IconProvider { get; set; }
        /// <summary>
        /// Receives this component's per-command registrations during rendering; its tap toggle is
        /// reset and its alternate-command toggle is flipped from here.
        /// </summary>
        [Inject] private CommandStatusHub CommandStatusHub { get; set; }
        [Inject] private VenusJS VenusJS { get; set; }
        /// <summary>
        /// Supplies the mobile, phone, hardware-keyboard and Apple-platform flags that choose the
        /// styling, the script arguments and the notice wording.
        /// </summary>
        [Inject] private VenusSession VenusSession { get; set; }
        /// <summary>
        /// Provides the localized text for the footer notice.
        /// </summary>
        [Inject] private ILocalizer Localizer { get; set; }

        /// <summary>
        /// Rows actually rendered. Cleared and rebuilt on each OnParametersSet, so it reflects only
        /// the latest parameters.
        /// </summary>
        private List<MenuItem> _menuItems = new();

        /// <summary>
        /// Passed down to accordion children so every nested level lines its labels up with the
        /// root's left column. At IndentLevel &gt; 0, true adds a leading w-6 spacer to each row
        /// and false adds a w-2 spacer.
        /// </summary>
        [Parameter] public bool RootLevelHasCheckboxesOrSubmenus { get; set; } = false;

        // Control hover behavior - track mouse states
        private HashSet<string> _subMenusCursorIsInside = new HashSet<string>();
        /// <summary>
        /// Ids of submenu titles currently counted as hovered or tapped, in desktop style.
        /// </summary>
        private HashSet<string> _subMenuTitlesCursorIsInside = new HashSet<string>();
        /// <summary>
        /// Ids toggled open by clicks in accordion style. Only ClickedSubMenuTitle changes this
        /// set, so hover handling never closes these submenus.
        /// </summary>
        private HashSet<string> _accordionClickedSubmenus = new HashSet<string>();
        /// <summary>
        /// Snapshot that rendering reads. It is the union of the three sets above and is rebuilt
        /// only by UpdateSubMenuVisibility.
        /// </summary>
        private HashSet<string> _visibleSubMenus = new HashSet<string>();
        /// <summary>
        /// At most one pending open timer per title id. Replacing an entry disposes the old timer
        /// first, so only the latest hover can open the submenu.
        /// </summary>
        private Dictionary<string, System.Threading.Timer> _hoverTimers = new Dictionary<string, System.Threading.Timer>();
        /// <summary>
        /// Pending close timers. A title and its submenu container share an entry under the same
        /// id, so entering the container cancels a close that was started by leaving the title.
        /// </summary>
        private Dictionary<string, System.Threading.Timer> _hideTimers = new Dictionary<string, System.Threading.Timer>();
        /// <summary>
        /// Time of the latest enter or move over each title. The title's close timer reads it.
        /// </summary>
        private Dictionary<string, DateTime> _lastMouseMove = new Dictionary<string, DateTime>();
        /// <summary>
        /// Delay before a hovered title opens its submenu. Leaving the title sooner cancels the
        /// open.
        /// </summary>
        private const int HOVER_DELAY_MS = 300;
        /// <summary>
        /// Delay before a left title or container counts as left. The title path additionally
        /// requires 350 ms without mouse movement.
        /// </summary>
        private const int HIDE_DELAY_MS = 400;

        // Component ID for scrolling
        private readonly string Id = Guid.NewGuid().ToString();

        // Create TextSize property to be used in the .razor page.
        private string TextSize => TextSizeClass ?? (VenusSession.IsMobileUser ? "text-md" : "text-sm");
        /// <summary>
        /// An explicit class parameter wins. Otherwise mobile users get the larger text and
        /// padding.
        /// </summary>
        private string MenuItemPaddingY => MenuItemPaddingYClass ?? (VenusSession.IsMobileUser ? "py-2" : "py-1");

        // Determine which menu style to use based on explicit setting or mobile detection
        private bool IsAccordionStyle => UseAccordionStyle ?? VenusSession.IsMobileUser;

        // If caller doesn't specify a width, use a size that doesn't impose any min width.
        private string MinWidth => string.IsNullOrEmpty(Width) ? "0" : Width;

        /// <summary>
        /// Emits one root div with role menu, then a block for each visible item in _menuItems
        /// order, then an optional footer notice. Sequence numbers are constants tied to each call
        /// site and repeat on every loop iteration, as Blazor's diffing expects. Any new builder
        /// call needs a number not used elsewhere in this method.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", Id);
            // popup-window is added only for popups. Nested accordion children are passed IsPopup
            // false and omit it.
            builder.AddAttribute(2, "class", $"no-text-select {(IsPopup ? "popup-window" : "")} focus:outline-none overflow-y-auto {TextSize}");
            // Min-width equals Width, so the list is at least as wide as requested. An empty Width
            // gives min-width 0.
            builder.AddAttribute(3, "style", $"max-height: {MaxHeight}; max-width: {MaxWidth}; min-width: {MinWidth};");
            builder.AddAttribute(4, "role", "menu");
            builder.AddAttribute(5, "tabindex", "-1");

            // Suppresses separators at the top of the menu and right after another separator.
            bool lastWasSeparator = true;
            // Checks only visible items, so a hidden checked row does not reserve the left column.
            bool hasCheckboxesOrSubmenus = _menuItems.Any(m => m.IsVisible && (m.IsChecked || m.IsSubmenu));
            // Unlike the line above, this counts hidden items too. Any item with the
            // modifier-update attribute reserves the left column and turns on the footer notice.
            bool hasModifierUpdateItems = _menuItems.Any(m => m.HasModifierUpdateAttribute);
            // When true, command rows get a w-6 column for a check mark or dot, and submenu titles
            // show a chevron. Otherwise rows start with only a w-2 spacer.
            bool showLeftColumn = AddSidePadding || hasCheckboxesOrSubmenus || hasModifierUpdateItems;
            // Chooses between the two wordings of the footer notice.
            bool areAlternativeCommandsShowing = _menuItems.Any(m => m.IsVisible && m.IsAlternativeShowing());

            for (int index = 0; index < _menuItems.Count; index++)
            {
                var menuItem = _menuItems[index];

                // Registration happens on every render and also for hidden items. Items without a
                // command id are not registered.
                if (menuItem.CommandId != null)
                {
                    CommandStatusHub.RegisterComponent(menuItem.CommandId, this);
                }

                // Hidden items produce no markup and leave lastWasSeparator unchanged, so
                // separators on both sides of a hidden item still collapse into one.
                if (!menuItem.IsVisible)
                {
                    continue;
                }

                if (menuItem.CustomRenderFragment != null)
                {
                    lastWasSeparator = false;
                    builder.OpenElement(6, "div");
                    // Clicks run the item's own handler. Stopping propagation keeps the click from
                    // also reaching handlers on ancestor elements.
                    builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, menuItem.HandleClickAsync));
                    builder.AddEventStopPropagationAttribute(8, "onclick", true);
                    builder.AddContent(9, menuItem.CustomRenderFragment);
                    builder.CloseElement();
                }
                else if (menuItem.IsSeparator)
                {
                    // In accordion style, an open submenu already draws its own border.
                    bool nextSubmenuIsOpen = false;
                    // Only accordion style draws open submenus inline with their own borders, so
                    // the look-ahead is needed only there.
                    if (IsAccordionStyle)
                    {
                        // ElementAtOrDefault returns null past the end, so a separator in the last
                        // position needs no bounds check.
                        var nextItem = _menuItems.ElementAtOrDefault(index + 1);
                        if (nextItem != null && nextItem.IsSubmenu && IsSubmenuShowing(nextItem.Id))
                        {
                            nextSubmenuIsOpen = true;
                        }
                    }

                    // Worked example: visible items [sep, A, sep, sep, B, sep] draw A, one
                    // separator, then B. The first sep is skipped because lastWasSeparator starts
                    // true. The fourth is skipped because the third set the flag. The last is
                    // skipped because no visible non-separator follows it.
                    if (!lastWasSeparator && !nextSubmenuIsOpen)
                    {
                        // Only draw the separator if a visible item follows it.
                        bool hasVisibleItemAfter = false;
                        // Scans ahead past other separators and hidden items, looking for real
                        // content.
                        for (int next = index + 1; next < _menuItems.Count; next++)
                        {
                            var followingItem = _menuItems[next];
                            if (!followingItem.IsSeparator && followingItem.IsVisible)
                            {
                                hasVisibleItemAfter = true;
                                break;
                            }
                        }

                        if (hasVisibleItemAfter)
                        {
                            lastWasSeparator = true;
                            builder.OpenElement(10, "div");
                            // Clicks on the separator row are still routed to that item's handler.
                            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, menuItem.HandleClickAsync));
                            builder.AddMarkupContent(12, "<div class=\"px-0 border-b h-[1px] border-vapp-border\"></div>");
                            builder.CloseElement();
                        }
                    }
                }
                else if (menuItem.IsHeading)
                {
                    // A heading counts as content, so a following separator may draw.
                    lastWasSeparator = false;
                    builder.OpenElement(13, "div");
                    builder.OpenElement(14, "div");
                    builder.AddAttribute(15, "class", $"block pr-2 {MenuItemPaddingY} font-bold text-vapp-text-primary opacity-90");
                    builder.AddAttribute(16, "role", "heading");
                    builder.OpenElement(17, "div");
                    builder.AddAttribute(18, "class", "flex place-items-center");
                    // Heading spacers match the other row kinds so labels line up. Example:
                    // IndentLevel 2 with RootLevelHasCheckboxesOrSubmenus true gives a w-6 here
                    // plus one more w-6 from the loop below.
                    if (IndentLevel > 0)
                    {
                        if (RootLevelHasCheckboxesOrSubmenus)
                        {
                            builder.AddMarkupContent(19, "<span class=\"w-6 inline-block\"></span>");
                        }
                        else
                        {
                            builder.AddMarkupContent(20, "<span class=\"w-2 inline-block\"></span>");
                        }
                    }
                    // Adds IndentLevel − 1 extra w-6 spacers, so none are added at levels 0 and 1.
                    for (int level = 1; level < IndentLevel; level++)
                    {
                        builder.AddMarkupContent(21, "<span class=\"w-6 inline-block\"></span>");
                    }
                    // Headings have no check mark or chevron, so a narrow w-2.5 spacer takes that
                    // column's place.
                    if (showLeftColumn || IndentLevel > 0)
                    {
                        builder.AddMarkupContent(22, "<span class=\"w-2.5 inline-block\"></span>");
                    }
                    else
                    {
                        builder.AddMarkupContent(23, "<span class=\"w-2 inline-block\"></span>");
                    }
                    builder.OpenElement(24, "div");
                    builder.AddAttribute(25, "class", "flex-grow");
                    builder.AddContent(26, menuItem.Label);
                    builder.CloseElement();
                    if (!string.IsNullOrWhiteSpace(menuItem.FAIconClasses))
                    {
                        builder.OpenElement(27, "div");
                        builder.AddAttribute(28, "class", $"flex-shrink-0 {IconClasses}");
                        builder.OpenElement(29, "i");
                        builder.AddAttribute(30, "class", $"{menuItem.FAIconClasses} ml-1");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    // Right-side spacer added when AddSidePadding is set.
                    if (AddSidePadding)
                    {
                        builder.AddMarkupContent(31, "<span class=\"w-4 inline-block\"></span>");
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else if (menuItem.IsSubmenu)
                {
                    // A submenu title counts as content. The open accordion branch below sets the
                    // flag back to true.
                    lastWasSeparator = false;

                    // The desktop container is emitted before the title row. Its on-screen
                    // position comes from the positionSubmenu script call after render, not from
                    // document order.
                    if (IsSubmenuShowing(menuItem.Id))
                    {
                        if (!IsAccordionStyle)
                        {
                            // Desktop style: the submenu floats beside its title.
                            builder.OpenElement(32, "div");
                            builder.AddAttribute(33, "id", $"subMenu_{menuItem.Id}");
                            // Floats above sibling content. data-parent-width exposes this menu's
                            // Width on the element for script use.
                            builder.AddAttribute(34, "class", "absolute z-50 submenu-container");
                            builder.AddAttribute(35, "data-parent-width", Width);
                            // Stops clicks inside the child menu from bubbling up, and the next
                            // attribute suppresses the browser context menu over it.
                            builder.AddEventStopPropagationAttribute(36, "onclick", true);
                            builder.AddEventPreventDefaultAttribute(37, "oncontextmenu", true);
                            // Entering or leaving the floating child counts as hovering the
                            // submenu, which keeps it open while the cursor moves from the title
                            // into it.
                            builder.AddAttribute(38, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => EnteredSubMenu(menuItem.Id)));
                            builder.AddAttribute(39, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, () => LeftSubMenu(menuItem.Id)));
                            if (menuItem.SubmenuDefinition != null)
                            {
                                builder.OpenComponent<MenuListControl>(40);
                                // `with` makes a shallow copy of the MenuData record. The child
                                // shares Commands and the shortcut data, and only its MenuItems
                                // differ.
                                builder.AddComponentParameter(41, nameof(MenuData), MenuData with { MenuItems = menuItem.SubmenuDefinition });
                                builder.AddComponentParameter(42, nameof(CommandShortcuts), CommandShortcuts);
                                builder.AddComponentParameter(43, nameof(GetCustomRenderFragmentFunc), GetCustomRenderFragmentFunc);
                                builder.AddComponentParameter(44, nameof(OnMenuItemClickedAsync), OnMenuItemClickedAsync);
                                builder.AddComponentParameter(45, nameof(MaxHeight), MaxHeight);
                                builder.AddComponentParameter(46, nameof(MaxWidth), MaxWidth);
                                builder.AddComponentParameter(47, nameof(Width), Width);
                                builder.AddComponentParameter(48, nameof(UseAccordionStyle), UseAccordionStyle);
                                builder.CloseComponent();
                            }
                            else if (menuItem.SubmenuItems != null)
                            {
                                // A child built from SubmenuItems is passed neither
                                // OnMenuItemClickedAsync nor GetCustomRenderFragmentFunc.
                                builder.OpenComponent<MenuListControl>(49);
                                builder.AddComponentParameter(50, nameof(MenuItems), menuItem.SubmenuItems);
                                builder.AddComponentParameter(51, nameof(CommandShortcuts), CommandShortcuts);
                                builder.AddComponentParameter(52, nameof(MaxHeight), MaxHeight);
                                builder.AddComponentParameter(53, nameof(MaxWidth), MaxWidth);
                                builder.AddComponentParameter(54, nameof(Width), Width);
                                builder.AddComponentParameter(55, nameof(UseAccordionStyle), UseAccordionStyle);
                                builder.CloseComponent();
                            }
                            builder.CloseElement();
                        }
                        else
                        {
                            // The open accordion submenu has its own bottom border, so skip the next separator.
                            lastWasSeparator = true;
                        }
                    }

                    // Wrapper for the title. pointer-events-none on a disabled title blocks its
                    // hover and click handlers, so a pointer cannot open a disabled submenu.
                    builder.OpenElement(56, "div");
                    builder.AddAttribute(57, "class", menuItem.IsEnabled ? "" : "pointer-events-none");
                    builder.AddAttribute(58, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => EnteredSubMenuTitle(menuItem.Id)));
                    builder.AddAttribute(59, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, () => LeftSubMenuTitle(menuItem.Id)));
                    builder.AddAttribute(60, "onmousemove", EventCallback.Factory.Create<MouseEventArgs>(this, () => MouseMovedOnSubMenuTitle(menuItem.Id)));
                    // Opens or toggles the submenu depending on the style; see
                    // ClickedSubMenuTitle.
                    builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClickedSubMenuTitle(menuItem.Id)));
                    builder.OpenElement(62, "div");
                    builder.AddAttribute(63, "class", $"block pr-2 {MenuItemPaddingY} {SubMenuClasses(menuItem)} {GetItemOpacity(menuItem)} transition-opacity");
                    builder.AddAttribute(64, "role", "menuitem");
                    builder.AddAttribute(65, "tabindex", "-1");
                    builder.OpenElement(66, "div");
                    builder.AddAttribute(67, "class", "flex place-items-center");
                    if (IndentLevel > 0)
                    {
                        if (RootLevelHasCheckboxesOrSubmenus)
                        {
                            builder.AddMarkupContent(68, "<span class=\"w-6 inline-block\"></span>");
                        }
                        else
                        {
                            builder.AddMarkupContent(69, "<span class=\"w-2 inline-block\"></span>");
                        }
                    }
                    for (int level = 1; level < IndentLevel; level++)
                    {
                        builder.AddMarkupContent(70, "<span class=\"w-6 inline-block\"></span>");
                    }
                    builder.OpenElement(71, "div");
                    builder.AddAttribute(72, "class", "flex-grow");
                    if (showLeftColumn || IndentLevel > 0)
                    {
                        builder.OpenElement(73, "span");
                        builder.AddAttribute(74, "class", "text-xs w-6 pl-2 inline-block");
                        builder.OpenElement(75, "i");
                        // The chevron points down only for an open accordion submenu. Desktop
                        // titles keep the right chevron.
                        builder.AddAttribute(76, "class", $"fas {(IsAccordionStyle && IsSubmenuShowing(menuItem.Id) ? "fa-chevron-down" : "fa-chevron-right")}");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(77, "<span class=\"w-2 inline-block\"></span>");
                    }
                    builder.AddContent(78, menuItem.Label);
                    builder.CloseElement();
                    if (!string.IsNullOrWhiteSpace(menuItem.FAIconClasses))
                    {
                        builder.OpenElement(79, "div");
                        builder.AddAttribute(80, "class", $"flex-shrink-0 {IconClasses}");
                        builder.OpenElement(81, "i");
                        builder.AddAttribute(82, "class", $"{menuItem.FAIconClasses} ml-1");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    // The inline child is emitted after the title, so it appears directly below
                    // it.
                    if (IsSubmenuShowing(menuItem.Id) && IsAccordionStyle)
                    {
                        // Accordion style: the submenu opens inline below its title, indented one level.
                        bool childRootLevelHasCheckboxesOrSubmenus = (IndentLevel == 0 && showLeftColumn) || RootLevelHasCheckboxesOrSubmenus;

                        builder.OpenElement(83, "div");
                        builder.AddAttribute(84, "id", $"subMenu_{menuItem.Id}");
                        // This bottom border is why separators directly before and after an open
                        // accordion submenu are skipped.
                        builder.AddAttribute(85, "class", "border-b border-vapp-border");
                        builder.AddEventStopPropagationAttribute(86, "onclick", true);
                        builder.AddEventPreventDefaultAttribute(87, "oncontextmenu", true);
                        builder.AddAttribute(88, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => EnteredSubMenu(menuItem.Id)));
                        builder.AddAttribute(89, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, () => LeftSubMenu(menuItem.Id)));
                        if (menuItem.SubmenuDefinition != null)
                        {
                            builder.OpenComponent<MenuListControl>(90);
                            builder.AddComponentParameter(91, nameof(IndentLevel), IndentLevel + 1);
                            builder.AddComponentParameter(92, nameof(RootLevelHasCheckboxesOrSubmenus), childRootLevelHasCheckboxesOrSubmenus);
                            builder.AddComponentParameter(93, nameof(MenuData), MenuData with { MenuItems = menuItem.SubmenuDefinition });
                            builder.AddComponentParameter(94, nameof(CommandShortcuts), CommandShortcuts);
                            builder.AddComponentParameter(95, nameof(GetCustomRenderFragmentFunc), GetCustomRenderFragmentFunc);
                            builder.AddComponentParameter(96, nameof(OnMenuItemClickedAsync), OnMenuItemClickedAsync);
                            // IsPopup false keeps nested lists from calling keepOnScreen and from
                            // adding the popup-window class.
                            builder.AddComponentParameter(97, nameof(IsPopup), false);
                            builder.AddComponentParameter(98, nameof(MaxHeight), MaxHeight);
                            builder.AddComponentParameter(99, nameof(MaxWidth), MaxWidth);
                            builder.AddComponentParameter(100, nameof(Width), Width);
                            builder.AddComponentParameter(101, nameof(UseAccordionStyle), UseAccordionStyle);
                            builder.CloseComponent();
                        }
                        else if (menuItem.SubmenuItems != null)
                        {
                            builder.OpenComponent<MenuListControl>(102);
                            builder.AddComponentParameter(103, nameof(IndentLevel), IndentLevel + 1);
                            builder.AddComponentParameter(104, nameof(RootLevelHasCheckboxesOrSubmenus), childRootLevelHasCheckboxesOrSubmenus);
                            builder.AddComponentParameter(105, nameof(MenuItems), menuItem.SubmenuItems);
                            builder.AddComponentParameter(106, nameof(CommandShortcuts), CommandShortcuts);
                            builder.AddComponentParameter(107, nameof(IsPopup), false);
                            builder.AddComponentParameter(108, nameof(MaxHeight), MaxHeight);
                            builder.AddComponentParameter(109, nameof(MaxWidth), MaxWidth);
                            builder.AddComponentParameter(110, nameof(Width), Width);
                            builder.AddComponentParameter(111, nameof(UseAccordionStyle), UseAccordionStyle);
                            builder.CloseComponent();
                        }
                        builder.CloseElement();
                    }
                }
                else
                {
                    // Plain command row.
                    lastWasSeparator = false;
                    builder.OpenElement(112, "div");
                    builder.AddAttribute(113, "class", menuItem.IsEnabled ? "" : "pointer-events-none");
                    // The click handler sits on the wrapper. Disabled rows get
                    // pointer-events-none, so pointer clicks do not reach the handler.
                    builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, menuItem.HandleClickAsync));
                    builder.OpenElement(115, "div");
                    builder.AddAttribute(116, "class", $"block pr-2 {MenuItemPaddingY} {GetItemOpacity(menuItem)} {GetItemIsEnabledClasses(menuItem)} {GetItemHoverClasses(menuItem)} {GetItemColorClasses(menuItem)} transition ease-out ");
                    builder.AddAttribute(117, "role", "menuitem");
                    builder.AddAttribute(118, "tabindex", "-1");
                    builder.OpenElement(119, "div");
                    builder.AddAttribute(120, "class", "flex place-items-center");
                    if (IndentLevel > 0)
                    {
                        if (RootLevelHasCheckboxesOrSubmenus)
                        {
                            builder.AddMarkupContent(121, "<span class=\"w-6 inline-block\"></span>");
                        }
                        else
                        {
                            builder.AddMarkupContent(122, "<span class=\"w-2 inline-block\"></span>");
                        }
                    }
                    for (int level = 1; level < IndentLevel; level++)
                    {
                        builder.AddMarkupContent(123, "<span class=\"w-6 inline-block\"></span>");
                    }
                    if (showLeftColumn || IndentLevel > 0)
                    {
                        builder.OpenElement(124, "span");
                        builder.AddAttribute(125, "class", "text-2xs w-6 pl-2 inline-block flex-shrink-0");
                        // A check mark takes priority. Otherwise a small dot marks items with the
                        // modifier-update attribute, and all other rows leave the column blank.
                        if (menuItem.IsChecked)
                        {
                            builder.AddMarkupContent(126, "<i class=\"fas fa-fw fa-check\"></i>");
                        }
                        else if (menuItem.HasModifierUpdateAttribute)
                        {
                            builder.AddMarkupContent(127, "<span class=\"opacity-30\"><i class=\"fas fa-fw fa-circle align-middle\" style=\"font-size: 4px;\"></i></span>");
                        }
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(128, "<span class=\"w-2 inline-block flex-shrink-0\"></span>");
                    }
                    builder.OpenElement(129, "div");
                    builder.AddAttribute(130, "class", "flex-grow break-words min-w-0");
                    builder.AddContent(131, menuItem.Label);
                    builder.CloseElement();
                    // For rows built from MenuData, Shortcut comes from GetShortcutForCommand.
                    if (!string.IsNullOrEmpty(menuItem.Shortcut))
                    {
                        builder.OpenElement(132, "div");
                        builder.AddAttribute(133, "class", "flex-shrink-0 ml-4 text-xs text-vapp-text-muted");
                        builder.AddContent(134, menuItem.Shortcut);
                        builder.CloseElement();
                    }
                    if (!string.IsNullOrWhiteSpace(menuItem.FAIconClasses))
                    {
                        builder.OpenElement(135, "div");
                        builder.AddAttribute(136, "class", $"flex-shrink-0 {IconClasses}");
                        builder.OpenElement(137, "i");
                        builder.AddAttribute(138, "class", $"{menuItem.FAIconClasses} ml-1");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    if (AddSidePadding)
                    {
                        builder.AddMarkupContent(139, "<span class=\"w-4 inline-block\"></span>");
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            // Notice about alternative commands, shown only on the top-level menu.
            if (hasModifierUpdateItems && IndentLevel == 0)
            {
                // Footer row. cursor-pointer appears only without a hardware keyboard, which
                // matches OnAlternativeNoticeClicked toggling only in that case.
                builder.OpenElement(140, "div");
                builder.AddAttribute(141, "class", $"pr-2 {MenuItemPaddingY} text-xs text-vapp-text-dim border-t border-vapp-border {(!VenusSession.IsHardwareKeyboardAvailable ? "cursor-pointer" : "")}");
                builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAlternativeNoticeClicked));
                builder.OpenElement(143, "div");
                builder.AddAttribute(144, "class", "flex place-items-center");
                builder.AddMarkupContent(145, "<span class=\"text-2xs w-6 pl-2 inline-block\"><i class=\"fas fa-circle align-middle opacity-50\" style=\"font-size: 4px;\"></i></span>\n\t\t\t\t");
                builder.OpenElement(146, "div");
                builder.AddAttribute(147, "class", "flex-grow");
                builder.OpenElement(148, "span");
                // GetModifierKeyNoticeText picks the wording based on the keyboard and platform.
                builder.AddContent(149, GetModifierKeyNoticeText(areAlternativeCommandsShowing));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Runs after every render, not only the first, so positioning follows each open and close.
        /// The script calls are not awaited.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Accordion popups are passed to the keepOnScreen script together with the root div's
            // Id.
            if (IsAccordionStyle && IsPopup)
            {
                // For accordion style, ensure menu is visible and on screen.
                // Only for popup style: IsPopup is true and accordion style.
                VenusJS.VenusUtilsInvokeVoidAsync("keepOnScreen", Id ?? "", VenusSession.IsPhoneUser);
            }
            else if (_subMenusCursorIsInside.Count > 0 || _subMenuTitlesCursorIsInside.Count > 0)
            {
                // For desktop style, position visible submenus.
                foreach (var submenuId in _visibleSubMenus)
                {
                    VenusJS.VenusUtilsInvokeVoidAsync("positionSubmenu", $"subMenu_{submenuId}", VenusSession.IsPhoneUser);
                }
            }
        }

        private void ClickedSubMenuTitle(string menuItemId)
        {
            if (IsAccordionStyle)
            {
                // In accordion mode, toggle the clicked submenu
                if (_accordionClickedSubmenus.Contains(menuItemId))
                {
                    _accordionClickedSubmenus.Remove(menuItemId);
                }
                else
                {
                    // Worked example in single-open mode: with A open, clicking B leaves only B
                    // open, and clicking B again closes it.
                    if (AllowMultipleSubmenusOpen)
                    {
                        _accordionClickedSubmenus.Add(menuItemId);
                    }
                    else
                    {
                        _accordionClickedSubmenus.Clear();
                        _accordionClickedSubmenus.Add(menuItemId);
                    }
                }
                // Applies the toggle to the rendered snapshot.
                UpdateSubMenuVisibility();
            }
            else
            {
                // From desktop style, also show the submenu on tap, even though it also shows on hover. Needed for keyboard control on touch devices.
                // Also clear any other submenus that were hovered open
                ClearOtherSubmenus(menuItemId);
                // Adding the id opens the submenu immediately, skipping HOVER_DELAY_MS.
                _subMenuTitlesCursorIsInside.Add(menuItemId);
                UpdateSubMenuVisibility();
            }
        }

        /// <summary>
        /// Starts the delayed open for a desktop submenu title.
        /// </summary>
        private void EnteredSubMenuTitle(string menuItemId)
        {
            if (IsAccordionStyle)
            {
                return; // Accordion style doesn't use hover
            }

            // Cancel any pending hide timer
            if (_hideTimers.ContainsKey(menuItemId))
            {
                // Cancels a pending close, so moving back onto the title keeps its submenu open.
                _hideTimers[menuItemId].Dispose();
                _hideTimers.Remove(menuItemId);
            }

            _lastMouseMove[menuItemId] = DateTime.Now;

            // Start hover timer
            if (_hoverTimers.ContainsKey(menuItemId))
            {
                _hoverTimers[menuItemId].Dispose();
            }

            // System.Threading.Timer fires on a thread-pool thread, so the callback goes through
            // InvokeAsync before touching component state or rendering. A due time of
            // HOVER_DELAY_MS with an infinite period fires only once.
            _hoverTimers[menuItemId] = new System.Threading.Timer(_ =>
            {
                InvokeAsync(() =>
                {
                    // Close any other submenus at the same level
                    ClearOtherSubmenus(menuItemId);
                    
                    _subMenuTitlesCursorIsInside.Add(menuItemId);
                    UpdateSubMenuVisibility();
                });
            }, null, HOVER_DELAY_MS, Timeout.Infinite);
        }

        /// <summary>
        /// Each move refreshes the title's timestamp and cancels any pending close.
        /// </summary>
        private void MouseMovedOnSubMenuTitle(string menuItemId)
        {
            if (IsAccordionStyle)
            {
                return; // Accordion style doesn't use hover
            }

            // Track mouse movement for drift detection
            _lastMouseMove[menuItemId] = DateTime.Now;

            // Cancel hide timer if mouse is actively moving
            if (_hideTimers.ContainsKey(menuItemId))
            {
                _hideTimers[menuItemId].Dispose();
                _hideTimers.Remove(menuItemId);
            }
        }

        /// <summary>
        /// Starts the delayed close after the cursor leaves a desktop submenu title.
        /// </summary>
        private void LeftSubMenuTitle(string menuItemId)
        {
            if (IsAccordionStyle)
            {
                return; // Accordion style doesn't use hover
            }

            // Cancel hover timer if user left before hover delay
            if (_hoverTimers.ContainsKey(menuItemId))
            {
                _hoverTimers[menuItemId].Dispose();
                _hoverTimers.Remove(menuItemId);
            }

            // Start hide timer with drift detection
            if (_hideTimers.ContainsKey(menuItemId))
            {
                _hideTimers[menuItemId].Dispose();
            }

            // Worked example: the cursor leaves at t=0 and the timer runs at t=400 ms. The last
            // recorded move is then at least 400 ms old, so the 350 ms test passes and the title
            // is dropped. The test fails only if the timestamp was refreshed within the last 350
            // ms.
            _hideTimers[menuItemId] = new System.Threading.Timer(_ =>
            {
                InvokeAsync(() =>
                {
                    // Check if mouse has been still for a bit (cursor drift detection)
                    if (_lastMouseMove.ContainsKey(menuItemId) && 
                        (DateTime.Now - _lastMouseMove[menuItemId]).TotalMilliseconds >= 350)
                    {
                        // MaybeHideSubmenu then re-renders, unless the container is still hovered.
                        _subMenuTitlesCursorIsInside.Remove(menuItemId);
                        _lastMouseMove.Remove(menuItemId);
                        MaybeHideSubmenu(menuItemId);
                    }
                });
            }, null, HIDE_DELAY_MS, Timeout.Infinite);
        }

        /// <summary>
        /// Marks the floating child as hovered and re-renders. Because the hide-timer key is
        /// shared, this cancels a close started by leaving the title.
        /// </summary>
        private void EnteredSubMenu(string menuItemId)
        {
            if (IsAccordionStyle)
            {
                return; // Accordion style doesn't use hover
            }

            // Cancel hide timer immediately when entering to prevent any delay in showing
            if (_hideTimers.ContainsKey(menuItemId))
            {
                _hideTimers[menuItemId].Dispose();
                _hideTimers.Remove(menuItemId);
            }

            _subMenusCursorIsInside.Add(menuItemId);
            UpdateSubMenuVisibility();
        }

        /// <summary>
        /// Unlike the title path, closing the container has no movement check: after HIDE_DELAY_MS
        /// its id is simply removed from the hovered set.
        /// </summary>
        private void LeftSubMenu(string menuItemId)
        {
            if (IsAccordionStyle)
            {
                return; // Accordion style doesn't use hover
            }

            // Start hide timer
            if (_hideTimers.ContainsKey(menuItemId))
            {
                _hideTimers[menuItemId].Dispose();
            }

            _hideTimers[menuItemId] = new System.Threading.Timer(_ =>
            {
                InvokeAsync(() =>
                {
                    _subMenusCursorIsInside.Remove(menuItemId);
                    MaybeHideSubmenu(menuItemId);
                });
            }, null, HIDE_DELAY_MS, Timeout.Infinite);
        }
        /// <summary>
        /// Defers the re-render by a short one-shot delay. UpdateSubMenuVisibility is skipped if
        /// either set holds the id again by then.
        /// </summary>
        private void MaybeHideSubmenu(string menuItemId)
        {
            WelreLio.Sys.Utils.SetOneShotTimer(() =>
                {
                    // The one-shot timer callback comes from outside the component, so state
                    // access goes through InvokeAsync.
                    InvokeAsync(() =>
                    {
                        // Double-check before removing - ensure neither cursor is still inside
                        if (!_subMenusCursorIsInside.Contains(menuItemId) && 
                            !_subMenuTitlesCursorIsInside.Contains(menuItemId))
                        {
                            UpdateSubMenuVisibility();
                        }
                    });
                }, 100);
        }

        // Handles the scenario where the cursor is within a menu item, but it hasn't left the menu - it may have moved
        // to a new menu item - this should allow the new menu item to open.
        public void HideAllSubmenus()
        {
            // Clears only the hover-based sets. Accordion clicks and pending timers are left as
            // they are.
            _subMenusCursorIsInside.Clear();
            _subMenuTitlesCursorIsInside.Clear();
            UpdateSubMenuVisibility();
        }

        /// <summary>
        /// Clears any submenus that were opened on title hover but are not currently
        /// being hovered over. This ensures only one submenu tree is open at a time.
        /// </summary>
        private void ClearOtherSubmenus(string keepMenuId)
        {
            // Clear title-based submenus (those opened from hovering)
            var toRemove = _subMenuTitlesCursorIsInside.Where(id => id != keepMenuId).ToList();
            // The ids are copied to a list first, because a HashSet cannot be modified while it is
            // being enumerated.
            foreach (var id in toRemove)
            {
                _subMenuTitlesCursorIsInside.Remove(id);
                
                // Cancel any timers for these menus
                if (_hoverTimers.ContainsKey(id))
                {
                    _hoverTimers[id].Dispose();
                    _hoverTimers.Remove(id);
                }
                if (_hideTimers.ContainsKey(id))
                {
                    _hideTimers[id].Dispose();
                    _hideTimers.Remove(id);
                }
                // Also drops the title's timestamp, so a later close check does not read stale
                // movement.
                _lastMouseMove.Remove(id);
            }

            // Also clear cursor-inside based submenus that aren't the one being hovered
            var cursorsToRemove = _subMenusCursorIsInside.Where(id => id != keepMenuId).ToList();
            // This method only edits sets and timers. Callers run UpdateSubMenuVisibility
            // afterwards to render the result.
            foreach (var id in cursorsToRemove)
            {
                _subMenusCursorIsInside.Remove(id);
                if (_hideTimers.ContainsKey(id))
                {
                    _hideTimers[id].Dispose();
                    _hideTimers.Remove(id);
                }
            }
        }

        /// <summary>
        /// Rebuilds the snapshot from all three sources and re-renders. A change to any source set
        /// shows only after this runs.
        /// </summary>
        private void UpdateSubMenuVisibility()
        {
            _visibleSubMenus.Clear();
            _visibleSubMenus.UnionWith(_subMenusCursorIsInside);
            _visibleSubMenus.UnionWith(_subMenuTitlesCursorIsInside);
            _visibleSubMenus.UnionWith(_accordionClickedSubmenus);

            StateHasChanged();
        }

        private bool IsSubmenuShowing(string menuItemId)
        {
            // Reads the snapshot, not the source sets.
            return _visibleSubMenus.Any(m => m == menuItemId);
        }

        /// <summary>
        /// Runs each time the parent supplies parameters, and rebuilds _menuItems from scratch.
        /// </summary>
        protected override void OnParametersSet()
        {
            // Clear the tap toggle when menu parameters change (new render, new command)
            CommandStatusHub.ResetTapToggle();

            // We expect either the caller specifies MenuItems (a list of MenuItems - used for submenus) or else
            // they should specify MenuData - the top-level menu that has the list of items as well as a dictionary
            // of commands.
            if (MenuItems != null && MenuData != null || MenuItems == null && MenuData == null)
            {
                // && binds tighter than ||, so this throws when both are set and when both are
                // null.
                throw new Exception($"One and only one of MenuItems and MenuData must be set");
            }

            _menuItems.Clear();

            // A MenuItems list is used as given, with no id lookup.
            if (MenuItems != null)
            {
                _menuItems.AddRange(MenuItems);
            }
            else if (MenuData != null)
            {
                foreach (var item in MenuData.MenuItems)
                {
                    CommandBase command = null;
                    RenderFragment customRenderFragment = null;
                    // Order of checks: an id found in Commands becomes a command even if it
                    // contains "CustomRenderFragment". "-----" becomes a separator. Any other
                    // unmatched id produces no row.
                    if (MenuData.Commands.ContainsKey(item.Id))
                    {
                        command = MenuData.Commands[item.Id];
                    }
                    else if (item.Id.Contains("CustomRenderFragment"))
                    {
                        // With no GetCustomRenderFragmentFunc the result is null, and the item is
                        // dropped below.
                        customRenderFragment = GetCustomRenderFragmentFunc?.Invoke(item.Id);
                    }
                    else if (item.Id == "-----")
                    {
                        _menuItems.Add(MenuItem.Separator);
                        continue;
                    }

                    // Only ids that resolved to a command or a fragment produce a row.
                    if(command != null || customRenderFragment != null)
                    { 
                        // Check if item has submenu
                        bool hasSubmenu = item.SubItems != null && !item.SubItems.IsEmpty();

                        // Submenu items keep their SubItems as SubmenuDefinition, which the child
                        // MenuListControl resolves when the submenu opens. Fragment rows get no
                        // click callback, and the label argument is passed empty.
                        var menuItem = new MenuItem(
                            hasSubmenu ? MenuItem.MenuItemType.Submenu : MenuItem.MenuItemType.Command,
                            "",
                            command,
                            customRenderFragment != null ? null : OnMenuItemClickedAsync,
                            customRenderFragment
                        )
                        {
                            SubmenuDefinition = hasSubmenu ? item.SubItems.ToList() : null,
                            Shortcut = GetShortcutForCommand(command?.Id)
                        };

                        _menuItems.Add(menuItem);
                    }
                }
            }
        }

        /// <summary>
        /// An open submenu's title stays highlighted. Accordion style adds a top border that pairs
        /// with the child container's bottom border.
        /// </summary>
        private string SubMenuClasses(MenuItem menuItem)
        {
            if (IsSubmenuShowing(menuItem.Id))
            {
                return IsAccordionStyle ? "cursor-pointer bg-vapp-btn-hover border-t border-vapp-border" : "cursor-pointer bg-vapp-btn-hover";
            }
            // A closed, enabled title gets a hover background only for non-mobile users. Disabled
            // titles are dimmed.
            return $"{(menuItem.IsEnabled ? "cursor-pointer " + (VenusSession.IsMobileUser ? "" : "hover:bg-vapp-btn-hover") : "text-vapp-text-dim/60 cursor-default")}";
        }
        /// <summary>
        /// Worked example: in accordion style with submenu X open, X's title keeps opacity-100 and
        /// every other row drops to opacity-40. In desktop style, or in accordion style with
        /// nothing open, all rows stay fully opaque.
        /// </summary>
        private string GetItemOpacity(MenuItem menuItem)
        {
            if (!IsAccordionStyle || (_visibleSubMenus.Count == 0 || IsSubmenuShowing(menuItem.Id)))
            {
                return "opacity-100";
            }

            return "opacity-40";
        }

        private string GetItemIsEnabledClasses(MenuItem menuItem)
        {
            if (!menuItem.IsEnabled)
            {
                return "text-vapp-text-dim/60 cursor-default";
            }

            return $"cursor-pointer";
        }

        private string GetItemHoverClasses(MenuItem menuItem)
        {
            if (!menuItem.IsEnabled)
            {
                return "";
            }
            // Mobile rows highlight on focus instead of on hover.
            return VenusSession.IsMobileUser ? $"focus:bg-vapp-btn-hover" : $"hover:bg-vapp-btn-hover";
        }

        private object GetItemColorClasses(MenuItem menuItem)
        {
            // Rows showing their alternative command are rendered in italics.
            return (menuItem.IsAlternativeShowing()) ? "italic" : "";
        }

        /// <summary>
        /// Marshals the re-render onto the dispatcher through InvokeAsync, so it can be called
        /// outside a render or event context.
        /// </summary>
        public void CommandStatusChanged()
        {
            // Likely not needed, but might be to support component-based commands where the component needs to know when a command is active
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Returns a localized notice: the Default key when alternative commands are showing,
        /// otherwise the Alternative key. The cast to MarkupString makes its inline-code markup
        /// render as HTML instead of being escaped.
        /// </summary>
        private MarkupString GetModifierKeyNoticeText(bool areAlternativeCommandsShowing)
        {
            // Determine if we're showing the modifier notice because hardware key is pressed or because
            // warning icon was clicked.
            bool isNoticeShowingDueToHardwareKey = VenusSession.IsHardwareKeyboardAvailable;

            if (!isNoticeShowingDueToHardwareKey)
            {
                return (MarkupString)Localizer.GetWithInlineCode(areAlternativeCommandsShowing ? "Menu.TapDefaultCommandsNotice" : "Menu.TapAlternativeCommandsNotice");
            }
            else
            {
                // In hardware key mode, we don't show a toggle message - reset any leftover toggle state
                CommandStatusHub.ResetTapToggle();

                // iOS and macOS users get separate wording.
                if (VenusSession.IsIosUser || VenusSession.IsMacOsUser)
                {
                    return (MarkupString)Localizer.GetWithInlineCode(areAlternativeCommandsShowing ? "Menu.AppleDefaultCommandsNotice" : "Menu.AppleAlternativeCommandsNotice");
                }
                else
                {
                    return (MarkupString)Localizer.GetWithInlineCode(areAlternativeCommandsShowing ? "Menu.DefaultCommandsNotice" : "Menu.AlternativeCommandsNotice");
                }
            }
        }

        private void OnAlternativeNoticeClicked()
        {
            // Warning icon toggle only applies when no hardware keyboard - disabled in hardware mode
            if (!VenusSession.IsHardwareKeyboardAvailable)
            {
                CommandStatusHub.ToggleAlternateCommands();
            }
        }

        // Get shortcut string for a command ID from either explicit parameter or MenuData
        private string GetShortcutForCommand(string commandId)
        {
            // A null or empty id, as on fragment rows, yields no shortcut.
            if (string.IsNullOrEmpty(commandId))
                return null;

            // Check explicit parameter first
            var shortcutsDict = CommandShortcuts ?? MenuData?.CommandShortcuts;

            // Worked example: with CommandShortcuts {"Save": "Ctrl+S"}, "Save" gives "Ctrl+S", but
            // "Open" gives null even if MenuData.CommandShortcuts contains it.
            if (shortcutsDict == null)
                return null;

            if (shortcutsDict.TryGetValue(commandId, out var shortcut))
            {
                return shortcut;
            }

            return null;
        }

        /// <summary>
        /// Unregisters from the hub and disposes every pending hover and hide timer so the delayed
        /// callbacks stop being scheduled.
        /// </summary>
        public void Dispose()
        {
            CommandStatusHub.UnregisterComponent(this);
            
            // Cleanup all timers
            foreach (var timer in _hoverTimers.Values)
            {
                timer.Dispose();
            }
            _hoverTimers.Clear();
            
            foreach (var timer in _hideTimers.Values)
            {
                timer.Dispose();
            }
            _hideTimers.Clear();
        }

    }
}
