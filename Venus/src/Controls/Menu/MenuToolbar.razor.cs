using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Sys;

namespace Venus.Controls.Menu;

/// <summary>
/// Toolbar component that renders MenuData commands as buttons instead of menus
/// </summary>
public class MenuToolbar : ComponentBase, IDisposable
{
    [Inject] private VenusJS VenusJS { get; set; }
    [Inject] private ILocalizer Localizer { get; set; }

    /// <summary>Element ID of scoped wrapper, used for overflow mask gradient.</summary>
    [Parameter] public string Id { get; set; }

    /// <summary>
    /// Menu data containing menu item definitions
    /// </summary>
    [Parameter] public MenuData MenuData { get; set; }

    /// <summary>
    /// Optional shortcut labels by command ID (from MenuData)
    /// </summary>
    [Parameter] public Dictionary<string, string> CommandShortcuts { get; set; }

    /// <summary>
    /// Menu items to display (alternative to using MenuData)
    /// </summary>
    [Parameter] public List<MenuItem> MenuItems { get; set; }

    /// <summary>
    /// Whether to show button labels or icons only
    /// </summary>
    [Parameter] public bool ShowLabels { get; set; } = false;

    /// <summary>
    /// Size breakpoint at which to hide button labels (null = never hide, use ShowLabels only). Valid values: "sm", "md", "lg"
    /// </summary>
    [Parameter] public string HideLabelsAtSize { get; set; } = "md";

    /// <summary>
    /// Text size for button labels. Valid values: "xs", "sm", "base", "lg" (default "xs")
    /// </summary>
    [Parameter] public string TextSize { get; set; } = "xs";

    /// <summary>
    /// Gap between buttons/groups (default "" = "gap-0.5" ungrouped, "gap-1" grouped)
    /// </summary>
    [Parameter] public string GapClass { get; set; } = "";

    private string _effectiveGapClass => !string.IsNullOrEmpty(GapClass) ? GapClass : (GroupButtons ? "gap-1" : "gap-0.5");

    /// <summary>
    /// Whether to allow the toolbar content to wrap when there is not enough space
    /// </summary>
    [Parameter] public bool AllowWrap { get; set; } = true;

    /// <summary>
    /// When true, show a horizontal scrollbar if content overflows and scroll the toolbar horizontally.
    /// </summary>
    [Parameter] public bool UseScrolling { get; set; } = false;

    /// <summary>
    /// The scroll wrapper needs a non-empty Id because the fade and chevron element ids are built
    /// from it and the JS overflow mask is set up by it. For example, Id "tb" gives "tb-fade-left",
    /// "tb-fade-right", "tb-chevron-left" and "tb-chevron-right". Vertical or wrapping layouts
    /// never get the wrapper.
    /// </summary>
    private bool _useScrollWrapper => UseScrolling && !Vertical && !AllowWrap && !string.IsNullOrEmpty(Id);

    /// <summary>
    /// Whether to display buttons in a vertical layout
    /// </summary>
    [Parameter] public bool Vertical { get; set; } = false;

    /// <summary>
    /// Whether to group buttons with borders and background, or display them individually
    /// </summary>
    [Parameter] public bool GroupButtons { get; set; } = true;

    /// <summary>
    /// Function to get custom render fragments by ID
    /// </summary>
    [Parameter] public Func<string, RenderFragment> GetCustomRenderFragmentFunc { get; set; }

    /// <summary>
    /// Delegate for handling menu item click logic. Receives the command ID.
    /// </summary>
    [Parameter] public Func<string, Task>? OnMenuItemClickedAsync { get; set; }

    /// <summary>
    /// Whether to use small buttons instead of regular size buttons
    /// </summary>
    [Parameter] public bool UseSmallButtons { get; set; } = false;

    /// <summary>
    /// Callback invoked when any submenu in this toolbar closes
    /// </summary>
    [Parameter] public Action OnMenuClosed { get; set; }

    /// <summary>
    /// Optional set of item Ids that should render as ungrouped buttons (no border/background),
    /// even when GroupButtons is enabled.
    /// </summary>
    [Parameter] public HashSet<string>? UngroupedItemIds { get; set; }

    /// <summary>
    /// CSS classes applied to each item wrapper (group or single button) for spacing (e.g. margin classes).
    /// </summary>
    [Parameter] public string? ItemClass { get; set; }

