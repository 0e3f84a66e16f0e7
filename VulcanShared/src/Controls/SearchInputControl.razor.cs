/*
 * A Blazor search box that renders one of four layouts, turns the typed display text into an
 * internal query, and runs a staged search over the current brain, then other brains, then public
 * brains. Typing flows through the DisplayQueryText setter, then the SearchQueryText setter, then
 * a 150 ms query-change debouncer, then QueryChanged, then a second debouncer (300 or 600 ms), and
 * finally PerformSearchAsync. PerformSearchAsync runs on a pool thread and reports progress and
 * result batches through the DisplaySearchResults event. The same instance also handles linking
 * from a source thought, creating thoughts with a relation chosen by modifier keys or a menu,
 * inserting URLs or thought links into notes, pasted ids and pasted thoughts. Searches wait on a
 * completion source that InitializeAsync sets, and every running search registers a cancellation
 * source so that a newer query or a reset can stop it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Search;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Controls;
using Venus.Controls.Menu;
using Venus.Model;
using Venus.Services;
using VulcanShared.Control;
using VulcanShared.Model;

namespace VulcanShared.Controls;

#pragma warning disable CA1416 // This call site is reachable on all platforms. '...' is unsupported on: ...
/// <summary>
/// The component registers itself with the cascaded SearchInputLocator during initialization and
/// removes itself in Dispose. Dispose also stops index polling, detaches the container event,
/// disposes both debouncers and unregisters the JavaScript paste handler.
/// </summary>
public class SearchInputControl : Venus.VenusComponentBase, IDisposable
#pragma warning restore CA1416 // This call site is reachable on all platforms. '...' is unsupported on: ...
{
    //
    // Static
    //

    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.SearchInputControl");

    //
    // Parameters
    //

    [CascadingParameter(Name = "DekuContainerId")]
    public Guid ParentContainerId { get; set; } = Guid.Empty;

    /// <summary>
    /// The same id is passed to every JavaScript helper this class calls (paste handler
    /// registration, keyboard navigation listener, focus, unfocus and the backspace cursor
    /// snapshot), so it has to name the rendered input element for all of them.
    /// </summary>
    [Parameter]
    public string SearchInputId { get; set; } = "searchInputControl";

    /// <summary>
    /// Together with InteractionContext.CanWrite, this gates every create, insert-link and
    /// update-link button in the toolbar, drawer and thought-selector layouts; the BrainBox layout
    /// renders no buttons at all.
    /// </summary>
    [Parameter]
    public bool AllowCreation { get; set; } = true;

    /// <summary>
    /// Appended after the width class from SearchInputWidth in the ContainerClass of every layout,
    /// so it caps whichever width that property picks.
    /// </summary>
    [Parameter]
    public string SearchInputMaxWidthClasses { get; set; } = "max-w-[35rem]";


    //
    // Public Properties
    //

    public Guid ContainerId { get; private set; } = Guid.NewGuid();
    
    /// <summary>
    /// Completed once, at the end of InitializeAsync. PerformSearchAsync awaits it, so a search
    /// triggered before initialization finishes waits until _allBrains and the status tracker are
    /// in place.
    /// </summary>
    private readonly TaskCompletionSource<bool> _initializationCompletionSource = new();


    //
    // Private Properties
    //
    
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _searchCancellationTokens =
        new();

    /// <summary>
    /// Text as shown in the input, possibly containing typed filter labels; change it only through
    /// DisplayQueryText so that SearchQueryText is derived again.
    /// </summary>
    private string _displayQueryText = "";

    /// <summary>
    /// The converted query that is actually handed to the searcher; set through SearchQueryText,
    /// whose setter drives the debounced search pipeline.
    /// </summary>
    private string _searchQueryText = "";
    
    /// <summary>
    /// Relation used by every create button and by result linking. Modifier keys, the
    /// LinkDirectionSelector and StartLinking set it; StopLinking and a dismissing ResetAsync put
    /// it back to Child.
    /// </summary>
    private LinkRelation _linkRelation = LinkRelation.Child;
    
    /// <summary>
    /// Snapshot taken in OnParametersSetAsync. OnAfterRenderAsync compares it with _linkRelation to
    /// refresh the placeholder once per relation change and then brings the two back in step.
    /// </summary>
    private LinkRelation _prevLinkRelation = LinkRelation.Child;
    
    /// <summary>
    /// Filled in InitializeAsync. Each item's id string is matched by the switch in
    /// CreateThoughtMenuItemClickedAsync, so the two lists must use the same spellings.
    /// </summary>
    private List<MenuItem> _createThoughtMenuItems = new List<MenuItem>();
    
    
    //
    // Services
    //

    [Inject]
    private WelreLio.Client.TabState TabState { get; set; }
    
    /// <summary>
    /// Told in SetIsSearching whether the search UI is showing, each time the searching state
    /// actually flips.
    /// </summary>
    [Inject]
    private FocusManager FocusManager { get; set; }
    
    [Inject]
    private IAppStateManager AppStateManager { get; set; }

    /// <summary>
    /// Current is used in drawer mode to create thoughts and hide drawers, and to show the upgrade
    /// message when linking a search result hits a resource limit.
    /// </summary>
    [Inject]
    private PageContainerLocator PageContainerLocator { get; set; }

    [Inject]
    private IDependencyResolver DependencyResolver { get; set; }
    
    /// <summary>
    /// Decides in InitializeAsync whether the shared SearchStatusTracker is resolved at all; on
    /// other platforms _searchStatusTracker stays null.
    /// </summary>
    [Inject]
    private BackendPlatformInfo BackendPlatformInfo { get; set; }

    [Inject]
    private WelreLio.Client.Model.ActivityLogging.IActivityLogger ActivityLogger { get; set; }

    [Inject]
    private BrainProvider BrainProvider { get; set; }

    /// <summary>
    /// Supplies the three staged searches and the two index status checks used for the warming-up
    /// and updating flags.
    /// </summary>
    [Inject]
    private ISearcher Searcher { get; set; }

    [Inject]
    private VulcanJS VulcanJS { get; set; }

    [Inject]
    private VenusSession VenusSession { get; set; }

    [Inject]
    private VenusJS VenusJS { get; set; }

    [Inject]
    private ILocalizer Localizer { get; set; }

    [Inject]
    private NavigationManager NavigationManager { get; set; }

    [Inject]
    private VulcanClientInfo ClientInfo { get; set; }

    //
    // Build Render
    //
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Exactly one of the four layout fragments is emitted. An InputMode value outside these
        // four renders nothing, and each case has its own sequence number, so switching modes
        // replaces the subtree instead of diffing it.
        switch (InputMode)
        {
            case SearchInputMode.Toolbar:
                builder.AddContent(0, RenderToolbarMode);
                break;
            case SearchInputMode.Drawer:
                builder.AddContent(1, RenderDrawerMode);
                break;
            case SearchInputMode.ThoughtSelector:
                builder.AddContent(2, RenderThoughtSelectorMode);
                break;
            case SearchInputMode.BrainBox:
                builder.AddContent(3, RenderBrainBoxMode);
                break;
        }
    }
    
    //
    // RenderToolbarMode
    //
    RenderFragment RenderToolbarMode => builder =>
    {
        // Toolbar layout: an outer flex row that holds the input wrapper and, while searching with
        // write access, the create button and the modifier-key hint.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "relative flex items-center gap-2");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", SearchInputWrapperClasses);

        builder.OpenComponent<VenusInput>(8);
        builder.AddComponentParameter(9, "Id", SearchInputId);
        builder.AddComponentParameter(10, "ContainerId", ContainerId.ToString());
        builder.AddComponentParameter(11, "Placeholder", PlaceholderText);
        builder.AddComponentParameter(12, "FAIcon", "magnifying-glass");
        builder.AddComponentParameter(13, "Spellcheck", ClientInfo.UserSettings.EnableSpellcheck);
        // The width class depends on the searching state. In toolbar mode the idle input is
        // "w-full relative" inside a 150px wrapper, and while searching it is "w-[275px] z-50"
        // inside a wrapper with no fixed width.
        builder.AddComponentParameter(14, "ContainerClass", "shrink-0 " + SearchInputWidth + " " + SearchInputMaxWidthClasses);
        // Holds the width transition set by SetSearchInputTransitionClasses; it becomes empty
        // again about 250 ms after the search UI collapses.
        builder.AddComponentParameter(15, "ContainerStyle", _searchInputTransitionStyles);
        // A non-empty style is returned only while the input has focus, no search is showing, and
        // the layout is the toolbar.
        builder.AddComponentParameter(16, "InputStyle", GetCursorCaretStyle());
        builder.AddComponentParameter(17, "OnFocus", EventCallback.Factory.Create(this, HandleInputFocusAsync));
        builder.AddComponentParameter(18, "OnBlur", EventCallback.Factory.Create(this, HandleInputBlurAsync));
        builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSearchInputClickedAsync));
        builder.AddComponentParameter(20, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));
        builder.AddComponentParameter(21, "OnKeyUp", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyUpAsync));
        builder.AddComponentParameter(22, "StopClickPropagation", true);
        builder.AddComponentParameter(23, "ShowRightSeparator", false);
        // Value is bound to DisplayQueryText, and ValueChanged goes through InputValueChanged, so
        // every edit passes the setter that derives SearchQueryText and starts the debounced
        // search.
        builder.AddComponentParameter(24, "Value", DisplayQueryText);
        builder.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<string>(this, InputValueChanged));
        // Every layout captures into the same field. FocusAsync and SetSelectionRangeAsync use it,
        // so it is null until the input has rendered once.
        builder.AddComponentReferenceCapture(26, reference => _venusInput = (VenusInput)reference);
        builder.CloseComponent();

        // The create button appears only while searching, with write access and AllowCreation. Its
        // label follows the modifier keys through GetLinkRelationString, and on blank text it is
        // disabled, unlabelled and not keyboard-selectable.
        if (IsSearching && InteractionContext.CanWrite && AllowCreation)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "flex flex-row place-items-center gap-2 ml-2 mr-[1px] z-50");

            builder.OpenComponent<CompactButton>(29);
            builder.AddComponentParameter(30, "Label", GetLinkRelationString());
            builder.AddComponentParameter(31, "GapClasses", "");
            builder.AddComponentParameter(32, "ShowLabel", !string.IsNullOrWhiteSpace(DisplayQueryText));
            builder.AddComponentParameter(33, "TextSize", "sm");
            builder.AddComponentParameter(34, "LeftAlign", true);
            builder.AddComponentParameter(35, "HeightClass", "h-6");
            builder.AddComponentParameter(36, "YPadding", 0.0);
            builder.AddComponentParameter(37, "IsMenuButton", true);
            // The SearchQueryText setter focuses the element with id "create-thought" after each
            // non-blank change, so this id has to stay in step with that call.
            builder.AddComponentParameter(38, "IsKeyboardSelectable", !string.IsNullOrWhiteSpace(DisplayQueryText));
            builder.AddComponentParameter(39, "KeyboardSelectableId", "create-thought");
            builder.AddComponentParameter(40, "FAIcon", "plus");
            builder.AddComponentParameter(41, "ShowOutline", true);
            builder.AddComponentParameter(42, "Disabled", string.IsNullOrWhiteSpace(DisplayQueryText));
            // The lambda reads _linkRelation when the click happens, not when the tree is built,
            // so a relation changed by modifier keys after rendering is still honored.
            builder.AddComponentParameter(43, "OnClickCallback",
                EventCallback.Factory.Create(this, async () => await CreateThoughtButtonClickedAsync(_linkRelation)));
            builder.AddComponentParameter(44, "Class", IsRightAligned ? "w-36" : "");
            builder.CloseComponent();

            // The modifier-key hint is hidden when right-aligned, on blank text, and when a note
            // link is being edited with text that IsValidURL accepts, because in that case the
            // input holds a URL rather than a thought name.
            if (!IsRightAligned && !string.IsNullOrWhiteSpace(DisplayQueryText) &&
                (!IsForLinkInNote || !WelreLio.Sys.Utils.IsValidURL(DisplayQueryText, false)))
            {
                builder.OpenElement(45, "span");
                builder.AddAttribute(46, "class", "text-xs text-vapp-text-dim opacity-50 whitespace-nowrap");
                builder.AddContent(47, Localizer["SearchInput.ModifierKeysHint"]);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    };

    //
    // RenderDrawerMode
    //
    RenderFragment RenderDrawerMode => builder =>
    {
        // Drawer layout: a close button, the input, then at most one action control, with the link
        // direction selector on a row below while linking.
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "relative flex items-center gap-2 w-full");

        builder.OpenComponent<CompactButton>(51);
        builder.AddComponentParameter(52, "Label", Localizer["Button.Close"]);
        builder.AddComponentParameter(53, "FAIcon", "close");
        builder.AddComponentParameter(54, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
        builder.AddComponentParameter(55, "OnClickCallback", EventCallback.Factory.Create(this, () =>
        {
            // The null-conditional call makes the close button a no-op when no page container is
            // current.
            PageContainerLocator.Current?.HideDrawers();
            return Task.CompletedTask;
        }));
        builder.CloseComponent();

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "flex-grow");

        builder.OpenComponent<VenusInput>(59);
        builder.AddComponentParameter(60, "Id", SearchInputId);
        builder.AddComponentParameter(61, "ContainerId", ContainerId.ToString());
        builder.AddComponentParameter(62, "Placeholder", PlaceholderText);
        builder.AddComponentParameter(63, "Spellcheck", ClientInfo.UserSettings.EnableSpellcheck);
        builder.AddComponentParameter(64, "ContainerClass", "shrink-0 " + SearchInputWidth + " " + SearchInputMaxWidthClasses);
        builder.AddComponentParameter(65, "InputClass", "px-1 py-0");
        builder.AddComponentParameter(66, "OnFocus", EventCallback.Factory.Create(this, HandleInputFocusAsync));
        builder.AddComponentParameter(67, "OnBlur", EventCallback.Factory.Create(this, HandleInputBlurAsync));
        builder.AddComponentParameter(68, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSearchInputClickedAsync));
        builder.AddComponentParameter(69, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));
        builder.AddComponentParameter(70, "OnKeyUp", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyUpAsync));
        builder.AddComponentParameter(71, "StopClickPropagation", true);
        builder.AddComponentParameter(72, "ShowRightSeparator", false);
        builder.AddComponentParameter(73, "Value", DisplayQueryText);
        builder.AddComponentParameter(74, "ValueChanged", EventCallback.Factory.Create<string>(this, InputValueChanged));
        builder.AddComponentReferenceCapture(75, reference => _venusInput = (VenusInput)reference);
        builder.CloseComponent();

        builder.CloseElement();

        // Action choice, in priority order: while linking, a direct create button with the current
        // relation; for a note link whose text is a valid URL, an update or insert button;
        // otherwise a menu offering the four relations. Unlike the toolbar, this is not gated on
        // IsSearching.
        if (InteractionContext.CanWrite && AllowCreation)
        {
            if (_isLinking)
            {
                // IsLinking.
                builder.OpenComponent<CompactButton>(76);
                builder.AddComponentParameter(77, "Label", Localizer["SearchInput.Create"]);
                builder.AddComponentParameter(78, "ShowLabel", true);
                builder.AddComponentParameter(79, "HideLabelAtSize", "");
                builder.AddComponentParameter(80, "ShowOutline", true);
                builder.AddComponentParameter(81, "YPadding", 0.825);
                builder.AddComponentParameter(82, "SelectedYPadding", 0.825);
                builder.AddComponentParameter(83, "IsMenuButton", true);
                builder.AddComponentParameter(84, "FAIcon", "plus");
                builder.AddComponentParameter(85, "OnClickCallback",
                    EventCallback.Factory.Create(this, async () => await CreateThoughtButtonClickedAsync(_linkRelation)));
                builder.AddComponentParameter(86, "Disabled", string.IsNullOrWhiteSpace(DisplayQueryText));
                builder.CloseComponent();
            }
            else if (IsForLinkInNote && WelreLio.Sys.Utils.IsValidURL(DisplayQueryText, false))
            {
                // The choice between update and insert follows IsUpdatingExistingText. Both
                // buttons pass the raw DisplayQueryText rather than the converted query, and both
                // are disabled on blank text.
                if (IsUpdatingExistingText)
                {
                    builder.OpenElement(87, "div");
                    builder.AddAttribute(88, "class", "whitespace-nowrap");
                    builder.OpenComponent<CompactButton>(89);
                    builder.AddComponentParameter(90, "Label", Localizer["SearchInput.UpdateLink"]);
                    builder.AddComponentParameter(91, "ShowLabel", true);
                    builder.AddComponentParameter(92, "HideLabelAtSize", "");
                    builder.AddComponentParameter(93, "ShowOutline", true);
                    builder.AddComponentParameter(94, "YPadding", 0.825);
                    builder.AddComponentParameter(95, "SelectedYPadding", 0.825);
                    builder.AddComponentParameter(96, "IsMenuButton", true);
                    builder.AddComponentParameter(97, "FAIcon", "message-pen");
                    builder.AddComponentParameter(98, "OnClickCallback",
                        EventCallback.Factory.Create(this, async () => await UpdateUrlLinkInNoteAsync(DisplayQueryText)));
                    builder.AddComponentParameter(99, "Disabled", string.IsNullOrWhiteSpace(DisplayQueryText));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(100, "div");
                    builder.AddAttribute(101, "class", "whitespace-nowrap");
                    builder.OpenComponent<CompactButton>(102);
                    builder.AddComponentParameter(103, "Label", Localizer["SearchInput.InsertLink"]);
                    builder.AddComponentParameter(104, "ShowLabel", true);
                    builder.AddComponentParameter(105, "HideLabelAtSize", "");
                    builder.AddComponentParameter(106, "ShowOutline", true);
                    builder.AddComponentParameter(107, "YPadding", 0.825);
                    builder.AddComponentParameter(108, "SelectedYPadding", 0.825);
                    builder.AddComponentParameter(109, "IsMenuButton", true);
                    builder.AddComponentParameter(110, "FAIcon", "arrow-down-to-dotted-line");
                    builder.AddComponentParameter(111, "OnClickCallback",
                        EventCallback.Factory.Create(this, async () => await InsertUrlLinkInNoteAsync(DisplayQueryText)));
                    builder.AddComponentParameter(112, "Disabled", string.IsNullOrWhiteSpace(DisplayQueryText));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
            }
            else
            {
                // Menu trigger for creation. It is disabled while the text is blank; the chosen
                // item's id goes to CreateThoughtMenuItemClickedAsync, which works out the
                // relation and the source thought.
                builder.OpenComponent<MenuControl>(113);
                builder.AddComponentParameter(114, "ButtonAnchorPoint", AnchorPoint.TopLeft);
                builder.AddComponentParameter(115, "MenuAnchorPoint", AnchorPoint.BottomLeft);
                builder.AddComponentParameter(116, "DisableMenu", string.IsNullOrWhiteSpace(DisplayQueryText));
                builder.AddComponentParameter(117, "ButtonFragment", (RenderFragment)(buttonBuilder =>
                {
                    buttonBuilder.OpenComponent<CompactButton>(118);
                    buttonBuilder.AddComponentParameter(119, "Label", Localizer["SearchInput.Create"]);
                    buttonBuilder.AddComponentParameter(120, "IsKeyboardSelectable", true);
                    buttonBuilder.AddComponentParameter(121, "KeyboardSelectableId", "create-thought");
                    buttonBuilder.AddComponentParameter(122, "IsMenuButton", true);
                    buttonBuilder.AddComponentParameter(123, "FAIcon", "plus");
                    buttonBuilder.AddComponentParameter(124, "ShowLabel", true);
                    buttonBuilder.AddComponentParameter(125, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
                    buttonBuilder.AddComponentParameter(126, "SelectedBgColorClasses", "bg-vapp-btn-active");
                    buttonBuilder.AddComponentParameter(127, "SelectedTextColorClasses", "text-vapp-text-on-accent");
                    buttonBuilder.AddComponentParameter(128, "OutlineColors", "outline-vapp-border");
                    buttonBuilder.AddComponentParameter(129, "HideLabelAtSize", "");
                    buttonBuilder.AddComponentParameter(130, "ShowOutline", true);
                    buttonBuilder.AddComponentParameter(131, "YPadding", 0.825);
                    buttonBuilder.AddComponentParameter(132, "SelectedYPadding", 0.825);
                    buttonBuilder.CloseComponent();
                }));
                builder.AddComponentParameter(133, "MenuFragment", (RenderFragment)(menuBuilder =>
                {
                    menuBuilder.OpenComponent<MenuListControl>(134);
                    menuBuilder.AddComponentParameter(135, "MenuItems", _createThoughtMenuItems);
                    menuBuilder.AddComponentParameter(136, "OnMenuItemClickedAsync",
                        new Func<string, Task>(CreateThoughtMenuItemClickedAsync));
                    menuBuilder.AddComponentParameter(137, "Width", "7rem");
                    menuBuilder.CloseComponent();
                }));
                // The captured menu lets ActivateCreateButtonAsync open it and lets SetIsSearching
                // and CreateThoughtMenuItemClickedAsync close it. It stays unset when this branch
                // is never rendered, which is why those callers use the null-conditional operator.
                builder.AddComponentReferenceCapture(138, reference => _createThoughtMenu = (MenuControl)reference);
                builder.CloseComponent();
            }
        }

        builder.CloseElement();

        // While linking, this selector is what changes the relation, because UpdateLinkRelation
        // returns early when linking. Its change callback is SetLinkRelation, which stores the
        // value and re-renders.
        if (_isLinking && InteractionContext.CanWrite && AllowCreation)
        {
            builder.OpenComponent<LinkDirectionSelector>(139);
            builder.AddComponentParameter(140, "MarginClasses", "mt-2 mx-4");
            builder.AddComponentParameter(141, "IsLinking", _isLinking);
            builder.AddComponentParameter(142, "LinkRelation", _linkRelation);
            builder.AddComponentParameter(143, "IsInsideDrawer", true);
            builder.AddComponentParameter(144, "LinkRelationChanged", new Action<LinkRelation>(SetLinkRelation));
            builder.CloseComponent();
        }
    };
    
    //
    // RenderThoughtSelectorMode
    //
    RenderFragment RenderThoughtSelectorMode => builder =>
    {
        // Thought-selector layout: the input fills the row, shows the selected chips on its left,
        // and places its action button inside itself through RightButtonFragment.
        builder.OpenElement(145, "div");
        builder.AddAttribute(146, "class", "relative flex items-center gap-2 flex-grow min-w-0");

        builder.OpenElement(147, "div");
        builder.AddAttribute(148, "class", "flex-grow min-w-0");

        builder.OpenComponent<VenusInput>(149);
        builder.AddComponentParameter(150, "Id", SearchInputId);
        builder.AddComponentParameter(151, "ContainerId", ContainerId.ToString());
        builder.AddComponentParameter(152, "Placeholder", PlaceholderText);
        builder.AddComponentParameter(153, "Spellcheck", ClientInfo.UserSettings.EnableSpellcheck);
        builder.AddComponentParameter(154, "ContainerClass", "shrink-0 " + SearchInputWidth + " " + SearchInputMaxWidthClasses);
        // With chips present the input centers its items, so the chips and text line up; without
        // chips it stretches.
        builder.AddComponentParameter(155, "AlignClass", SelectedChipsFragment != null ? "items-center" : "items-stretch");
        builder.AddComponentParameter(156, "LeftFragment", SelectedChipsFragment);
        builder.AddComponentParameter(157, "OnFocus", EventCallback.Factory.Create(this, HandleInputFocusAsync));
        builder.AddComponentParameter(158, "OnBlur", EventCallback.Factory.Create(this, HandleInputBlurAsync));
        builder.AddComponentParameter(159, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSearchInputClickedAsync));
        builder.AddComponentParameter(160, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));
        builder.AddComponentParameter(161, "OnKeyUp", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyUpAsync));
        builder.AddComponentParameter(162, "StopClickPropagation", true);
        builder.AddComponentParameter(163, "ShowRightSeparator", false);
        builder.AddComponentParameter(164, "Value", DisplayQueryText);
        builder.AddComponentParameter(165, "ValueChanged", EventCallback.Factory.Create<string>(this, InputValueChanged));
        builder.AddComponentParameter(166, "RightButtonFragment", (RenderFragment)(rightBuilder =>
        {
            // Here the buttons also appear when selections are pending but no text is typed. This
            // layout has no menu fallback: when neither linking nor a note URL applies, the right
            // side stays empty.
            if ((IsSearching || HasPendingSelections)
                && InteractionContext.CanWrite && AllowCreation)
            {
                if (_isLinking)
                {
                    // For example, blank text with HasPendingSelections true enables the button
                    // and makes it keyboard-selectable, while whitespace-only text with no pending
                    // selections disables it.
                    var hasTextOrSelections = !string.IsNullOrWhiteSpace(DisplayQueryText) || HasPendingSelections;
                    rightBuilder.OpenComponent<CompactButton>(167);
                    rightBuilder.AddComponentParameter(168, "Label", GetLinkRelationString());
                    rightBuilder.AddComponentParameter(169, "Tooltip", PrimaryActionTooltip);
                    rightBuilder.AddComponentParameter(170, "FAIcon", "plus");
                    rightBuilder.AddComponentParameter(171, "HeightClass", "h-full");
                    rightBuilder.AddComponentParameter(172, "YPadding", 0.0);
                    rightBuilder.AddComponentParameter(173, "RoundedClass", "rounded-none");
                    rightBuilder.AddComponentParameter(174, "IsKeyboardSelectable", hasTextOrSelections);
                    rightBuilder.AddComponentParameter(175, "KeyboardSelectableId", "create-thought");
                    rightBuilder.AddComponentParameter(176, "ShowOutline", true);
                    rightBuilder.AddComponentParameter(177, "Disabled", !hasTextOrSelections);
                    rightBuilder.AddComponentParameter(178, "OnClickCallback",
                        EventCallback.Factory.Create(this, async () => await CreateThoughtButtonClickedAsync(_linkRelation)));
                    rightBuilder.CloseComponent();
                }
                else if (IsForLinkInNote && WelreLio.Sys.Utils.IsValidURL(DisplayQueryText, false))
                {
                    if (IsUpdatingExistingText)
                    {
                        rightBuilder.OpenComponent<CompactButton>(179);
                        rightBuilder.AddComponentParameter(180, "Label", Localizer["SearchInput.UpdateLink"]);
                        rightBuilder.AddComponentParameter(181, "FAIcon", "plus");
                        rightBuilder.AddComponentParameter(182, "HeightClass", "h-full");
                        rightBuilder.AddComponentParameter(183, "YPadding", 0.0);
                        rightBuilder.AddComponentParameter(184, "RoundedClass", "rounded-none");
                        rightBuilder.AddComponentParameter(185, "IsKeyboardSelectable", !string.IsNullOrWhiteSpace(DisplayQueryText));
                        rightBuilder.AddComponentParameter(186, "KeyboardSelectableId", "create-thought");
                        rightBuilder.AddComponentParameter(187, "ShowOutline", true);
                        rightBuilder.AddComponentParameter(188, "Disabled", string.IsNullOrWhiteSpace(DisplayQueryText));
                        rightBuilder.AddComponentParameter(189, "OnClickCallback",
                            EventCallback.Factory.Create(this, async () => await UpdateUrlLinkInNoteAsync(DisplayQueryText)));
                        rightBuilder.CloseComponent();
                    }
                    else
                    {
                        rightBuilder.OpenComponent<CompactButton>(190);
                        rightBuilder.AddComponentParameter(191, "Label", Localizer["SearchInput.InsertLink"]);
                        rightBuilder.AddComponentParameter(192, "FAIcon", "plus");
                        rightBuilder.AddComponentParameter(193, "HeightClass", "h-full");
                        rightBuilder.AddComponentParameter(194, "YPadding", 0.0);
                        rightBuilder.AddComponentParameter(195, "RoundedClass", "rounded-none");
                        rightBuilder.AddComponentParameter(196, "IsKeyboardSelectable", !string.IsNullOrWhiteSpace(DisplayQueryText));
                        rightBuilder.AddComponentParameter(197, "KeyboardSelectableId", "create-thought");
                        rightBuilder.AddComponentParameter(198, "ShowOutline", true);
                        rightBuilder.AddComponentParameter(199, "Disabled", string.IsNullOrWhiteSpace(DisplayQueryText));
                        rightBuilder.AddComponentParameter(200, "OnClickCallback",
                            EventCallback.Factory.Create(this, async () => await InsertUrlLinkInNoteAsync(DisplayQueryText)));
                        rightBuilder.CloseComponent();
                    }
                }
            }
        }));
        builder.AddComponentReferenceCapture(201, reference => _venusInput = (VenusInput)reference);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    };
    
    //
    // RenderBrainBoxMode
    //
    RenderFragment RenderBrainBoxMode => builder =>
    {
        // BrainBox layout: the input only, with no buttons whatever the write access or
        // AllowCreation, so Enter and other keys act only through the parent's callbacks.
        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "relative flex items-center gap-2");

        builder.OpenElement(204, "div");
        builder.AddAttribute(205, "class", "flex-grow");

        builder.OpenComponent<VenusInput>(206);
        builder.AddComponentParameter(207, "Id", SearchInputId);
        builder.AddComponentParameter(208, "ContainerId", ContainerId.ToString());
        builder.AddComponentParameter(209, "Placeholder", PlaceholderText);
        builder.AddComponentParameter(210, "Spellcheck", ClientInfo.UserSettings.EnableSpellcheck);
        builder.AddComponentParameter(211, "ContainerClass", "shrink-0 " + SearchInputWidth + " " + SearchInputMaxWidthClasses);
        builder.AddComponentParameter(212, "InputClass", "px-1 py-0");
        builder.AddComponentParameter(213, "OnFocus", EventCallback.Factory.Create(this, HandleInputFocusAsync));
        builder.AddComponentParameter(214, "OnBlur", EventCallback.Factory.Create(this, HandleInputBlurAsync));
        builder.AddComponentParameter(215, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSearchInputClickedAsync));
        builder.AddComponentParameter(216, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));
        builder.AddComponentParameter(217, "OnKeyUp", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyUpAsync));
        builder.AddComponentParameter(218, "StopClickPropagation", true);
        builder.AddComponentParameter(219, "ShowRightSeparator", false);
        builder.AddComponentParameter(220, "Value", DisplayQueryText);
        builder.AddComponentParameter(221, "ValueChanged", EventCallback.Factory.Create<string>(this, InputValueChanged));
        builder.AddComponentReferenceCapture(222, reference => _venusInput = (VenusInput)reference);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    };
    
    //
    // Parameters
    //
    
    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; }
    
    /// <summary>
    /// InitializeAsync, HandleContainerActivated and Dispose call this locator without a null
    /// check, so the component must sit inside a provider of this cascading value.
    /// </summary>
    [CascadingParameter]
    public SearchInputLocator SearchInputLocator { get; set; }
    
    /// <summary>
    /// When set, this replaces the cascaded InteractionContext.BrainContext for everything the
    /// BrainContext property feeds: searches, placeholder, links and pastes.
    /// </summary>
    [Parameter]
    public BrainContext BrainContextOverride { get; set; }
    
    /// <summary>
    /// Any non-null value wins over every computed placeholder, including the linking placeholder.
    /// </summary>
    [Parameter]
    public string PlaceholderOverride { get; set; }

    /// <summary>
    /// In note-link mode, a clicked result's first source id goes to the update callback when
    /// IsUpdatingExistingText is true, and to the insert callback otherwise.
    /// </summary>
    [Parameter]
    public EventCallback<Guid> InsertThoughtLinkInNoteCallback { get; set; }

    [Parameter]
    public EventCallback<Guid> UpdateThoughtLinkInNoteCallback { get; set; }
    
    [Parameter]
    public EventCallback<string> InsertUrlInNoteCallback { get; set; }

    [Parameter]
    public EventCallback<string> UpdateUrlInNoteCallback { get; set; }

    /// <summary>
    /// Read through SearchAllBrains, both in InitializeAsync to decide whether the brain list is
    /// fetched and in each search to decide whether the other-brains and public-brains stages run.
    /// </summary>
    [Parameter]
    public bool SearchCurrentBrainOnly { get; set; }
    
    [Parameter]
    public bool IsForBrainBoxDialog { get; set; }

    [Parameter]
    public Action OnSearchInputClicked { get; set; }

    [Parameter]
    public Action OnSearchResultClicked { get; set; }
    
    /// <summary>
    /// Invoked only when SetIsSearching actually changes the searching state, not on repeated calls
    /// with the same value.
    /// </summary>
    [Parameter]
    public Action OnIsSearchingChanged { get; set; }
    
    /// <summary>
    /// Invoked from QueryChanged, so it fires once per debounced burst of typing rather than on
    /// each keystroke.
    /// </summary>
    [Parameter]
    public Action OnQueryChanged { get; set; }

    [Parameter]
    public Action OnEscapeKeyPressed { get; set; }

    /// <summary>
    /// Awaited on plain Enter, and also on Ctrl+Enter or Cmd+Enter when OnPrimaryActionPressedAsync
    /// is not set.
    /// </summary>
    [Parameter]
    public Func<Task> OnEnterPressedAsync { get; set; }
    
    /// <summary>
    /// Called when the user presses Ctrl+Enter (primary action). Falls back to
    /// OnEnterPressedAsync when not set.
    /// </summary>
    [Parameter]
    public Func<Task> OnPrimaryActionPressedAsync { get; set; }

    /// <summary>
    /// Outside drawer mode, receives the source thought id and the relation. From the create button
    /// the source is _sourceThoughtId; from the menu it is the active thought, or Guid.Empty for
    /// the orphan choice.
    /// </summary>
    [Parameter]
    public Func<Guid, LinkRelation, Task> OnCreateThoughtClickedAsync { get; set; }

    [Parameter]
    public RenderFragment SelectedChipsFragment { get; set; }

    /// <summary>
    /// Lets the thought-selector layout treat chosen chips like typed text, both for showing the
    /// action button and for enabling it.
    /// </summary>
    [Parameter]
    public bool HasPendingSelections { get; set; }

    /// <summary>
    /// Awaited when Backspace is pressed with the cursor at the start of the input and nothing
    /// selected, or when the input is empty.
    /// </summary>
    [Parameter]
    public Func<Task> OnBackspaceAtStartAsync { get; set; }

    /// <summary>
    /// Awaited on every key down, after the modifier flags and relation are updated and before
    /// Escape, Backspace and Enter are handled.
    /// </summary>
    [Parameter]
    public Func<KeyboardEventArgs, Task> OnAnyKeyDownAsync { get; set; }

    [Parameter]
    public string PrimaryActionTooltip { get; set; }
    
    /// <summary>
    /// When set, this replaces ToInternalQuery in the DisplayQueryText setter; a null return is
    /// stored as an empty query.
    /// </summary>
    [Parameter]
    public Func<string, string> GetSearchQueryFromDisplayText { get; set; }

    /// <summary>
    /// Called from JavaScript through OnTabKeyPressedAsync, which is reachable only while the
    /// keyboard navigation listener that SetIsSearching attaches is active.
    /// </summary>
    [Parameter]
    public Func<Task> OnGoToNextResultTypeTabAsync { get; set; }

    [Parameter]
    public Func<Task> OnGoToPreviousResultTypeTabAsync { get; set; }

    /// <summary>
    /// Forwarded unchanged to all three search stages.
    /// </summary>
    [Parameter]
    public SearchMode SearchMode { get; set; }

    /// <summary>
    /// When true, keyboard auto-selection prefers the "Create" button over search results.
    /// </summary>
    [Parameter]
    public bool PreferCreateButtonSelection { get; set; } = false;

    /// <summary>
    /// Selects the layout in BuildRenderTree, and also decides the width classes, the caret style
    /// and drawer-specific routing of create actions.
    /// </summary>
    [Parameter]
    public SearchInputMode InputMode { get; set; }

    /// <summary>
    /// When true, the toolbar create button gets a fixed w-36 width and the modifier-key hint is
    /// hidden.
    /// </summary>
    [Parameter]
    public bool IsRightAligned { get; set; } = false;
    

    //
    // Public Properties
    //

    public bool IsInitialized { get; private set; } = false;

    /// <summary>
    /// Publicly settable, but every SetIsSearching call overwrites it with the value passed in, so
    /// the caller of SetIsSearching is what controls it.
    /// </summary>
    public bool IsForLinkInNote { get; set; }

    /// <summary>
    /// Overwritten in SetIsSearching like IsForLinkInNote. It also gates
    /// IsInputtingValidUrlForLinking, so URL detection that hides results applies only when
    /// existing text is being updated.
    /// </summary>
    public bool IsUpdatingExistingText { get; set; }
    /// <summary>
    /// Refreshed from every key down and key up in the input, and cleared by a dismissing
    /// ResetAsync.
    /// </summary>
    public bool IsShiftKeyDown { get; set; } = false;
    public bool IsCtrlKeyDown { get; set; } = false;

    /// <summary>
    /// Every use below goes through this property, so an override or a changed cascade takes effect
    /// on the next access.
    /// </summary>
    private BrainContext BrainContext => BrainContextOverride ?? InteractionContext.BrainContext;

    private bool IncludeForgottenThoughts => BrainContext.IncludeForgottenThoughts;

    private bool HidePrivateThoughts => BrainContext.ShouldHidePrivateThoughts;

    private bool IsDrawerMode => InputMode == SearchInputMode.Drawer;
    
    public bool IsSearching => _isSearching;

    /// <summary>
    /// Stage flags, set while each search stage runs. They are copied into each
    /// DisplaySearchResultsEventArgs so that listeners can show progress.
    /// </summary>
    private bool IsSearchingCurrentBrain { get; set; } = false;

    private bool IsSearchingOtherBrains { get; set; } = false;

    private bool IsSearchingPublicBrains { get; set; } = false;

    private bool IsGettingAllInBrain { get; set; } = false;

    /// <summary>
    /// Unlike the stage flags, the two index flags are not cleared by CancelSearch; only the status
    /// checks and the polling loop change them.
    /// </summary>
    private bool IsIndexWarmingUp { get; set; } = false;

    private bool IsBrainIndexUpdating { get; set; } = false;

    /// <summary>
    /// Set by OnSearchOutputTabChanged. The batch callback uses it to decide whether a batch
    /// belongs to the tab on screen and should take keyboard selection.
    /// </summary>
    private SearchResultTypeTab _searchOutputCurrentTab;

    /// <summary>
    /// A new snapshot is built on each access, so listeners see the flags and results as they are
    /// at the moment of the event. HideSearchOutput is true while an existing note link is being
    /// edited with valid URL text.
    /// </summary>
    internal DisplaySearchResultsEventArgs DisplaySearchResultsEventArgs =>
        new()
        {
            DisplayQueryText = DisplayQueryText,
            SearchQueryText = SearchQueryText,
            SearchResults = _searchResults,
            IsSearchingCurrentBrain = IsSearchingCurrentBrain,
            IsSearchingOtherBrains = IsSearchingOtherBrains,
            IsSearchingPublicBrains = IsSearchingPublicBrains,
            IsGettingAllInBrain = IsGettingAllInBrain,
            IsIndexWarmingUp = IsIndexWarmingUp,
            IsBrainIndexUpdating = IsBrainIndexUpdating,
            HideSearchOutput = IsInputtingValidUrlForLinking(DisplayQueryText),
        };

    private bool SearchAllBrains => !SearchCurrentBrainOnly;

    private string SearchInputWrapperClasses
    {
        get
        {
            // In the toolbar the wrapper is fixed at 150px while idle and drops the fixed width
            // while searching; every other layout lets it grow.
            if (InputMode == SearchInputMode.Toolbar)
            {
                return IsSearching
                    ? "h-full relative flex items-center"
                    : "w-[150px] h-full relative flex items-center";
            }

            return "flex-grow";
        }
    }

    private string SearchInputWidth
    {
        get
        {
            // For example, BrainBox inside the dialog gives "w-[60vw] sm:w-[30vw]" and BrainBox
            // elsewhere gives "w-[40vw]"; the toolbar falls to the default arm.
            return InputMode switch
            {
                SearchInputMode.ThoughtSelector => "w-full",
                SearchInputMode.Drawer => "w-[60vw]",
                SearchInputMode.BrainBox => IsForBrainBoxDialog ? "w-[60vw] sm:w-[30vw]" : "w-[40vw]",
                _ => IsSearching ? "w-[275px] z-50" : "w-full relative"
            };
        }
    }

    /// <summary>
    /// Written only by UpdatePlaceholderTextAsync and passed to the input in every layout.
    /// </summary>
    public string PlaceholderText { get; private set; }

    public string DisplayQueryText
    {
        get => _displayQueryText;
        set
        {
            var oldValue = _displayQueryText;
            // Blank-to-blank changes return early without storing anything. For example, going
            // from "" to "  " leaves _displayQueryText as "" and starts no query change.
            if (string.IsNullOrWhiteSpace(oldValue) && string.IsNullOrWhiteSpace(value))
                return;

            _displayQueryText = value;
            if (oldValue != value)
            {
                // SearchQueryText is derived again only when the text really changed, and null
                // input is treated as "" before conversion.
                SearchQueryText = GetSearchQueryFromDisplayText == null
                    ? ToInternalQuery(value ?? "")
                    : GetSearchQueryFromDisplayText(value ?? "") ?? "";
            }
        }
    }

    /// <summary>
    /// Typed filter labels ("kind:thought", "created:today", "tag:Name") as the index terms they
    /// stand for, converted as the report panel's search converts them.
    /// </summary>
    private string ToInternalQuery(string displayQueryText) =>
        new SearchQueryConverter(() => BrainContext?.BrainGraph?.ThoughtTypeTree, () => BrainContext?.BrainGraph?.LinkTypeTree.GetItems(),
            () => BrainContext?.BrainGraph?.ThoughtTagTree?.GetItems(), Localizer, () => VenusSession.CurrentLocalDateTime.Date)
            .ConvertDisplayQueryToInternalQuery(displayQueryText);

    /// <summary>
    /// Typed text. Emptied text searches nothing, so the results of the last query are cleared here.
    /// </summary>
    private void InputValueChanged(string value)
    {
        // Blank text needs this explicit clear because the SearchQueryText setter returns early on
        // an empty query, so no debounced search would run to replace the old results.
        DisplayQueryText = value;
        if (string.IsNullOrWhiteSpace(value))
            CancelSearchAndClearResults();
    }

    public string SearchQueryText
    {
        get => _searchQueryText;
        set
        {
            var oldValue = _searchQueryText;
            _searchQueryText = value;
            // The new value is stored before the check, so an empty query is still recorded, but
            // nothing else happens for an empty or unchanged query.
            if (oldValue == _searchQueryText || string.IsNullOrEmpty(_searchQueryText))
                return;

            // A pasted id navigates directly to the thought or link.
            if (!_isLinking && !IsForLinkInNote && Guid.TryParse(_searchQueryText.Trim(), out var guidId))
            {
                // Fire-and-forget, and the method returns before the usual search steps.
                // TryNavigateToGuidAsync starts the normal query flow itself when the id is not
                // found.
                _ = TryNavigateToGuidAsync(guidId);
                return;
            }

            // The first non-blank query expands the search UI without moving focus; after that the
            // state is already on and this is skipped.
            if (!_isSearching && !string.IsNullOrWhiteSpace(_searchQueryText))
                SetIsSearching(value: true, IsForLinkInNote, IsUpdatingExistingText, setFocus: false);

            // Raised at once only when the text crosses into or out of being a linkable URL, so
            // HideSearchOutput updates without waiting for the debounced search.
            if (IsInputtingValidUrlForLinking(oldValue) != IsInputtingValidUrlForLinking(_searchQueryText))
                DisplaySearchResults?.Invoke(this, DisplaySearchResultsEventArgs);

            if (!string.IsNullOrWhiteSpace(_searchQueryText))
            {
                // Queued on the renderer: render first, yield so that the render can happen, then
                // have JavaScript rescan the keyboard-selectable elements and select the create
                // button by id.
                _ = InvokeAsync(async () =>
                {
                    StateHasChanged();
                    await Task.Yield();
                    await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements");
                    await VenusJS.VenusUtilsInvokeVoidAsync("focusKeyboardSelectableElementById", "create-thought");
                });
            }

            // Every changed, non-empty query goes to the 150 ms debouncer. Its payload is unused:
            // QueryChanged reads the current text when it finally runs.
            _queryChangeDebouncer.AddWork("QueryChanged", "");
        }
    }
    

    /// <summary>
    /// Reset at the start of each search and on each tab change, and set after the first non-empty
    /// batch for the visible tab, so auto-selection happens once per search and tab.
    /// </summary>
    private bool _hasFirstSearchResultBatchForTabBeenDisplayed = false;

    /// <summary>
    /// Raised from the pool thread inside PerformSearchAsync as well as from UI handlers, so a
    /// handler that renders has to dispatch to its own renderer.
    /// </summary>
    public event EventHandler<DisplaySearchResultsEventArgs> DisplaySearchResults;

    //
    // Private Properties
    //
    bool _isSearching = false;

    Venus.Controls.VenusInput _venusInput;

    bool _hasInputFocus = false;

    /// <summary>
    /// Set by a click or by FocusSearchBarAsync, and consumed by HandleInputFocusAsync, which
    /// expands the search UI when focus actually arrives.
    /// </summary>
    bool _shouldShowSearchUiOnFocus = false;

    /// <summary>
    /// Created once in InitializeAsync and given to the paste handler and the keyboard navigation
    /// listener so that JavaScript can call the JSInvokable methods. Dispose releases it only after
    /// the paste handler is unregistered.
    /// </summary>
    private DotNetObjectReference<SearchInputControl> _objRef;
    private bool _isDisposed;

    /// <summary>
    /// Queries shorter than this get the longer delay. For example, "ab" (length 2) waits 600 ms
    /// after the 150 ms query-change delay, about 750 ms in all, while "abc" waits 300 ms.
    /// </summary>
    private const int _minQueryLengthForNormalSearchDelay = 3;
    private const int _debouncerDelayShort = 150;
    private const int _debouncerDelay = 300;
    private const int _debouncerDelayLonger = 600;
    /// <summary>
    /// Both debouncers are created in InitializeAsync, and replaced with fresh ones of the same
    /// delays whenever ResetAsync runs on an active search.
    /// </summary>
    private WelreLio.Sys.Debouncer<string> _queryChangeDebouncer;
    private WelreLio.Sys.Debouncer<string> _searchDebouncer;
    /// <summary>
    /// Stays null on other platforms or when resolution fails during shutdown, hence the
    /// null-conditional calls.
    /// </summary>
    private WelreLio.Search.SearchStatusTracker _searchStatusTracker;
    /// <summary>
    /// Non-null while a polling loop is running; the loop's finally block sets it back to null so
    /// that a later check can start a new loop.
    /// </summary>
    private CancellationTokenSource _indexStatusPollingCts;
    /// <summary>
    /// Null until the first clear. Each batch callback replaces it with the de-duplicated union of
    /// all stages so far.
    /// </summary>
    private List<SearchResult> _searchResults;
    /// <summary>
    /// Fetched once in InitializeAsync when searching all brains; every search builds its list of
    /// other brain ids from it.
    /// </summary>
    private List<ExtendedBrainInfo> _allBrains;
    private string _searchInputTransitionStyles;
    private int _searchInputWidthTransitionDuration;
    /// <summary>
    /// Set by StartLinking and consumed once by OnAfterRenderAsync, which focuses the input after
    /// the linking UI has rendered.
    /// </summary>
    private bool _focusOnSearch = false;
    /// <summary>
    /// Source thought for linking and creation. It is filled from the active thought when searching
    /// starts outside linking and is cleared by StopLinking.
    /// </summary>
    private Guid _sourceThoughtId;
    private bool _isLinking = false;
    
    private Venus.Controls.MenuControl _createThoughtMenu;
    
    protected override async Task InitializeAsync()
    {
        // Subscribe to container activation events
        AppStateManager.ContainerActivated += HandleContainerActivated;
        
        // The query-change callback goes onto the renderer through InvokeAsync because
        // QueryChanged touches component state. The search callback calls PerformSearchAsync
        // directly, since that method moves its work to the thread pool.
        _queryChangeDebouncer = new WelreLio.Sys.Debouncer<string>(
            _debouncerDelayShort,
            (query) => InvokeAsync(QueryChanged),
            true
        );
        _searchDebouncer = new WelreLio.Sys.Debouncer<string>(
            _debouncerDelay,
            (query) => PerformSearchAsync(),
            true
        );
        
        // Registered before the first await, so the locator knows this instance early;
        // InitializationComplete below tells it when the instance is ready.
        SearchInputLocator.Add(this);

        _objRef = DotNetObjectReference.Create(this);

        _searchInputWidthTransitionDuration = 200;
        // Pre-fetch all brains for public search.
        // This greatly increases performance of public search because it is used
        // after every search - no need to do this again and again.
        if (SearchAllBrains)
        {
            // The brains of the brain owner's user are fetched once, so that each search can list
            // the other brains without another lookup.
            _allBrains =
                await BrainProvider.TryGetBrainsAsync(
                    BrainContext.Brain.UserId, true);
        }

        // Get the SearchStatusTracker singleton. Vulcan only.
        // Will get resolved if anyone has already created this.
        if (BackendPlatformInfo.IsVulcan)
        {
            // Resolution can throw ObjectDisposedException during app shutdown; that case is
            // logged and the tracker stays null.
            try
            {
                _searchStatusTracker =
                    DependencyResolver.Resolve<WelreLio.Search.SearchStatusTracker>();
            }
            catch (ObjectDisposedException ode)
            {
                // Will get thrown when app is shutting down.
                logger.Error(
                    LogMessage.Create(
                        $"Error resolving SearchStatusTracker. " +
                        $"ObjectDisposedException will be ignored. " +
                        $"Message: {ode.Message}"));
            }
        }
        
        // These ids are the strings CreateThoughtMenuItemClickedAsync switches on; renaming one
        // here without the switch makes that item fall through to no relation and no source.
        _createThoughtMenuItems = new List<MenuItem>
        {
            new("Child", "square-down", CreateThoughtMenuItemClickedAsync),
            new("Parent", "square-up", CreateThoughtMenuItemClickedAsync),
            new("Jump", "square-left", CreateThoughtMenuItemClickedAsync),
            new("Orphan", "scrubber", CreateThoughtMenuItemClickedAsync)
        };
        
        // Order matters: the flag is set first, then the completion source releases any waiting
        // search, and finally the locator is told initialization is done.
        IsInitialized = true;
        _initializationCompletionSource.SetResult(true);
        SearchInputLocator.InitializationComplete(this);
    }

    protected override async Task OnParametersSetAsync()
    {
        // The snapshot is taken before the placeholder refresh, so OnAfterRenderAsync reacts only
        // to relation changes made after this point.
        _prevLinkRelation = _linkRelation;
        await UpdatePropertiesAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // After disposal no further JavaScript interop or focusing is attempted.
        if (_isDisposed)
            return;
        
        // The paste handler and the keydown selection snapshot are attached once. The snapshot is
        // what the Backspace branch of OnKeyDownAsync reads.
        if (firstRender)
        {
            // Register with centralized search paste interceptor
            await VulcanJS.VulcanUtilsInvokeVoidAsync(
                "registerSearchPasteHandler",
                SearchInputId,
                _objRef);

            // Attach a keyDown snapshot listener so that
            // wasCursorAtStartNoSelectionAtLastKeyDown always has fresh data.
            await VenusJS.DomUtilsInvokeVoidAsync("attachKeyDownSelectionSnapshot", SearchInputId);
        }

        // Focus must be set from OnAfterRender — on Vulcan v2 the synchronous
        // dispatcher can execute queued actions before rAF, causing JS focus failures.
        if (_focusOnSearch)
        {
            // The flag is cleared before the await, so a render during the focus call does not
            // focus a second time.
            _focusOnSearch = false;
            await _venusInput.FocusAsync();
        }
        
        // Update placeholder text after rendering when the link relation has changed
        if (_prevLinkRelation != _linkRelation)
        {
            await UpdatePlaceholderTextAsync();
            _prevLinkRelation = _linkRelation;
            // Re-renders to show the new placeholder. Because _prevLinkRelation now matches, the
            // next after-render pass does not repeat this.
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task UpdatePropertiesAsync()
    {
        await UpdatePlaceholderTextAsync();
    }
    
    private async Task UpdatePlaceholderTextAsync()
    {
        // Priority: an override first, then the linking text, then insert-link or search-or-create
        // for a writable brain, and the plain search text otherwise.
        if (PlaceholderOverride != null)
        {
            PlaceholderText = PlaceholderOverride;
            return;
        }
        
        if (BrainContext != null && _isLinking)
        {
            // While linking, the placeholder names the relation and the source thought. If the
            // lookup fails the previous placeholder is kept, since the method returns anyway.
            var sourceThoughtResponse = await BrainContext.GetThoughtAsync(_sourceThoughtId, false);
            if (sourceThoughtResponse.IsSuccess() && sourceThoughtResponse.Thought != null)
            {
                PlaceholderText = Localizer.Format("SearchInput.Linking",
                    _linkRelation, sourceThoughtResponse.Thought.CleanedUpName);
            }
            return;
        }
        
        if (BrainContext != null && BrainContext.Brain.AccessContext.CanWrite)
        {
            PlaceholderText = IsForLinkInNote
                ? Localizer["SearchInput.InsertLinkPlaceholder"]
                : Localizer["SearchInput.SearchOrCreate"];
            return;
        }
            
        PlaceholderText = Localizer["SearchInput.Search"];
    }
    
    //
    // Public
    //
    
    public async Task ActivateCreateButtonAsync(MouseEventArgs e)
    {
        // While linking this behaves like the create button; otherwise it opens the create menu at
        // the mouse position, and does nothing if the menu has not been rendered.
        if (_isLinking)
        {
            // Match create button click.
            await CreateThoughtButtonClickedAsync(_linkRelation);
            return;
        }

        _createThoughtMenu?.ShowMenu(e);
    }
    
    private async Task CreateThoughtMenuItemClickedAsync(string id)
    {
        _createThoughtMenu?.HideMenu();
        
        // Orphan keeps Guid.Empty and NoValue, and an unrecognised id also leaves these defaults;
        // the other three choices use the active thought as source.
        var relation = LinkRelation.NoValue;
        var sourceId = Guid.Empty;
        switch (id)
        {
            case "Child":
                relation = LinkRelation.Child;
                sourceId = BrainContext.ActiveThought.Id;
                break;
            case "Parent":
                relation = LinkRelation.Parent;
                sourceId = BrainContext.ActiveThought.Id;
                break;
            case "Jump":
                relation = LinkRelation.Jump;
                sourceId = BrainContext.ActiveThought.Id;
                break;
            case "Orphan":
                relation = LinkRelation.NoValue;
                break;
        }

        // In drawer mode the page container creates the thought from _sourceThoughtId, not the
        // sourceId computed above. Elsewhere, for example, choosing Orphan calls the callback with
        // Guid.Empty and NoValue.
        if (IsDrawerMode)
        {
            await CreateThoughtButtonClickedAsync(relation);
        }
        else
        {
            if (OnCreateThoughtClickedAsync != null)
                await OnCreateThoughtClickedAsync(sourceId, relation);
        }

        // Every menu choice ends by dismissing the search, unlike CreateThoughtButtonClickedAsync,
        // which leaves resetting to its caller.
        await ResetAsync(true);
    }

    private async Task CreateThoughtButtonClickedAsync(LinkRelation relation)
    {
        // Drawer mode goes through the current page container, other modes through the parent's
        // callback; when neither is present the click does nothing.
        if (IsDrawerMode)
        {
            if (PageContainerLocator.Current != null)
                await PageContainerLocator.Current.CreateThoughtButtonClickedAsync(
                    _sourceThoughtId, relation);
        }
        else
        {
            if (OnCreateThoughtClickedAsync != null)
                await OnCreateThoughtClickedAsync(_sourceThoughtId, relation);
        }
    }

    private async Task UpdateUrlLinkInNoteAsync(string newLink)
    {
        // The callback gets the raw text. In drawer mode the search is then dismissed and the
        // drawers closed; other layouts leave that to the parent.
        await UpdateUrlInNoteCallback.InvokeAsync(newLink);
        if (IsDrawerMode)
        {
            await ResetAsync(true);
            PageContainerLocator.Current?.HideDrawers();
        }
    }

    private async Task InsertUrlLinkInNoteAsync(string newLink)
    {
        await InsertUrlInNoteCallback.InvokeAsync(newLink);
        if (IsDrawerMode)
        {
            await ResetAsync(true);
            PageContainerLocator.Current?.HideDrawers();
        }
    }

    public bool GetIsLinking()
    {
        return _isLinking;
    }

    public LinkRelation GetLinkRelation()
    {
        return _linkRelation;
    }

    /// <summary>
    /// The focus flag makes the next OnAfterRenderAsync focus the input. The relation given here
    /// holds for the whole linking session, since modifier keys are ignored while linking.
    /// </summary>
    public void StartLinking(Guid sourceThoughtId, LinkRelation relation)
    {
        _focusOnSearch = true;
        StateHasChanged();
        _sourceThoughtId = sourceThoughtId;
        _linkRelation = relation;
        _isLinking = true;
    }

    /// <summary>
    /// SetIsSearching(false) calls this, so dismissing the search always leaves linking mode and
    /// clears the source thought.
    /// </summary>
    public void StopLinking()
    {
        _focusOnSearch = false;
        StateHasChanged();
        _sourceThoughtId = Guid.Empty;
        _linkRelation = LinkRelation.Child;
        _isLinking = false;
    }

    private async Task SetCursorSelectionRangeAsync(int start, int end)
    {
        await _venusInput.SetSelectionRangeAsync(start, end);
    }

    private async Task OnKeyDownAsync(KeyboardEventArgs e)
    {
        IsShiftKeyDown = e.ShiftKey;
        IsCtrlKeyDown = e.CtrlKey;

        // Only Shift and Control presses recompute the relation; for example, holding Ctrl and
        // then pressing Shift turns it into NoValue, shown as the orphan label.
        if (IsModifierKey(e))
            UpdateLinkRelation(e);

        if (OnAnyKeyDownAsync != null)
            await OnAnyKeyDownAsync(e);

        switch (e.Key)
        {
            case "Escape" or "Esc":
                // The search is reset and dismissed before the parent is told, so the parent sees
                // the cleared state.
                await ResetAsync(true);
                OnEscapeKeyPressed?.Invoke();
                break;

            case "Backspace":
                // Only intercept Backspace when the cursor is at position 0.
                // Otherwise let normal backspace editing happen inside the input.
                if (OnBackspaceAtStartAsync != null)
                {
                    // Empty text counts as cursor-at-start without a JavaScript call; otherwise
                    // the cursor state recorded by the keydown snapshot listener decides.
                    var shouldHandleBackspace =
                        string.IsNullOrEmpty(DisplayQueryText)
                        || await VenusJS.DomUtilsInvokeAsync<bool>(
                            "wasCursorAtStartNoSelectionAtLastKeyDown", SearchInputId);
                    if (shouldHandleBackspace)
                        await OnBackspaceAtStartAsync();
                }

                break;

            case "Enter":
                // MetaKey is accepted as well as Ctrl, so Cmd+Enter also triggers the primary
                // action. Without a primary handler this falls through to the plain Enter handler.
                if ((e.CtrlKey || e.MetaKey) && OnPrimaryActionPressedAsync != null)
                {
                    // Ctrl+Enter: primary action (create + close)
                    await OnPrimaryActionPressedAsync();
                }
                else
                {
                    // Plain Enter: existing behavior (create and stay open)
                    if (OnEnterPressedAsync != null)
                        await OnEnterPressedAsync();
                }
                break;
        }
    }

    private async Task OnKeyUpAsync(KeyboardEventArgs e)
    {
        // Releasing a modifier recomputes the relation as well; for example, letting go of Shift
        // while Ctrl is still held changes NoValue to Jump.
        IsShiftKeyDown = e.ShiftKey;
        IsCtrlKeyDown = e.CtrlKey;

        if (IsModifierKey(e))
            UpdateLinkRelation(e);
    }

    private bool IsModifierKey(KeyboardEventArgs e)
    {
        // Only these two key names count, so Alt and Meta never change the relation.
        return e.Key == "Shift" || e.Key == "Control";
    }

    private Task HandleInputFocusAsync()
    {
        _hasInputFocus = true;
        
        // A click or FocusSearchBarAsync can request the search UI; the request is carried out,
        // and then dropped, on the next focus event.
        if (_shouldShowSearchUiOnFocus)
        {
            SetIsSearching(value: true, IsForLinkInNote, IsUpdatingExistingText, setFocus: false);
            _shouldShowSearchUiOnFocus = false;
        }

        return Task.CompletedTask;
    }

    private Task HandleInputBlurAsync()
    {
        _hasInputFocus = false;
        return Task.CompletedTask;
    }

    private Task OnSearchInputClickedAsync()
    {
        // The request flag is set as well as the state, so if focus arrives after a later
        // collapse, the UI expands again.
        _shouldShowSearchUiOnFocus = true;

        if (!_isSearching)
        {
            SetIsSearching(value: true, IsForLinkInNote, IsUpdatingExistingText, setFocus: false);
        }

        OnSearchInputClicked?.Invoke();
        StateHasChanged();
        return Task.CompletedTask;
    }

    private void QueryChanged()
    {
        OnQueryChanged?.Invoke();
        // Runs on the renderer because the debouncer callback dispatches through InvokeAsync.
        PerformQueryChangedAction();
    }

    void PerformQueryChangedAction()
    {
        // Cancel searches in process.
        CancelSearch(updateDisplay: false);
        
        // Longer delay for very short search queries.
        _searchDebouncer.SetDelay(DisplayQueryText.Length < _minQueryLengthForNormalSearchDelay
            ? _debouncerDelayLonger
            : _debouncerDelay);
        
        _searchDebouncer.AddWork("Search", DisplayQueryText);
        // The field is set directly, so unlike SetIsSearching this raises no callbacks and
        // attaches no keyboard listener.
        _isSearching = true;
    }

    void CancelSearch(bool updateDisplay)
    {
        // Cancel any running searches to avoid wasting resources.        
        foreach (var pair in _searchCancellationTokens)
        {
            // Each registered source is cancelled, but entries stay in the dictionary until their
            // own search's finally block removes them.
            pair.Value.Cancel();
        }
        
        // Only the stage flags are cleared; the index warming-up and updating flags are left as
        // they are.
        IsSearchingCurrentBrain = false;
        IsSearchingOtherBrains = false;
        IsSearchingPublicBrains = false;
        IsGettingAllInBrain = false;
        
        if (updateDisplay)
            DisplaySearchResults?.Invoke(this, DisplaySearchResultsEventArgs);
    }
    
    void ClearResults()
    {
        // A fresh empty list, announced right away so that listeners drop stale results.
        _searchResults = new List<SearchResult>();
        DisplaySearchResults?.Invoke(this, DisplaySearchResultsEventArgs);
    }

    void CancelSearchAndClearResults()
    {
        CancelSearch(false);
        ClearResults();
    }

    public async Task ResetAsync(bool dismiss, bool keepShowingResults = false)
    {
        // Nothing happens when no search is showing and there are no results to clear.
        if (IsSearching ||
            (_searchResults != null && _searchResults.Count > 0))
        {
            // Replacing both debouncers with fresh instances means no burst queued before the
            // reset continues into the new state.
            _queryChangeDebouncer?.Dispose();
            _searchDebouncer?.Dispose();
            
            _queryChangeDebouncer = new WelreLio.Sys.Debouncer<string>(
                _debouncerDelayShort,
                (query) => InvokeAsync(QueryChanged),
                true
            );
            _searchDebouncer = new WelreLio.Sys.Debouncer<string>(
                _debouncerDelay,
                (query) => PerformSearchAsync(),
                true
            );
            
            if (dismiss)
            {
                // Collapsing also stops linking, cancels searches, hides the create menu and
                // detaches the keyboard navigation listener inside SetIsSearching; the relation
                // and modifier flags are reset here.
                SetIsSearching(false, false, false, setFocus: false);
                // Reset link relation to default when clearing search
                _linkRelation = LinkRelation.Child;

                // Reset left/right keyboard state.
                // Otherwise searching to follow a link could start in orphan mode
                // if ctrl and shift were down.
                IsShiftKeyDown = false;
                IsCtrlKeyDown = false;
                
                await VenusJS.DomUtilsInvokeVoidAsync("unfocusElement", SearchInputId);
            }
            else
            {
                // Without dismissal the search UI stays open and the input gets focus back for the
                // next query.
                try
                {
                    await _venusInput.FocusAsync();
                }
                catch
                {
                    // Ignore exception - happens if called right after enter is pressed
                }
            }

            if (CurrentUserSearch.IsEmpty == false)
            {
                // IMPORTANT: Has to happen before DisplayQueryText is set to "" - CurrentUserSearch uses this.
                InteractionContext.ClientInfo.AddUserSearch(CurrentUserSearch);
            }

            // If the text was already blank the setter returns early; otherwise the derived query
            // becomes empty, so the setter starts no new search.
            DisplayQueryText = "";
            
            // With keepShowingResults, the current results and any running search are left alone.
            if (!keepShowingResults)
                CancelSearchAndClearResults();
            
            // Force re-render
            await InvokeAsync(StateHasChanged);
            
            // After a dismissing reset, focus goes back to the search bar without expanding it,
            // except for mobile users.
            if (dismiss && !keepShowingResults && !VenusSession.IsMobileUser)
                await InvokeAsync(async () => await FocusSearchBarAsync(false));
        }
    }

    UserSearch CurrentUserSearch
    {
        get
        {
            // Built from the current display text on each access, which is why ResetAsync reads it
            // before clearing that text.
            var search = new UserSearch
            {
                QueryText = DisplayQueryText,
            };
            return search;
        }
    }

    string GetLinkRelationString()
    {
        // The label joins two localized words; any relation other than the three listed, including
        // Child, reads as the child label.
        return _linkRelation switch
        {
            LinkRelation.NoValue => $"{Localizer["SearchInput.Create"]} {Localizer["SearchInput.Orphan"]}",
            LinkRelation.Jump => $"{Localizer["SearchInput.Create"]} {Localizer["SearchInput.Jump"]}",
            LinkRelation.Parent => $"{Localizer["SearchInput.Create"]} {Localizer["SearchInput.Parent"]}",
            _ => $"{Localizer["SearchInput.Create"]} {Localizer["SearchInput.Child"]}"
        };
    }

    string GetCursorCaretStyle()
    {
        // Only show custom caret when not searching and input has focus (creation mode)
        // caret-color makes the blinking vertical bar use the input's text color
        const string style = "caret-color: oklch(from currentColor l c h / 0.15);";
        // The faint caret applies only in the collapsed toolbar input while it is focused.
        if (_hasInputFocus && !_isSearching &&
            InputMode == SearchInputMode.Toolbar)
        {
            return style;
        }

        return "";
    }
    
    private Task ShowSearchErrorNotificationAsync()
    {
        var notification = new Venus.Model.VenusNotification(Venus.Model.NotificationType.Error)
        {
            Title = Localizer["UserAlert.UnexpectedSearchErrorNotifTitle"],
            Description = Localizer.Format("UserAlert.UnexpectedSearchErrorNotifDesc", "support@helpdesk.example")
        };
        // The error notification hides itself after 5000 ms.
        return ClientInfo.ShowNotificationAndAutoHideAsync(notification, 5000);
    }
    
    private void UpdateKeyboardSelectablesForFirstBatch()
    {
        // Runs at most once per search and tab, so later batches do not move a selection the user
        // may already have changed.
        if (_hasFirstSearchResultBatchForTabBeenDisplayed)
            return;
        
        #pragma warning disable CS4014 // Call is not awaited
        // Both calls are fire-and-forget with exception logging. First the selectable list is
        // refreshed, then the first element of group 0 is selected unless the create button is
        // preferred.
        VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements").EnableExceptionLogging();
        // Select the first keyboard selectable element.
        if (!PreferCreateButtonSelection)
            VenusJS.VenusUtilsInvokeVoidAsync("selectFirstElementInGroup", 0).EnableExceptionLogging();
        #pragma warning restore CS4014

        _hasFirstSearchResultBatchForTabBeenDisplayed = true;
    }

    private Action<List<SearchResult>> CreateSearchResultsCallback(
        List<SearchResult> resultsToDisplay,
        CancellationTokenSource cancellationTokenSource,
        System.Diagnostics.Stopwatch sw,
        bool isCurrentBrainSearch)
    {
        // All stages of one search share resultsToDisplay, so each batch is appended and the whole
        // set is de-duplicated again. For example, 3 current-brain results followed by a batch of
        // 2 where one repeats gives 5 entries before de-duplication.
        return (availableResults) =>
        {
            // Batches that arrive after their search was cancelled are dropped, so an old query
            // never overwrites newer results.
            if (cancellationTokenSource.IsCancellationRequested)
                return;
            
            resultsToDisplay.AddRange(availableResults);
            _searchResults = BrainContext.RemoveDuplicateAndRedundantSearchResults(resultsToDisplay);
            
            DisplaySearchResults?.Invoke(this, DisplaySearchResultsEventArgs);

            logger.Debug(
                LogMessage.Create(
                    $"Displaying {_searchResults.Count} results for " +
                    $"\"{SearchQueryText}\" in {sw.ElapsedMilliseconds} ms."));
            
            // A current-brain batch counts only for the This_Brain tab, and other-brain or public
            // batches only for Other_Brain or All; for example, a current-brain batch on the All
            // tab does not take selection.
            var currentTabHasResults = isCurrentBrainSearch
                ? _searchOutputCurrentTab == SearchResultTypeTab.This_Brain
                : (_searchOutputCurrentTab == SearchResultTypeTab.Other_Brain ||
                   _searchOutputCurrentTab == SearchResultTypeTab.All);

            if (currentTabHasResults)
            {
                if (_searchResults != null && _searchResults.Count > 0)
                    UpdateKeyboardSelectablesForFirstBatch();
            }
        };
    }

    private async Task HandleSearchExceptionAsync(Exception e, string searchType,
        CancellationTokenSource cancellationTokenSource)
    {
        // Errors after cancellation are ignored. Otherwise the error is logged and counted, and
        // the user is notified only when no results are on screen.
        if (cancellationTokenSource.IsCancellationRequested)
            return;
        
        logger.Error(
            LogMessage.Create(
                $"Unexpected error while performing {searchType} search for " +
                $"query \"{SearchQueryText}\". Exception: {e}"));

        _searchStatusTracker?.LogSearchFailed();
        
        if (_searchResults.Count == 0)
            await ShowSearchErrorNotificationAsync();
    }

    /// <summary>
    /// Updates the current link relation based on the state of the modifier keys
    /// </summary>
    private void UpdateLinkRelation(KeyboardEventArgs e)
    {
        // Do not modify relation while linking.
        if (_isLinking)
            return;

        // Ctrl+Shift gives NoValue (orphan), Ctrl alone gives Jump, Shift alone gives Parent, and
        // no modifier gives Child.
        _linkRelation = (e.CtrlKey, e.ShiftKey) switch
        {
            (true, true) => LinkRelation.NoValue,
            (true, false) => LinkRelation.Jump,
            (false, true) => LinkRelation.Parent,
            _ => LinkRelation.Child
        };
        
        StateHasChanged();
    }
    
    public void SetIsSearching(bool value, bool isForLinkInNote, bool isUpdatingExistingText, bool setFocus = false)
    {
        // Not awaited. On collapse it waits about 250 ms before clearing the transition style, so
        // that the shrink can animate.
        SetSearchInputTransitionClasses(value);
        // The note flags and the transition are updated even when the searching state does not
        // change, so callers can switch modes while a search is open.
        IsForLinkInNote = isForLinkInNote;
        IsUpdatingExistingText = isUpdatingExistingText;

        if (!_isLinking && _sourceThoughtId == Guid.Empty)
        {
            // The source thought is taken from the active thought at the start of a session
            // outside linking, and kept until StopLinking clears it.
            _sourceThoughtId = BrainContext.ActiveThought?.Id ?? Guid.Empty;
        }

        // Same value - return.
        if (value == IsSearching)
            return;

        _isSearching = value;
        if (!value)
        {
            _shouldShowSearchUiOnFocus = false;
            StopLinking();
            CancelSearch(true);
            _createThoughtMenu?.HideMenu();
            #pragma warning disable CS4014 // Call is not awaited
            // On collapse the Tab key bridge is removed; on expand it is attached with the same
            // object reference so that Tab and Shift+Tab reach the JSInvokable handlers.
            VenusJS.VenusUtilsInvokeVoidAsync("detachKeyboardNavEventListener", SearchInputId);
            #pragma warning restore CS4014
        }
        else
        {
            #pragma warning disable CS4014 // Call is not awaited
            VenusJS.VenusUtilsInvokeVoidAsync("addKeyboardNavEventListener", SearchInputId, _objRef);
            #pragma warning restore CS4014
        }

        // Focusing is fire-and-forget and happens only when the caller asks for it.
        if (setFocus)
            #pragma warning disable CS4014 // Call is not awaited
            FocusSearchBarAsync();
            #pragma warning restore CS4014

        OnIsSearchingChanged?.Invoke();
        FocusManager.SetSearchUIShowing(value);

        StateHasChanged();
    }

    private async Task SetSearchInputTransitionClasses(bool isSearching)
    {
        // Animate from left to right when expanding
        if (isSearching)
        {
            _searchInputTransitionStyles =
                $"transition-property: all; transition-timing-function: cubic-bezier(0, 0, 0.2, 1); transition-duration: {_searchInputWidthTransitionDuration}ms;";
        }
        else
        {
            // The wait is the width transition duration plus 50 ms: 200 + 50 = 250 ms with the
            // value set in InitializeAsync.
            await Task.Delay(_searchInputWidthTransitionDuration + 50);
            _searchInputTransitionStyles = string.Empty;
        }

        await InvokeAsync(StateHasChanged);
    }
    
    public async Task RepeatSearchAsync(UserSearch search)
    {
        // Focusing first expands the search UI on focus. Setting the text also queues the usual
        // debounced query change when the text differs, and that later cancels and starts the
        // search again.
        await FocusSearchBarAsync();
        DisplayQueryText = search.QueryText;
        await PerformSearchAsync();
    }
    
    public Task RerunActiveSearchAsync()
    {
        // Skip re-runs when the input is a valid URL being used for link formatting.
        if (string.IsNullOrWhiteSpace(DisplayQueryText) || IsInputtingValidUrlForLinking(DisplayQueryText))
            return Task.CompletedTask;
        return PerformSearchAsync();
    }

    public bool IsInputtingValidUrlForLinking(string queryText)
    {
        // True only while existing note text is being updated; inserting a new link with URL text
        // returns false, so results stay visible in that case.
        return IsUpdatingExistingText && WelreLio.Sys.Utils.IsValidURL(queryText, false);
    }

    private async Task TryNavigateToGuidAsync(Guid guidId)
    {
        // Query DB to see if guid exists as a thought or link.
        // The brain context reads the open brain's database, so only its ids are found.
        var source = await BrainContext.GetThoughtOrLinkAsync(guidId);
        if (source is not null)
        {
            // Found - Navigate to thought or link is possible.
            await InvokeAsync(async ()=>
            {
                // If a thought or link is found, navigate to it.
                if (source is WelreLio.Core.Model.Thought thought)
                {
                    NavigationManager.NavigateTo(WelreLio.Sys.Utils.GetBrainRoute(thought.BrainId, thought.Id));
                }
                else if (source is WelreLio.Core.Model.Link link)
                {
                    // A link opens the route of its first thought, with the link id as the second
                    // id.
                    NavigationManager.NavigateTo(WelreLio.Sys.Utils.GetBrainRoute(link.BrainId, link.ThoughtIdA,
                        secondThoughtId: link.Id));
                }
                DisplayQueryText = ""; // Clear the search input after navigating.
                await ResetAsync(dismiss: true);
                return;
            });
        }
        else
        {
            // When the id is unknown, the steps the setter skipped are done here: expand the
            // search UI and queue the query change.
            if (!_isSearching)
                SetIsSearching(value: true, IsForLinkInNote, IsUpdatingExistingText, setFocus: false);
            
            _queryChangeDebouncer.AddWork("QueryChanged", "");
        }
    }
    
    Task PerformSearchAsync()
    {
        #pragma warning disable CS4014 // Call is not awaited
        // The caller gets a completed task at once; the search itself runs on the thread pool, and
        // exceptions that escape are logged.
        Task.Run(async () =>
        {
            // Wait for initialization to complete before performing a search.
            await _initializationCompletionSource.Task;

            // Earlier searches are cancelled and the results cleared before the query is read, so
            // the latest text is what gets searched.
            CancelSearchAndClearResults();

            var searchText = SearchQueryText;
            // Empty queries and URL text being linked end here, with listeners told that no stage
            // is running.
            if (string.IsNullOrEmpty(searchText) || IsInputtingValidUrlForLinking(searchText))
            {
                CancelSearch(updateDisplay: true);
                return;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var resultsToDisplay = new List<SearchResult>();

            // Register this search's cancellation token.
            var searchId = Guid.NewGuid();
            var cancellationTokenSource = new CancellationTokenSource();
            // Registering the source lets CancelSearch, called from a newer query or a reset, stop
            // this search at any of its checkpoints.
            _searchCancellationTokens.TryAdd(searchId, cancellationTokenSource);

            // Reset the flag if multiple batches of search results are displayed
            // during this search.
            _hasFirstSearchResultBatchForTabBeenDisplayed = false;

            try
            {
                // Runs beside the search, so the index warm-up notice can appear while results
                // arrive.
                Task.Run(UpdateIndexWarmingUpStatusAsync).EnableExceptionLogging();
                // First - search in current brain.
                IsSearchingCurrentBrain = true;
                DisplaySearchResults?.Invoke(this, DisplaySearchResultsEventArgs);
                
                if (cancellationTokenSource.IsCancellationRequested)
                    return;
                
                logger.Debug(LogMessage.Create($"Starting current brain search for \"{SearchQueryText}\"..."));

                sw.Restart();
                var availableResults = new List<SearchResult>();

                try
                {
                    // Log core search activity.
                    ActivityLogger.SearchedAsync(BrainContext.BrainId, BrainContext.Brain.UserId,
                        InteractionContext.ClientInfo.ClientId).EnableExceptionLogging();

                    // Each stage asks for at most 1000 results; the callback shows batches as they
                    // come, and the returned list is used only for logging and the last-search
                    // record.
                    var result = await Searcher.PerformSearchInCurrentBrainAsync(
                        SearchQueryText,
                        1000,
                        BrainContext,
                        CreateSearchResultsCallback(resultsToDisplay, cancellationTokenSource, sw, true),
                        cancellationTokenSource,
                        SearchMode,
                        IncludeForgottenThoughts,
                        HidePrivateThoughts);
                    logger.Debug(LogMessage.Create($"Returning from current brain search for \"{SearchQueryText}\" in {sw.ElapsedMilliseconds} ms."));
                    
                    availableResults = result.SearchResults;
                    
                    InteractionContext.ClientInfo.AddUserSearchInfo(result.SearchInfo);
                    _searchStatusTracker?.LogSearchCompleted();
                    
                    // Only the current-brain stage updates the last search in the app state.
                    AppStateManager.SetLastSearch(SearchQueryText, BrainContext.BrainId, BrainContext.Brain?.Name, availableResults.Count);
                }
                catch (Exception e)
                {
                    await HandleSearchExceptionAsync(e, "current brain", cancellationTokenSource);
                }

                logger.Debug(LogMessage.Create($"Performed search in current brain for \"{SearchQueryText}\" in {sw.ElapsedMilliseconds} ms with {availableResults.Count} results."));
                
                if (cancellationTokenSource.IsCancellationRequested)
                    return;

                if (SearchAllBrains)
                {
                    // Built from the list fetched in InitializeAsync, so brains added after
                    // initialization are not searched.
                    var allBrainIds = _allBrains.Select(b => b.Id).ToList();
                    if (cancellationTokenSource.IsCancellationRequested)
                        return;
                    
                    // Second - search in "other" brains.
                    if (InteractionContext.BrainSettings?.OtherBrainsSearch ?? true)
                    {
                        logger.Debug(LogMessage.Create($"Starting other brains search for \"{SearchQueryText}\"..."));

                        IsSearchingCurrentBrain = false;
                        IsSearchingOtherBrains = true;
                        DisplaySearchResults?.Invoke(this, DisplaySearchResultsEventArgs);
                        
                        // Remove current brain since we already searched there.
                        allBrainIds.Remove(BrainContext.BrainId);

                        sw.Restart();
                        var results = new List<SearchResult>();
                        
                        try
                        {
                            if (cancellationTokenSource.IsCancellationRequested)
                                return;
                            
                            var result = await Searcher.PerformSearchInOtherBrainsAsync(
                                SearchQueryText,
                                1000,
                                BrainContext.Brain.AccessContext.UserId,
                                allBrainIds,
                                CreateSearchResultsCallback(resultsToDisplay, cancellationTokenSource, sw, false),
                                cancellationTokenSource,
                                SearchMode,
                                IncludeForgottenThoughts,
                                HidePrivateThoughts);
                            
                            results = result.SearchResults;
                            
                            InteractionContext.ClientInfo.AddUserSearchInfo(result.SearchInfo);
                            _searchStatusTracker?.LogSearchCompleted();
                        }
                        catch (Exception e)
                        {
                            await HandleSearchExceptionAsync(e, "other brains", cancellationTokenSource);
                        }

                        logger.Debug(LogMessage.Create($"Performed search in other brains for \"{SearchQueryText}\" in {sw.ElapsedMilliseconds} ms with {results.Count} results."));
                        
                        if (cancellationTokenSource.IsCancellationRequested)
                            return;
                        
                        IsSearchingOtherBrains = false;
                        // The public flag is raised here, ahead of the public stage; the finally
                        // block clears it whichever stage ran last.
                        IsSearchingPublicBrains = true;
                        DisplaySearchResults?.Invoke(this, DisplaySearchResultsEventArgs);
                    }
                    
                    if (cancellationTokenSource.IsCancellationRequested)
                        return;

                    if (InteractionContext.BrainSettings?.PublicSearch ?? true)
                    {
                        logger.Debug(LogMessage.Create($"Starting public brains search for \"{SearchQueryText}\"..."));

                        IsSearchingPublicBrains = true;
                        DisplaySearchResults?.Invoke(this, DisplaySearchResultsEventArgs);
                        
                        sw.Restart();
                        var results = new List<SearchResult>();
                        
                        try
                        {
                            if (cancellationTokenSource.IsCancellationRequested)
                                return;
                            
                            // The public stage gets its own copy of the id list, which already
                            // excludes the current brain when the other-brains stage ran.
                            var allBrainIdsNew = new List<Guid>(allBrainIds);
                            var result = await Searcher.PerformSearchInPublicBrainsAsync(
                                SearchQueryText,
                                1000,
                                BrainContext.Brain.AccessContext.UserId,
                                allBrainIdsNew,
                                CreateSearchResultsCallback(resultsToDisplay, cancellationTokenSource, sw, false),
                                cancellationTokenSource,
                                SearchMode,
                                IncludeForgottenThoughts,
                                HidePrivateThoughts);
                        
                            results = result.SearchResults;
                            
                            InteractionContext.ClientInfo.AddUserSearchInfo(result.SearchInfo);
                            _searchStatusTracker?.LogSearchCompleted();
                        }
                        catch (Exception e)
                        {
                            await HandleSearchExceptionAsync(e, "public brains", cancellationTokenSource);
                        }

                        logger.Debug(LogMessage.Create($"Performed search in public brains for \"{SearchQueryText}\" in {sw.ElapsedMilliseconds} ms with {results.Count} results."));
                        
                        if (cancellationTokenSource.IsCancellationRequested)
                            return;
                        
                        IsSearchingPublicBrains = false;
                        DisplaySearchResults?.Invoke(this, DisplaySearchResultsEventArgs);
                    }
                }
            }
            catch (Exception e)
            {
                // Catches errors outside the per-stage handlers; these always show the error
                // notification, even when results are on screen.
                logger.Error(LogMessage.Create($"Unexpected error while performing search for query \"{SearchQueryText}\". Exception:\n{e}"));
                await ShowSearchErrorNotificationAsync();
            }
            finally
            {
                // A search that finished without cancellation clears its flags, publishes the
                // final state and checks whether the brain index is updating. A cancelled search
                // leaves the flags to whoever cancelled it.
                if (!cancellationTokenSource.IsCancellationRequested)
                {
                    IsSearchingCurrentBrain = false;
                    IsSearchingOtherBrains = false;
                    IsSearchingPublicBrains = false;
                    DisplaySearchResults?.Invoke(this, DisplaySearchResultsEventArgs);
                    Task.Run(UpdateBrainIndexUpdatingStatusAsync).EnableExceptionLogging();
                }
                
                // The source is unregistered in every case, so the dictionary holds only searches
                // still running.
                _searchCancellationTokens.TryRemove(searchId, out _);
            }
        }).EnableExceptionLogging();
        #pragma warning restore CS4014

        return Task.CompletedTask;
    }

    private async Task UpdateIndexWarmingUpStatusAsync()
    {
        var isWarmingUp = await Searcher.IsIndexWarmingUpAsync();
        // The event is raised only when the warm-up state actually changes; polling starts if the
        // index is warming up.
        if (isWarmingUp != IsIndexWarmingUp)
        {
            IsIndexWarmingUp = isWarmingUp;
            DisplaySearchResults?.Invoke(this, DisplaySearchResultsEventArgs);
        }

        StartIndexStatusPollingIfNeeded();
    }

    private async Task UpdateBrainIndexUpdatingStatusAsync()
    {
        // Unlike the warm-up check, this always raises the event, because it runs right after a
        // search completes.
        IsBrainIndexUpdating = await Searcher.IsBrainIndexUpdatingAsync(BrainContext.BrainId);
        DisplaySearchResults?.Invoke(this, DisplaySearchResultsEventArgs);
        StartIndexStatusPollingIfNeeded();
    }

    private void StartIndexStatusPollingIfNeeded()
    {
        // Polling is needed only while one of the two index flags is set, and never after
        // disposal.
        if (_isDisposed || (!IsIndexWarmingUp && !IsBrainIndexUpdating))
            return;

        // Already polling.
        if (_indexStatusPollingCts != null && !_indexStatusPollingCts.IsCancellationRequested)
            return;

        _indexStatusPollingCts = new CancellationTokenSource();
        var ct = _indexStatusPollingCts.Token;
        #pragma warning disable CS4014 // Call is not awaited
        // The token is taken before the loop starts, so Dispose can cancel the delay through
        // _indexStatusPollingCts.
        Task.Run(() => PollIndexStatusUntilClearAsync(ct)).EnableExceptionLogging();
        #pragma warning restore CS4014
    }

    private async Task PollIndexStatusUntilClearAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && !_isDisposed)
            {
                try
                {
                    // Checks every 5 seconds; cancelling the token during the wait ends the loop
                    // quietly.
                    await Task.Delay(TimeSpan.FromSeconds(5), ct);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                if (_isDisposed)
                    return;

                try
                {
                    var changed = false;

                    // Only flags that are still set are checked again, and listeners hear about it
                    // only when one of them changed.
                    if (IsIndexWarmingUp)
                    {
                        var isWarmingUp = await Searcher.IsIndexWarmingUpAsync();
                        if (isWarmingUp != IsIndexWarmingUp)
                        {
                            IsIndexWarmingUp = isWarmingUp;
                            changed = true;
                        }
                    }

                    if (IsBrainIndexUpdating && BrainContext != null)
                    {
                        var isUpdating = await Searcher.IsBrainIndexUpdatingAsync(BrainContext.BrainId);
                        if (isUpdating != IsBrainIndexUpdating)
                        {
                            IsBrainIndexUpdating = isUpdating;
                            changed = true;
                        }
                    }

                    if (changed)
                        DisplaySearchResults?.Invoke(this, DisplaySearchResultsEventArgs);

                    // The loop ends once both flags are clear. Errors in a pass are logged as
                    // warnings and retried on the next pass.
                    if (!IsIndexWarmingUp && !IsBrainIndexUpdating)
                        return;
                }
                catch (Exception e)
                {
                    logger.Warn(LogMessage.Create("Error polling index status, will retry: " + e.Message));
                }
            }
        }
        finally
        {
            // Cleared on every exit, so a later StartIndexStatusPollingIfNeeded can start a new
            // loop.
            _indexStatusPollingCts = null;
        }
    }
    
    public async Task SearchResultClickedAsync(List<IAttachmentSource> sources, bool isNewThought, bool resetSearch = true)
    {
        // Need input focus to be restored to normal mode after selecting a result.
        OnSearchResultClicked?.Invoke();
        
        if (_isLinking)
        {
            // Stop mouse linking.
            _isLinking = false;

            // While linking, each selected thought is linked from the source thought with the
            // current relation; non-thought sources are skipped, and new thoughts are not linked
            // here.
            if (!isNewThought)
            {
                foreach (var source in sources)
                {
                    if (source is not Thought)
                        continue;
                    
                    try
                    {
                        // Perform mouse linking.
                        await BrainContext.CreateOrModifyLinkAsync(_sourceThoughtId, source.Id, _linkRelation);
                    }
                    catch (WelreLio.Core.ProUpgradeNoticeException)
                    {
                        // A resource-limit failure shows the upgrade message and carries on with
                        // the remaining sources.
                        PageContainerLocator.Current.ShowProRequiredMessage(WelreLio.Core.Model.ProUpgradeReason.ResourceLimitExceeded);
                    }
                }
            }
        }
        else if (IsForLinkInNote)
        {
            // Note-link mode uses only the first source; a non-thought source returns before any
            // reset, leaving the search open.
            var source = sources[0];
            if (source is not Thought)
                return;
            
            if (IsUpdatingExistingText)
                await UpdateThoughtLinkInNoteCallback.InvokeAsync(source.Id);
            else
                await InsertThoughtLinkInNoteCallback.InvokeAsync(source.Id);
        }
        else if (!isNewThought)
        {
            // Normal search view.
            var source = sources[0];
            // Plain search opens a thought's route, or for a link the route of its first thought
            // with the link id as second id.
            if (source is Thought)
                NavigationManager.NavigateTo(WelreLio.Sys.Utils.GetBrainRoute(source.BrainId, source.Id));
            else if (source is Link link)
                NavigationManager.NavigateTo(WelreLio.Sys.Utils.GetBrainRoute(link.BrainId, link.ThoughtIdA, secondThoughtId: link.Id));
        }
        
        // Callers can pass false to keep the search open after the click.
        if (resetSearch)
            await ResetAsync(true);
    }
    
    public async Task FocusSearchBarAsync(bool showSearchUi = true)
    {
        // With showSearchUi, the UI is expanded now if the input already has focus; otherwise
        // HandleInputFocusAsync expands it when focus arrives.
        if (showSearchUi)
        {
            // Request that Expand UI be shown on focus.
            _shouldShowSearchUiOnFocus = true;

            if (_hasInputFocus && !_isSearching)
            {
                SetIsSearching(value: true, IsForLinkInNote, IsUpdatingExistingText, setFocus: false);
            }
        }
        else
        {
            _shouldShowSearchUiOnFocus = false;
        }

        // Focus is always moved through JavaScript by element id, whether or not the UI was asked
        // to expand.
        await VenusJS.DomUtilsInvokeVoidAsync("focusElementById", SearchInputId);
    }
    
    public async Task SelectAllText()
    {
        // Blank text selects nothing; otherwise the whole text is selected, for example 0 to 5 for
        // "hello".
        if (string.IsNullOrWhiteSpace(DisplayQueryText))
            return;
        
        await SetCursorSelectionRangeAsync(0, DisplayQueryText.Length);
    }
    
    public Guid GetSourceThoughtId()
    {
        return _sourceThoughtId;
    }

    public void SetLinkRelation(LinkRelation direction)
    {
        // Unlike UpdateLinkRelation, this also works while linking, which is how the
        // LinkDirectionSelector changes the relation.
        _linkRelation = direction;
        StateHasChanged();
    }

    public void OnSearchOutputTabChanged(SearchResultTypeTab currentSearchResultTypeTab)
    {
        // A new tab can take keyboard auto-selection again on its next batch, and focus returns to
        // the input with the UI expanded.
        _hasFirstSearchResultBatchForTabBeenDisplayed = false;
        _searchOutputCurrentTab = currentSearchResultTypeTab;

        _ = FocusSearchBarAsync(showSearchUi: true);
    }

    [JSInvokable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public async Task OnTabKeyPressedAsync()
    {
        // Does nothing when the parent gives no tab handler.
        if (OnGoToNextResultTypeTabAsync != null)
            await OnGoToNextResultTypeTabAsync();
    }

    [JSInvokable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public async Task OnShiftTabKeyPressedAsync()
    {
        if (OnGoToPreviousResultTypeTabAsync != null)
            await OnGoToPreviousResultTypeTabAsync();
    }

    private void HandleContainerActivated(object sender, Guid containerId)
    {
        // Makes this instance the locator's current search input when its own page container
        // becomes active.
        if (containerId == ParentContainerId)
            SearchInputLocator.SetCurrent(this);
    }

    [JSInvokable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public async Task<bool> OnSearchInputPasteAsync(string text)
    {
        try
        {
            // Skip if in linking mode
            if (_isLinking || IsForLinkInNote)
                return false;

            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Check if this is a paste of a previously copied thought
            var clientInfo = InteractionContext.ClientInfo;
            var bundle = clientInfo.LastCopiedThoughtClipboardBundle;
            var pastedText = text.Trim();

            // Detect paste: bundle exists AND clipboard text matches the thought's display name
            // This means the user pasted the thought name into the search box
            if (bundle != null && bundle.NormalThoughts.Any() &&
                pastedText == clientInfo.LastCopiedThoughtName)
            {
                // The search is dismissed before the paste, and the thoughts go under the active
                // thought.
                await ResetAsync(dismiss: true);

                await BrainContext.PasteThoughtsAsync(
                    BrainContext.ActiveThought.Id, bundle, false, false);
                // Returning true tells the JavaScript handler to suppress the default paste into
                // the input.
                return true; // Handled, don't do default paste
            }

            return false; // Not a thought paste, allow default paste behavior
        }
        catch
        {
            // Fall through to default paste behavior on error
            return false;
        }
    }
    
    
    //
    // Dispose
    //
    #pragma warning disable CA1416 // This call site is reachable on all platforms. '...' is unsupported on: ...
    public void Dispose()
    #pragma warning restore CA1416
    {
        // The flag is set first so that the polling loop and OnAfterRenderAsync stop before the
        // rest of the teardown runs.
        _isDisposed = true;
        _indexStatusPollingCts?.Cancel();
        // Unsubscribe from events
        AppStateManager.ContainerActivated -= HandleContainerActivated;
        
        SearchInputLocator.Remove(this);
        _queryChangeDebouncer?.Dispose();
        _searchDebouncer?.Dispose();
        
        #pragma warning disable CS4014 // Call is not awaited
        // The JavaScript paste handler is unregistered on the next render, and the object
        // reference is released only after that, so JavaScript does not keep using a released
        // reference.
        VenusJS.QueueActionOnNextRender(async ()=>
        {
            await VulcanJS.VulcanUtilsInvokeVoidAsync("unregisterSearchPasteHandler", SearchInputId);
            _objRef?.Dispose();
        });
        #pragma warning restore CS4014
    }
}