    // ===== BUTTON GROUP TOKEN PARAMETERS (passed to ButtonGroup and CommandButton; null = use defaults) =====
    /// <summary>Border color for button groups (Tailwind class, e.g. border-vapp-border-subtle).</summary>
    [Parameter] public string? ButtonGroupBorderColor { get; set; }
    /// <summary>Divider color between buttons in a group (Tailwind class, e.g. divide-vapp-border-subtle).</summary>
    [Parameter] public string? ButtonGroupDividerColor { get; set; }
    /// <summary>Background color for button groups (Tailwind class; null/empty = transparent).</summary>
    [Parameter] public string? ButtonGroupBackgroundColor { get; set; }
    /// <summary>Rounded size for button groups (sm, md, lg).</summary>
    [Parameter] public string? ButtonGroupRoundedSize { get; set; }
    /// <summary>Button background color classes: --bg | --hover | --active.</summary>
    [Parameter] public string? ButtonBgColorClasses { get; set; }
    /// <summary>Selected state background color classes.</summary>
    [Parameter] public string? ButtonSelectedBgColorClasses { get; set; }
    /// <summary>Button text color classes: --default | --hover | --active.</summary>
    [Parameter] public string? ButtonTextColorClasses { get; set; }
    /// <summary>Disabled state text color classes.</summary>
    [Parameter] public string? ButtonDisabledTextColorClasses { get; set; }
    /// <summary>Selected state text color classes.</summary>
    [Parameter] public string? ButtonSelectedTextColorClasses { get; set; }
    /// <summary>Hover background color for highlighted buttons.</summary>
    [Parameter] public string? ButtonHighlightBackgroundHoverColors { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // This style block is emitted on every render, whichever layout is used. Fades and
        // chevrons start with display:none and show only when the "visible" class is added; this
        // component never adds it itself.
        __builder.AddMarkupContent(0, "<style>\n" +
            "    .venus-toolbar-scrollable::-webkit-scrollbar { display: none; }\n" +
            "    .venus-toolbar-scrollable {\n" +
            "        touch-action: pan-x;\n" +
            "        overscroll-behavior-y: none;\n" +
            "        scrollbar-width: none;\n" +
            "    }\n" +
            "    .venus-toolbar-fade {\n" +
            "        position: absolute;\n" +
            "        top: 0;\n" +
            "        bottom: 0;\n" +
            "        width: 25px;\n" +
            "        display: none;\n" +
            "        pointer-events: none;\n" +
            "        z-index: 1;\n" +
            "    }\n" +
            "    .venus-toolbar-fade.visible { display: block; }\n" +
            "    .venus-toolbar-fade-left {\n" +
            "        left: 0;\n" +
            "        background: linear-gradient(to right,\n" +
            "            rgb(var(--vapp-surface-2)),\n" +
            "            rgb(var(--vapp-surface-2) / 0));\n" +
            "    }\n" +
            "    .venus-toolbar-fade-right {\n" +
            "        right: 0;\n" +
            "        background: linear-gradient(to left,\n" +
            "            rgb(var(--vapp-surface-2)),\n" +
            "            rgb(var(--vapp-surface-2) / 0));\n" +
            "    }\n" +
            "    .venus-toolbar-chevron {\n" +
            "        position: absolute;\n" +
            "        top: 50%;\n" +
            "        transform: translateY(-50%);\n" +
            "        width: 26px;\n" +
            "        height: 26px;\n" +
            "        display: none;\n" +
            "        align-items: center;\n" +
            "        justify-content: center;\n" +
            "        padding: 0;\n" +
            "        margin: 0;\n" +
            "\t    border: 1px solid rgb(var(--vapp-accent-primary) / 60%);\n" +
            "        border-radius: 9999px;\n" +
            "        background: transparent;\n" +
            "        backdrop-filter: blur(2px);\n" +
            "        -webkit-backdrop-filter: blur(2px);\n" +
            "        color: rgb(var(--vapp-text-primary));\n" +
            "        font-size: 0.7rem;\n" +
            "        font-weight: 600;\n" +
            "        cursor: pointer;\n" +
            "        z-index: 2;\n" +
            "        pointer-events: auto;\n" +
            "    }\n" +
            "    .venus-toolbar-chevron.visible { display: flex; }\n" +
            "    .venus-toolbar-chevron-left { left: 0; }\n" +
            "    .venus-toolbar-chevron-right { right: 0; }\n" +
            "</style>");

        // This branch returns early. Its sequence numbers (1–32) stay apart from the plain branch
        // (33–37), so the renderer never matches elements across the two layouts.
        if (_useScrollWrapper)
        {
            // Scrollable wrapper with fade edges and chevron buttons
            __builder.OpenElement(1, "div");
            // The outer div is "relative" so the absolutely positioned fades and chevrons anchor
            // to it. min-width: 0 lets this flex child shrink below its content width, so overflow
            // scrolls instead of widening the parent.
            __builder.AddAttribute(2, "class", "relative w-full flex items-center");
            __builder.AddAttribute(3, "style", "min-width: 0;");
            __builder.OpenElement(4, "div");
            // The Id goes on the inner scrolling div, not the outer wrapper, because that is the
            // element whose overflow scrolls.
            __builder.AddAttribute(5, "id", Id);
            __builder.AddAttribute(6, "class", $"flex overflow-x-scroll overflow-y-hidden venus-toolbar-scrollable w-full items-center {_effectiveGapClass}");
            if (GroupButtons)
            {
                __builder.AddContent(7, RenderGroupedButtons());
            }
            else
            {
                __builder.AddContent(8, RenderUngroupedButtons());
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(9, "\n        ");
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "id", $"{Id}-fade-left");
            __builder.AddAttribute(12, "class", "venus-toolbar-fade venus-toolbar-fade-left");
            __builder.CloseElement();
            __builder.AddMarkupContent(13, "\n        ");
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "id", $"{Id}-fade-right");
            __builder.AddAttribute(16, "class", "venus-toolbar-fade venus-toolbar-fade-right");
            __builder.CloseElement();
            __builder.AddMarkupContent(17, "\n        ");
            __builder.OpenElement(18, "button");
            __builder.AddAttribute(19, "id", $"{Id}-chevron-left");
            // type="button" keeps the chevron from submitting an enclosing form.
            __builder.AddAttribute(20, "type", "button");
            __builder.AddAttribute(21, "class", "venus-toolbar-chevron venus-toolbar-chevron-left");
            __builder.AddAttribute(22, "aria-label", Localizer["MenuToolbar.ScrollLeft"]);
            // tabindex -1 keeps the chevrons out of the keyboard tab order.
            __builder.AddAttribute(23, "tabindex", "-1");
            __builder.AddMarkupContent(24, "<i class=\"fa-solid fa-chevron-left\"></i>");
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\n        ");
            __builder.OpenElement(26, "button");
            __builder.AddAttribute(27, "id", $"{Id}-chevron-right");
            __builder.AddAttribute(28, "type", "button");
            __builder.AddAttribute(29, "class", "venus-toolbar-chevron venus-toolbar-chevron-right");
            __builder.AddAttribute(30, "aria-label", Localizer["MenuToolbar.ScrollRight"]);
            __builder.AddAttribute(31, "tabindex", "-1");
            __builder.AddMarkupContent(32, "<i class=\"fa-solid fa-chevron-right\"></i>");
            __builder.CloseElement();
            __builder.CloseElement();
            return;
        }

        // Precedence is Vertical, then AllowWrap, then UseScrolling. The scrolling option here is
        // reached only when Id is empty, which gives a scrollable row without fades or chevrons.
        var layoutClass = Vertical ? "flex-col h-full"
            : AllowWrap ? "flex-wrap w-full"
            : UseScrolling ? "overflow-x-scroll overflow-y-hidden venus-toolbar-scrollable w-full"
            : "overflow-hidden w-full";
        __builder.OpenElement(33, "div");
        __builder.AddAttribute(34, "id", Id);
        // In vertical layout items-center is left out so children stretch to the column width.
        __builder.AddAttribute(35, "class", $"flex {layoutClass} {(Vertical ? "" : "items-center")} {_effectiveGapClass}");
        if (GroupButtons)
        {
            __builder.AddContent(36, RenderGroupedButtons());
        }
        else
        {
            __builder.AddContent(37, RenderUngroupedButtons());
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Public method to hide all menus
    /// </summary>
    public void HideMenus()
    {
        foreach (var button in _commandButtons.Values)
        {
            // Captured references may be null, so each one is checked.
            button?.HideMenu();
        }
    }

    /// <summary>
    /// This runs once per component instance, before the first render captures any references.
    /// </summary>
    protected override void OnInitialized()
    {
        // Clear button references
        _commandButtons.Clear();
        _buttonCounter = 0;
    }

    private bool _overflowMaskSetUp;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // References to buttons that are no longer rendered (disposed) are dropped.
        foreach (var key in _commandButtons.Where(b => b.Value.IsDisposed).Select(b => b.Key).ToList())
            _commandButtons.Remove(key);
        // The mask follows parameter changes. It is set up when the scroll wrapper appears and
        // disposed when it goes away, so toggling UseScrolling, AllowWrap, Vertical or Id keeps
        // the JS side in step.
        var shouldHaveMask = _useScrollWrapper && !string.IsNullOrEmpty(Id);
        if (shouldHaveMask && !_overflowMaskSetUp)
        {
            // The flag is set before the await, so a render that completes during the JS call does
            // not start a second setup.
            _overflowMaskSetUp = true;
            await VenusJS.VenusUtilsInvokeVoidAsync("setupToolbarOverflowMask", Id);
        }
        else if (!shouldHaveMask && _overflowMaskSetUp)
        {
            _overflowMaskSetUp = false;
            await VenusJS.VenusUtilsInvokeVoidAsync("disposeToolbarOverflowMask", Id);
        }
    }

    public void Dispose()
    {
        // The JS-side mask is released only if OnAfterRenderAsync set it up.
        if (_overflowMaskSetUp && !string.IsNullOrEmpty(Id))
            VenusJS.VenusUtilsInvokeVoidAsync("disposeToolbarOverflowMask", Id);
    }

    /// <summary>
    /// The MenuItems parameter takes precedence over MenuData whenever it is non-null, even if it
    /// is an empty list. Otherwise the list is rebuilt from MenuData on every call, so every render
    /// works with new MenuItem objects. MenuData.Commands must be non-null whenever
    /// MenuData.MenuItems is.
    /// </summary>
    private List<MenuItem> GetMenuItems()
    {
        // If MenuItems parameter is set, use it directly
        if (MenuItems != null)
        {
            return MenuItems;
        }

        // Otherwise, derive from MenuData
        if (MenuData?.MenuItems != null)
        {
            var menuItems = new List<MenuItem>();

            foreach (var menuItemDefinition in MenuData.MenuItems)
            {
                CommandBase command = null;
                RenderFragment customRenderFragment = null;

                // Handle custom components first
                if (!MenuData.Commands.TryGetValue(menuItemDefinition.Id, out command))
                {
                    // Check if this is a separator
                    if (menuItemDefinition.Id == "-----")
                    {
                        menuItems.Add(MenuItem.Separator);
                        continue;
                    }

                    // Check if this is a spacer
                    if (menuItemDefinition.Id == "*****")
                    {
                        menuItems.Add(MenuItem.Spacer);
                        continue;
                    }

                    if (menuItemDefinition.Id.StartsWith("Label:"))
                    {
                        // For example, "Label:Font" gives a label item for "Font"; the render
                        // paths add the ":" after the localized text.
                        var label = menuItemDefinition.Id.Substring("Label:".Length);
                        menuItems.Add(MenuItem.CreateLabel(label));
                        continue;
                    }

                    // Only IDs with no command and no marker get here. If the function is unset or
                    // returns null, the item is silently dropped.
                    customRenderFragment = GetCustomRenderFragmentFunc?.Invoke(menuItemDefinition.Id);
                    if (customRenderFragment == null)
                        continue; // Skip unknown item IDs
                }
                else
                {
                    // Command exists in dictionary
                    // First, check if command has a fixed RenderFragmentId for toolbar
                    var fragmentId = command.GetToolbarRenderFragmentId();
                    // A command that names a toolbar fragment is replaced by that fragment. If the
                    // lookup yields null, the command still renders as a normal button, because
                    // the command itself is non-null.
                    if (fragmentId != null)
                    {
                        // Command provides a fixed fragment ID, get it from GetCustomRenderFragmentFunc
                        customRenderFragment = GetCustomRenderFragmentFunc?.Invoke(fragmentId);
                    }
                }

                // Add the menu item if we have either a command or a custom fragment
                if (command != null || customRenderFragment != null)
                {
                    // Check if this is a command folder
                    var isFolder = menuItemDefinition.SubItems != null && menuItemDefinition.SubItems.Length > 0;

                    // The shortcut is looked up by command Id, so fragment-only items always get a
                    // null shortcut.
                    var menuItem = new MenuItem(isFolder ? MenuItem.MenuItemType.Submenu : MenuItem.MenuItemType.Command, "", command, OnMenuItemClickedAsync, customRenderFragment)
                    {
                        SubmenuDefinition = isFolder ? menuItemDefinition.SubItems.ToList() : null,
                        Shortcut = GetShortcutForCommand(command?.Id),
                        ShowLabel = menuItemDefinition.ShowLabel
                    };
                    // For custom fragments without commands, store the ID in StringContent
                    if (customRenderFragment != null && command == null)
                    {
                        menuItem.StringContent = menuItemDefinition.Id;
                    }
                    menuItems.Add(menuItem);
                }
            }

            return menuItems;
        }

        // Return empty list if no MenuData
        return new List<MenuItem>();
    }

    /// <summary>
    /// Separators are drawn only between visible content. Starting with previousWasSeparator true
    /// suppresses leading separators, and a spacer also resets it to true, so a separator right
    /// after a spacer is dropped. For example, [-, A, -, -, B, -, *, C] renders A | B, then the
    /// spacer, then C.
    /// </summary>
    private RenderFragment RenderUngroupedButtons() => (__builder2) =>
    {
        // Track whether the last rendered element was a separator,
        // so we can avoid showing multiple consecutive separators.
        var previousWasSeparator = true;

        var menuItems = GetMenuItems();
        for (int i = 0; i < menuItems.Count; i++)
        {
            var menuItem = menuItems[i];
            // Items without a command, such as custom fragments, count as visible. Structural
            // items are always handled, whatever any command says.
            var isVisible = menuItem.IsSeparator ||
                            menuItem.IsSpacer ||
                            menuItem.IsLabel ||
                            (menuItem.Command?.IsVisibleForToolbar() ?? true);

            if (menuItem.IsLabel)
            {
                // Render a small label (e.g. "Font:") for the controls that follow
                previousWasSeparator = false;
                __builder2.OpenElement(38, "span");
                __builder2.AddAttribute(39, "class", "text-xs text-vapp-text-dim whitespace-nowrap");
                __builder2.AddContent(40, Localizer[menuItem.StringContent]);
                __builder2.AddContent(41, ":");
                __builder2.CloseElement();
            }
            else if (menuItem.IsSpacer)
            {
                // Spacer pushes subsequent items to the right
                previousWasSeparator = true;
                __builder2.AddMarkupContent(42, "<div class=\"flex-grow pointer-events-none\"></div>");
            }
            else if (menuItem.IsSeparator)
            {
                // Only show a separator if content exists before it (previousWasSeparator is false)
                // and there are visible items after it (until a spacer or end of list).
                if (!previousWasSeparator)
                {
                    // Look ahead for non-separator visible items before a spacer
                    var hasVisibleAfter = false;
                    // The look-ahead stops at a spacer, so a separator just before a spacer or at
                    // the end of the list is not drawn. Labels and fragment-only items count as
                    // visible content here.
                    for (var j = i + 1; j < menuItems.Count; j++)
                    {
                        var next = menuItems[j];
                        if (next.IsSpacer) break;
                        if (!next.IsSeparator && (next.Command?.IsVisibleForToolbar() ?? true))
                        {
                            hasVisibleAfter = true;
                            break;
                        }
                    }

                    if (hasVisibleAfter)
                    {
                        // Setting the flag after drawing makes any directly following separator
                        // skip.
                        previousWasSeparator = true;
                        __builder2.OpenElement(43, "div");
                        __builder2.AddAttribute(44, "class", $"{ItemClass} {(Vertical ? "w-full h-px" : "h-6 w-px")} bg-vapp-border {(Vertical ? "my-2" : "mx-2")}");
                        __builder2.CloseElement();
                    }
                }
            }
            else if (isVisible)
            {
                previousWasSeparator = false;
                if (menuItem.CustomRenderFragment != null)
                {
                    // Custom render fragment
                    __builder2.AddContent(45, menuItem.CustomRenderFragment);
                }
                else if (menuItem.Command != null)
                {
                    // Regular command button - use counter for unique references
                    var buttonKey = $"button_{_buttonCounter++}";
                    __builder2.OpenElement(46, "div");
                    __builder2.AddAttribute(47, "class", ItemClass);
                    __builder2.OpenComponent<CommandButton>(48);
                    __builder2.AddComponentParameter(49, "Command", menuItem.Command);
                    __builder2.AddComponentParameter(50, "MenuData", MenuData);
                    __builder2.AddComponentParameter(51, "Shortcut", menuItem.Shortcut);
                    __builder2.AddComponentParameter(52, "SubmenuDefinition", menuItem.SubmenuDefinition);
                    __builder2.AddComponentParameter(53, "SubmenuItems", menuItem.SubmenuItems);
                    __builder2.AddComponentParameter(54, "GetCustomRenderFragmentFunc", GetCustomRenderFragmentFunc);
                    __builder2.AddComponentParameter(55, "OnMenuItemClickedAsync", OnMenuItemClickedAsync);
                    __builder2.AddComponentParameter(56, "OnMenuClosed", OnMenuClosed);
                    // A non-null per-item ShowLabel overrides the toolbar-wide ShowLabels.
                    __builder2.AddComponentParameter(57, "ShowLabel", menuItem.ShowLabel ?? ShowLabels);
                    __builder2.AddComponentParameter(58, "HideLabelAtSize", HideLabelsAtSize);
                    __builder2.AddComponentParameter(59, "TextSize", TextSize);
                    __builder2.AddComponentParameter(60, "ShowOutline", false);
                    __builder2.AddComponentParameter(61, "VerticalParent", Vertical);
                    __builder2.AddComponentParameter(62, "UseSmallButtons", UseSmallButtons);
                    __builder2.AddComponentParameter(63, "BgColorClasses", ButtonBgColorClasses);
                    __builder2.AddComponentParameter(64, "SelectedBgColorClasses", ButtonSelectedBgColorClasses);
                    __builder2.AddComponentParameter(65, "TextColorClasses", ButtonTextColorClasses);
                    __builder2.AddComponentParameter(66, "DisabledTextColorClasses", ButtonDisabledTextColorClasses);
                    __builder2.AddComponentParameter(67, "SelectedTextColorClasses", ButtonSelectedTextColorClasses);
                    __builder2.AddComponentParameter(68, "HighlightBackgroundHoverColors", ButtonHighlightBackgroundHoverColors);
                    __builder2.AddComponentReferenceCapture(69, (__value) => { _commandButtons[buttonKey] = (CommandButton)__value; });
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }
            }
        }
    };

    /// <summary>
    /// In grouped mode a separator draws nothing; it only closes the current group. Labels, spacers
    /// and ungrouped items also close it. Hidden commands are skipped before this happens, so they
    /// never split a group. For example, [A, B, -, C, *, D] renders group(A, B), group(C), the
    /// spacer, then group(D). Repeated separators cannot create empty groups because of the Count
    /// check.
    /// </summary>
    private RenderFragment RenderGroupedButtons() => (__builder2) =>
    {
        var menuItems = GetMenuItems();
        var currentGroup = new List<MenuItem>();

        foreach (var menuItem in menuItems)
        {
            // Skip invisible items
            if (!menuItem.IsSeparator && !menuItem.IsSpacer && !menuItem.IsLabel)
            {
                if (!(menuItem.Command?.IsVisibleForToolbar() ?? true))
                {
                    continue;
                }
            }

            // Render label (standalone, no border around it)
            if (menuItem.IsLabel)
            {
                // Close current group first
                if (currentGroup.Count > 0)
                {
                    RenderSingleGroup(currentGroup, ref __builder2);
                    currentGroup = new List<MenuItem>();
                }

                // Render label
                __builder2.OpenElement(129, "span");
                __builder2.AddAttribute(130, "class", "text-xs text-vapp-text-dim whitespace-nowrap");
                __builder2.AddContent(131, Localizer[menuItem.StringContent]);
                __builder2.AddContent(132, ":");
                __builder2.CloseElement();
                continue;
            }

            // Render spacer (standalone, pushes items right)
            if (menuItem.IsSpacer)
            {
                if (currentGroup.Count > 0)
                {
                    RenderSingleGroup(currentGroup, ref __builder2);
                    currentGroup = new List<MenuItem>();
                }
                __builder2.AddMarkupContent(133, "<div class=\"flex-grow pointer-events-none\"></div>");
                continue;
            }

            // Render separator (closes current group)
            if (menuItem.IsSeparator)
            {
                if (currentGroup.Count > 0)
                {
                    RenderSingleGroup(currentGroup, ref __builder2);
                    currentGroup = new List<MenuItem>();
                }
                continue;
            }

            // Check if this item should be rendered individually (not grouped)
            if (IsUngroupedItem(menuItem))
            {
                // Close current group first
                if (currentGroup.Count > 0)
                {
                    RenderSingleGroup(currentGroup, ref __builder2);
                    currentGroup = new List<MenuItem>();
                }
                // Render ungrouped button individually
                RenderUngroupedButton(menuItem, ref __builder2);
                continue;
            }

            currentGroup.Add(menuItem);
        }

        // Render remaining items
        if (currentGroup.Count > 0)
        {
            RenderSingleGroup(currentGroup, ref __builder2);
        }
    };

    /// <summary>
    /// The empty check keeps an empty ButtonGroup from being rendered.
    /// </summary>
    private void RenderSingleGroup(List<MenuItem> group, ref RenderTreeBuilder __builder2)
    {
        if (group.Count == 0) return;

        // Always use ButtonGroup for individual groups (group buttons together)
        __builder2.OpenElement(70, "div");
        __builder2.AddAttribute(71, "class", ItemClass);
        __builder2.OpenComponent<ButtonGroup>(72);
        __builder2.AddComponentParameter(73, "Vertical", Vertical);
        __builder2.AddComponentParameter(74, "UseSmallButtons", UseSmallButtons);
        // Unset colors fall back to the subtle border and divider tokens, and a null background
        // becomes "" (transparent). RoundedSize is passed through even when null.
        __builder2.AddComponentParameter(75, "BorderColor", ButtonGroupBorderColor ?? "border-vapp-border-subtle");
        __builder2.AddComponentParameter(76, "DividerColor", ButtonGroupDividerColor ?? "divide-vapp-border-subtle");
        __builder2.AddComponentParameter(77, "BackgroundColor", ButtonGroupBackgroundColor ?? "");
        __builder2.AddComponentParameter(78, "RoundedSize", ButtonGroupRoundedSize);
        // ChildContent is passed as a RenderFragment attribute. Each entry gets its own div, which
        // is made full width in vertical layout so buttons fill the column.
        __builder2.AddAttribute(79, "ChildContent", (RenderFragment)((__builder3) =>
        {
            foreach (var menuItem in group)
            {
                __builder3.OpenElement(80, "div");
                __builder3.AddAttribute(81, "class", Vertical ? "w-full" : "");
                if (menuItem.CustomRenderFragment != null)
                {
                    __builder3.AddContent(82, menuItem.CustomRenderFragment);
                }
                else if (menuItem.Command != null)
                {
                    var buttonKey = $"button_{_buttonCounter++}";
                    __builder3.OpenComponent<CommandButton>(83);
                    __builder3.AddComponentParameter(84, "Command", menuItem.Command);
                    __builder3.AddComponentParameter(85, "MenuData", MenuData);
                    __builder3.AddComponentParameter(86, "Shortcut", menuItem.Shortcut);
                    __builder3.AddComponentParameter(87, "SubmenuDefinition", menuItem.SubmenuDefinition);
                    __builder3.AddComponentParameter(88, "SubmenuItems", menuItem.SubmenuItems);
                    __builder3.AddComponentParameter(89, "GetCustomRenderFragmentFunc", GetCustomRenderFragmentFunc);
                    __builder3.AddComponentParameter(90, "OnMenuItemClickedAsync", OnMenuItemClickedAsync);
                    __builder3.AddComponentParameter(91, "OnMenuClosed", OnMenuClosed);
                    __builder3.AddComponentParameter(92, "ShowLabel", menuItem.ShowLabel ?? ShowLabels);
                    __builder3.AddComponentParameter(93, "HideLabelAtSize", HideLabelsAtSize);
                    __builder3.AddComponentParameter(94, "TextSize", TextSize);
                    __builder3.AddComponentParameter(95, "ShowOutline", false);
                    __builder3.AddComponentParameter(96, "VerticalParent", Vertical);
                    __builder3.AddComponentParameter(97, "UseSmallButtons", UseSmallButtons);
                    __builder3.AddComponentParameter(98, "SelectedBgColorClasses", ButtonSelectedBgColorClasses);
                    __builder3.AddComponentParameter(99, "TextColorClasses", ButtonTextColorClasses);
                    __builder3.AddComponentParameter(100, "DisabledTextColorClasses", ButtonDisabledTextColorClasses);
                    __builder3.AddComponentParameter(101, "SelectedTextColorClasses", ButtonSelectedTextColorClasses);
                    __builder3.AddComponentParameter(102, "HighlightBackgroundHoverColors", ButtonHighlightBackgroundHoverColors);
                    __builder3.AddComponentReferenceCapture(103, (__value) => { _commandButtons[buttonKey] = (CommandButton)__value; });
                    __builder3.CloseComponent();
                }
                __builder3.CloseElement();
            }
        }));
        __builder2.CloseComponent();
        __builder2.CloseElement();
    }

    /// <summary>
    /// This is used for items in UngroupedItemIds while grouping is on. The output matches a single
    /// ungrouped-mode button, and custom fragments are again left without the ItemClass wrapper.
    /// </summary>
    private void RenderUngroupedButton(MenuItem menuItem, ref RenderTreeBuilder __builder2)
    {
        if (menuItem.CustomRenderFragment != null)
        {
            // Custom render fragment - render as is
            __builder2.AddContent(104, menuItem.CustomRenderFragment);
        }
        else if (menuItem.Command != null)
        {
            // Regular command button - use counter for unique references
            var buttonKey = $"button_{_buttonCounter++}";
            __builder2.OpenElement(105, "div");
            __builder2.AddAttribute(106, "class", ItemClass);
            __builder2.OpenComponent<CommandButton>(107);
            __builder2.AddComponentParameter(108, "Command", menuItem.Command);
            __builder2.AddComponentParameter(109, "MenuData", MenuData);
            __builder2.AddComponentParameter(110, "Shortcut", menuItem.Shortcut);
            __builder2.AddComponentParameter(111, "SubmenuDefinition", menuItem.SubmenuDefinition);
            __builder2.AddComponentParameter(112, "SubmenuItems", menuItem.SubmenuItems);
            __builder2.AddComponentParameter(113, "GetCustomRenderFragmentFunc", GetCustomRenderFragmentFunc);
            __builder2.AddComponentParameter(114, "OnMenuItemClickedAsync", OnMenuItemClickedAsync);
            __builder2.AddComponentParameter(115, "OnMenuClosed", OnMenuClosed);
            __builder2.AddComponentParameter(116, "ShowLabel", menuItem.ShowLabel ?? ShowLabels);
            __builder2.AddComponentParameter(117, "HideLabelAtSize", HideLabelsAtSize);
            __builder2.AddComponentParameter(118, "TextSize", TextSize);
            __builder2.AddComponentParameter(119, "ShowOutline", false);
            __builder2.AddComponentParameter(120, "VerticalParent", Vertical);
            __builder2.AddComponentParameter(121, "UseSmallButtons", UseSmallButtons);
            __builder2.AddComponentParameter(122, "BgColorClasses", ButtonBgColorClasses);
            __builder2.AddComponentParameter(123, "SelectedBgColorClasses", ButtonSelectedBgColorClasses);
            __builder2.AddComponentParameter(124, "TextColorClasses", ButtonTextColorClasses);
            __builder2.AddComponentParameter(125, "DisabledTextColorClasses", ButtonDisabledTextColorClasses);
            __builder2.AddComponentParameter(126, "SelectedTextColorClasses", ButtonSelectedTextColorClasses);
            __builder2.AddComponentParameter(127, "HighlightBackgroundHoverColors", ButtonHighlightBackgroundHoverColors);
            __builder2.AddComponentReferenceCapture(128, (__value) => { _commandButtons[buttonKey] = (CommandButton)__value; });
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }
    }

    private bool IsUngroupedItem(MenuItem item)
    {
        // Items with a null or empty Id are never ungrouped. Matching uses the HashSet's own
        // comparer.
        return UngroupedItemIds != null
               && !string.IsNullOrEmpty(item.Id)
               && UngroupedItemIds.Contains(item.Id);
    }

    /// <summary>
    /// Returns the shortcut display string for the given command, using CommandShortcuts parameter or MenuData.CommandShortcuts.
    /// </summary>
    private string? GetShortcutForCommand(string? commandId)
    {
        if (string.IsNullOrEmpty(commandId))
            return null;
        // A non-null CommandShortcuts parameter replaces MenuData.CommandShortcuts entirely; the
        // two are not merged. For example, with the parameter {"Save": "Ctrl+S"}, command "Open"
        // gets null even if MenuData lists a shortcut for it.
        var dict = CommandShortcuts ?? MenuData?.CommandShortcuts;
        if (dict == null)
            return null;
        // A missing key leaves shortcut null, so no shortcut is shown.
        dict.TryGetValue(commandId, out var shortcut);
        return shortcut;
    }

    // Store references to command buttons for HideMenu functionality
    public Dictionary<string, CommandButton> _commandButtons = new();
    /// <summary>
    /// This counter is reset only in OnInitialized and keeps increasing across renders.
    /// </summary>
    private int _buttonCounter = 0;
}
