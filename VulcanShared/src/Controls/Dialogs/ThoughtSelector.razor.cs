/*
 * A Blazor component for finding thoughts by name. The user can pick one thought, collect several
 * as chips, or create new thoughts from the typed text, and the outcome goes to the caller as a
 * ThoughtSelectorResult through OnThoughtSelected. The tree is built by hand. It nests a
 * SearchInputControl that receives callbacks for keys, query splitting and creation. Results come
 * back through the input control's DisplaySearchResults event, which is subscribed after the first
 * render. They are then filtered against the chips and shown in a SearchOutputControl. Focus
 * changes are deferred through flags that event handlers set and OnAfterRenderAsync consumes with
 * VenusJS calls once the DOM exists.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus;
using Venus.Controls;
using Venus.Controls.Menu;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Commands;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Services;
using WelreLio.Search;

namespace VulcanShared.Controls.Dialogs;

/// <summary>
/// Implements IAsyncDisposable so that on teardown the JS keyboard listener is detached, the
/// results subscription is removed and the menu data is disposed.
/// </summary>
public class ThoughtSelector : VenusComponentBase, IAsyncDisposable
{
    #region Parameters

    /// <summary>
    /// Supplies the brain context, brain settings, client info and navigation state.
    /// InitializeAsync returns at once when this or its BrainContext is null, so shortcuts, type
    /// and tag lists, recents and pins then keep their empty defaults.
    /// </summary>
    [CascadingParameter]
    public IInteractionContext? InteractionContext { get; set; }

    [Parameter]
    public string PlaceholderText { get; set; } = "";

    [Parameter]
    public bool AllowCreation { get; set; }

    /// <summary>
    /// A value left at Guid.Empty is replaced in InitializeAsync with the active thought's Id. The
    /// result is handed to StartLinking on first render and used as the link source by both Enter
    /// handlers.
    /// </summary>
    [Parameter]
    public Guid SourceThoughtId { get; set; } = Guid.Empty;

    /// <summary>
    /// Paired with SourceThoughtId when new thoughts are created. With NoValue, created thoughts
    /// are not reported in AlreadyLinkedThoughtIds.
    /// </summary>
    [Parameter]
    public LinkRelation LinkRelation { get; set; } = LinkRelation.Child;

    /// <summary>
    /// Passed negated, both as the input control's SearchCurrentBrainOnly and as the
    /// current-brain-only flag of the recents lookup.
    /// </summary>
    [Parameter]
    public bool AllowMultipleBrains { get; set; }

    /// <summary>
    /// Read only by the recent-thoughts lookup in InitializeAsync.
    /// </summary>
    [Parameter]
    public bool ExcludeActiveThought { get; set; }

    /// <summary>
    /// Gates loading both recents and pins, so the pins button can only have content when this is
    /// true.
    /// </summary>
    [Parameter]
    public bool ShowRecentsAndPins { get; set; }

    /// <summary>
    /// Passed through unchanged to the SearchOutputControl.
    /// </summary>
    [Parameter]
    public bool OnlyShowWritableThoughts { get; set; }

    /// <summary>
    /// Takes effect only together with AllowCreation: both are needed for the type and tag pills,
    /// the toolbar, and loading the type and tag trees.
    /// </summary>
    [Parameter]
    public bool ShowTypeAndTags { get; set; }

    /// <summary>
    /// When true, picking a result, a recent or a pin toggles a chip instead of raising
    /// OnThoughtSelected at once. Clearing the input after a custom action is also suppressed, so
    /// BuildDisplayTextAfterSelection can rewrite the text itself.
    /// </summary>
    [Parameter]
    public bool MultiSelectMode { get; set; }

    /// <summary>
    /// When true, URL-like input (e.g. www.google.com) is returned as UrlString for the caller
    /// to create a weblink. When false, everything is treated as a thought name.
    /// </summary>
    [Parameter]
    public bool TreatUrlAsLink { get; set; }

    /// <summary>
    /// When true, initial keyboard focus goes to the Create button (if available) instead of the first search result.
    /// Useful when the Create button represents the safest or most common action.
    /// </summary>
    [Parameter]
    public bool PreferCreateButtonSelection { get; set; }

    /// <summary>
    /// Raised with a one-thought result for an immediate pick. HandleCreateThoughtClickedAsync
    /// raises it with the created thoughts followed by the chipped ones.
    /// </summary>
    [Parameter]
    public EventCallback<ThoughtSelectorResult> OnThoughtSelected { get; set; }

    /// <summary>
    /// Called by Dismiss, which runs on Escape in the input and on the primary action when there
    /// are no chips and no text.
    /// </summary>
    [Parameter]
    public Action? OnDismissRequested { get; set; }

    /// <summary>
    /// Invoked after each results update and each chip toggle, before the re-render is requested.
    /// </summary>
    [Parameter]
    public Action? OnContentChanged { get; set; }

    #endregion

    #region Injects

    [Inject]
    private ICoreAppActions CoreAppActions { get; set; } = null!;

    [Inject]
    private VenusJS VenusJS { get; set; } = null!;

    [Inject]
    private VulcanClientInfo ClientInfo { get; set; } = null!;

    /// <summary>
    /// Lends brain contexts for results from other brains. Each one borrowed in
    /// HandleSearchResultSelected is released again in a finally block.
    /// </summary>
    [Inject]
    private ShortUseBrainContextCache ShortUseBrainContextCache { get; set; } = null!;

    [Inject]
    private VulcanCommandManager VulcanCommandManager { get; set; } = null!;

    [Inject]
    private VulcanInteractionManager InteractionManager { get; set; } = null!;

    [Inject]
    private ILocalizer Localizer { get; set; } = null!;

    #endregion

    #region State Fields

    private MenuToolbar? _menuToolbar;
    private SearchInputControl? _searchInputControl;
    private SearchOutputControl? _searchOutputControl;
    /// <summary>
    /// Cascaded to all child content as a fixed value, so children can read it but are not
    /// re-rendered when it changes.
    /// </summary>
    private SearchInputLocator _searchInputLocator = new SearchInputLocator();
    /// <summary>
    /// Unique per instance, for example "thoughtSelector_" plus 32 hex digits from the "N" format.
    /// It scopes updateKeyboardSelectableElements to this selector's container.
    /// </summary>
    private string _containerId = $"thoughtSelector_{Guid.NewGuid():N}";

    /// <summary>
    /// Element ID of the search input rendered by this component.
    /// </summary>
    private const string SearchInputElementId = "thoughtSelectorSearchInput";

    /// <summary>
    /// Separator used to delimit multiple thought names when creating several thoughts at once.
    /// </summary>
    private const char ThoughtNameSeparator = ';';

    /// <summary>
    /// Gets the portion of the display text that should be used for search queries,
    /// i.e. the text after the last semicolon separator (or the whole text if no separator exists).
    /// </summary>
    private string GetActiveQueryFromDisplayText(string? displayText)
    {
        // Empty and null both give an empty query, so nothing is searched.
        if (string.IsNullOrEmpty(displayText))
        {
            return "";
        }

        // Only the last separator counts. For "Apple; Pear; Plu" it is the one before " Plu", and
        // the query becomes "Plu".
        int lastSemicolon = displayText.LastIndexOf(ThoughtNameSeparator);

        // The result is trimmed, so "Apple; " gives "" and the search stays idle until a new name
        // is typed. Passed as GetSearchQueryFromDisplayText, so only the segment being typed is
        // searched.
        return (lastSemicolon < 0 ? displayText : displayText.Substring(lastSemicolon + 1)).Trim();
    }

    /// <summary>
    /// Parses the display text into a list of thought names separated by semicolons,
    /// filtering out empty segments.
    /// </summary>
    private List<string> ParseThoughtNamesToCreate(string? displayText)
    {
        // For example "Apple; ; Pear ;" yields ["Apple", "Pear"]. Duplicates are kept, so "A; A"
        // asks for two creations named "A".
        List<string> names = new();

        if (string.IsNullOrWhiteSpace(displayText))
        {
            return names;
        }

        // Every semicolon splits, including one inside a name; there is no escaping.
        string[] segments = displayText.Split(ThoughtNameSeparator);

        foreach (var segment in segments)
        {
            string trimmed = segment.Trim();

            if (!string.IsNullOrEmpty(trimmed))
            {
                names.Add(trimmed);
            }
        }

        return names;
    }

    /// <summary>
    /// Builds the display text that should remain in the search bar after selecting
    /// an existing thought, preserving previously entered segments and dropping the
    /// currently active (post-final-semicolon) query so only the selected thought remains.
    /// </summary>
    private string BuildDisplayTextAfterSelection(string? current)
    {
        // Used only when a thought is newly chipped, to rewrite the input text captured at the
        // moment of selection.
        if (string.IsNullOrEmpty(current))
        {
            return "";
        }

        // For "Apple; Pe" the last separator is at index 5, so the result is "Apple;" plus a
        // space, "Apple; ", ready for the next name.
        int lastSemicolon = current.LastIndexOf(ThoughtNameSeparator);

        if (lastSemicolon < 0)
        {
            // No semicolon: single-thought mode (or existing mode before multi-mode).
            // Selecting an existing thought should fully replace what was typed.
            return "";
        }

        // Keep everything up to and including the last semicolon, then add a trailing space.
        return current.Substring(0, lastSemicolon + 1) + " ";
    }

    /// <summary>
    /// Type and tag trees used by the toolbar's custom menus. They are loaded only when
    /// AllowCreation and ShowTypeAndTags are both set.
    /// </summary>
    private ItemTree<Thought>? _typesList;
    private ItemTree<Thought>? _tagsList;
    /// <summary>
    /// Tag ids applied to every created thought and shown as selected in the tag menu. This set is
    /// passed by reference, so the menu sees later toggles.
    /// </summary>
    private HashSet<Guid> _selectedTagIds = new();
    /// <summary>
    /// Tag objects cached for the pills, keyed by id. An id can be in _selectedTagIds with no entry
    /// here if the fetch failed; it is then applied but not shown.
    /// </summary>
    private Dictionary<Guid, Thought> _selectedTags = new();
    /// <summary>
    /// Guid.Empty means untyped. A type pill needs both this id and a cached _selectedType.
    /// </summary>
    private Guid _selectedTypeId;
    private Thought? _selectedType;
    /// <summary>
    /// True while any of the current, other or public brain searches reported by the last event is
    /// running. It chooses between the spinner and the "no results" text.
    /// </summary>
    private bool _isSearchInProgress;
    /// <summary>
    /// Only the keys are read here. The recents button shows the first ten of them.
    /// </summary>
    private Dictionary<Thought, string> _recentThoughts = new();
    private List<Thought> _pinsList = new();
    private ThoughtListMenuControl? _recentThoughtsMenuControl;
    private ThoughtListMenuControl? _pinsMenu;
    /// <summary>
    /// The latest unfiltered results from the input control. It is null before the first results
    /// event and after ClearAsync.
    /// </summary>
    private List<SearchResult>? _currentSearchResults;

    /// <summary>
    /// Disposed before it is rebuilt in LoadMenuData, and again in DisposeAsync.
    /// </summary>
    private MenuData? _menuData;

    /// <summary>
    /// Thoughts currently selected via the chip UI for multi-select mode.
    /// </summary>
    private List<Thought> _selectedThoughts = new();

    /// <summary>
    /// Index of the last chip armed by a backspace keypress at the start of the query.
    /// A second backspace activates removal of this chip.
    /// </summary>
    private int _backspaceArmedIndex = -1;

    /// <summary>
    /// ID of the primary action button, used to focus it with keyboard navigation.
    /// </summary>
    private const string PrimaryActionKeyboardId = "create-thought";

    /// <summary>
    /// Static and shared by every instance.
    /// </summary>
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.Dialogs.ThoughtSelector");

    /// <summary>
    /// List of command IDs that should have their keyboard shortcuts displayed in this component.
    /// </summary>
    private static readonly string[] AllowedCommandIds = new[]
    {
        "Brain.ActivateTag",
        "Brain.ActivateType"
    };

    /// <summary>
    /// Stays null when InitializeAsync returned early or shortcut resolution threw.
    /// </summary>
    private string[]? _allowedKeyboardShortcuts;

    /// <summary>
    /// Gets the allowed keyboard shortcuts for the menu buttons. Resolved asynchronously from command IDs.
    /// </summary>
    public string[]? AllowedKeyboardShortcuts => _allowedKeyboardShortcuts;

    /// <summary>
    /// Each of these three flags is set by a handler and consumed once by OnAfterRenderAsync,
    /// because the JS focus and selection calls need the freshly rendered elements.
    /// </summary>
    private bool _shouldSelectCreateButtonAfterRender;
    private bool _shouldSelectFirstResultAfterRender;
    private bool _shouldRefocusCreateButtonAfterRender;

    #endregion

    #region Computed Properties

    /// <summary>
    /// Null whenever the cascaded context is missing. Most handlers check for that before doing
    /// brain work.
    /// </summary>
    private BrainContext? BrainContext => InteractionContext?.BrainContext;

    /// <summary>
    /// Tooltip for the primary action when chips exist. For 2 chips and text "Apple; Pear" it
    /// formats LinkAndCreate with "2" and "\"Apple\", \"Pear\"".
    /// </summary>
    private string PrimaryActionTooltip
    {
        get
        {
            if (_selectedThoughts.Count == 0)
            {
                // With no chips there is no tooltip; null! only silences the nullable warning.
                return null!;
            }

            // "N0" gives a culture-formatted whole number, for example 1,234 in English cultures.
            string countText = _selectedThoughts.Count.ToString("N0");

            // The input text is read at render time, so the tooltip follows the text whenever
            // HandleQueryChanged triggers a render.
            List<string> thoughtNamesToCreate = ParseThoughtNamesToCreate(_searchInputControl?.DisplayQueryText);

            if (thoughtNamesToCreate.Count > 0)
            {
                string thoughtNamesText = string.Join(", ", thoughtNamesToCreate.Select(n => $"\"{n}\""));

                return Localizer.Format("ThoughtSelector.LinkAndCreate", countText, thoughtNamesText);
            }
            else
            {
                return Localizer.Format("ThoughtSelector.LinkSelected", countText);
            }
        }
    }

    /// <summary>
    /// Builds chip UI fragments for all currently selected thoughts (used by SearchInputControl).
    /// </summary>
    private RenderFragment RenderSelectedChips => (__builder) =>
    {
        // Each chip's index is compared with _backspaceArmedIndex, so only the armed chip gets the
        // accent ring and the forced remove icon.
        for (int i = 0; i < _selectedThoughts.Count; i++)
        {
            var thought = _selectedThoughts[i];
            bool isArmed = i == _backspaceArmedIndex;

            __builder.OpenElement(0, "span");
            __builder.AddAttribute(1, "class", "inline-flex rounded-md " + (isArmed ? "ring-2 ring-vapp-accent" : ""));
            // The remove click toggles the captured thought through HandleMultiSelectThoughtAsync.
            // Because the thought is already chipped, the toggle removes it.
            RenderRemovableThought(__builder, thought, EventCallback.Factory.Create(this, () => HandleMultiSelectThoughtAsync(thought)), isChip: true, isArmed: isArmed);
            __builder.CloseElement();
        }
    };

    #endregion

    #region Rendering

    /// <summary>
    /// The outer div carries _containerId, so keyboard-selectable lookups can be limited to this
    /// selector.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", _containerId);
        __builder.AddAttribute(2, "class", "flex flex-col gap-1");
        __builder.OpenComponent<CascadingValue<SearchInputLocator>>(3);
        __builder.AddComponentParameter(4, "Value", _searchInputLocator);
        __builder.AddComponentParameter(5, "IsFixed", true);
        __builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderSelectorContent);
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    private void RenderSelectorContent(RenderTreeBuilder builder)
    {
        // Type and tag pills appear only when creation with type and tags is enabled, because only
        // then can they affect anything.
        if (AllowCreation && ShowTypeAndTags)
        {
            // Both checks are needed: SetThoughtType can set the id before the thought is fetched,
            // and a failed fetch leaves no object to render.
            if (_selectedTypeId != Guid.Empty && _selectedType != null)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "flex flex-row items-center gap-1 flex-wrap");
                RenderRemovableThought(builder, _selectedType, EventCallback.Factory.Create(this, RemoveThoughtTypeAsync));
                builder.CloseElement();
            }

            if (_selectedTags.Count > 0)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "flex flex-row items-center gap-1 flex-wrap");

                foreach (var tag in _selectedTags.Values)
                {
                    RenderRemovableThought(builder, tag, EventCallback.Factory.Create(this, () => ToggleThoughtTagAsync(tag.Id)));
                }

                builder.CloseElement();
            }
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "flex flex-row items-center gap-1 min-w-0");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "flex-grow min-w-0");
        builder.OpenComponent<SearchInputControl>(8);
        builder.AddComponentParameter(9, "SearchInputId", SearchInputElementId);
        builder.AddComponentParameter(10, "InputMode", SearchInputMode.ThoughtSelector);
        builder.AddComponentParameter(11, "SearchMode", SearchMode.ThoughtName);
        builder.AddComponentParameter(12, "AllowCreation", AllowCreation);
        builder.AddComponentParameter(13, "SearchCurrentBrainOnly", !AllowMultipleBrains);
        builder.AddComponentParameter(14, "PlaceholderOverride", PlaceholderText);
        builder.AddComponentParameter(15, "PreferCreateButtonSelection", PreferCreateButtonSelection);
        // Lets the input control search only the segment after the last semicolon while the whole
        // multi-name text stays on screen.
        builder.AddComponentParameter(16, "GetSearchQueryFromDisplayText", new Func<string, string>(GetActiveQueryFromDisplayText));
        builder.AddComponentParameter(17, "OnCreateThoughtClickedAsync", new Func<Guid, LinkRelation, Task>(HandleCreateThoughtClickedAsync));
        // Re-renders on each change of the searching state so the spinner logic below sees it.
        builder.AddComponentParameter(18, "OnIsSearchingChanged", new Action(StateHasChanged));
        builder.AddComponentParameter(19, "OnQueryChanged", new Action(HandleQueryChanged));
        builder.AddComponentParameter(20, "OnEscapeKeyPressed", new Action(Dismiss));
        builder.AddComponentParameter(21, "OnEnterPressedAsync", new Func<Task>(HandleDefaultEnterAsync));
        builder.AddComponentParameter(22, "OnPrimaryActionPressedAsync", new Func<Task>(HandlePrimaryActionEnterAsync));
        builder.AddComponentParameter(23, "OnBackspaceAtStartAsync", new Func<Task>(HandleBackspaceAtStartAsync));
        builder.AddComponentParameter(24, "OnAnyKeyDownAsync", new Func<KeyboardEventArgs, Task>(HandleAnyKeyDownAsync));
        // Tells the input control that chips exist even when the text is empty, which enables the
        // primary action.
        builder.AddComponentParameter(25, "HasPendingSelections", _selectedThoughts.Count > 0);
        builder.AddComponentParameter(26, "PrimaryActionTooltip", PrimaryActionTooltip);
        // Null when nothing is chipped, so the input renders no chip area.
        builder.AddComponentParameter(27, "SelectedChipsFragment", _selectedThoughts.Count > 0 ? RenderSelectedChips : null);
        // The reference is assigned only after the render that creates the child. It is therefore
        // null during the first render, and the results section below is skipped then.
        builder.AddComponentReferenceCapture(28, value => _searchInputControl = (SearchInputControl)value);
        builder.CloseComponent();
        builder.CloseElement();

        // The toolbar holds the type and tag menus. ActivateTypeMenu and ActivateTagMenu do
        // nothing while it is absent.
        if (AllowCreation && ShowTypeAndTags)
        {
            builder.OpenElement(29, "div");
            builder.OpenComponent<MenuToolbar>(30);
            builder.AddComponentParameter(31, "MenuData", _menuData);
            builder.AddComponentParameter(32, "GetCustomRenderFragmentFunc", new Func<string, RenderFragment?>(GetCustomRenderFragment));
            builder.AddComponentParameter(33, "OnMenuClosed", new Action(HandleMenuClosed));
            builder.AddComponentReferenceCapture(34, value => _menuToolbar = (MenuToolbar)value);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Pins count on their own here, but they are only loaded under ShowRecentsAndPins, so in
        // practice both buttons depend on that flag.
        if ((ShowRecentsAndPins && _recentThoughts.Count > 0) || _pinsList.Count > 0)
        {
            builder.OpenComponent<ButtonGroup>(35);
            builder.AddAttribute(36, "ChildContent", (RenderFragment)(group =>
            {
                if (_recentThoughts.Count > 0)
                {
                    // Recents are capped at the first ten keys. Pins are passed in full.
                    RenderThoughtListMenu(group, _recentThoughts.Keys.Take(10).ToList(), "clock", Localizer["ThoughtSelector.RecentThoughts"],
                        HandleRecentThoughtClickedAsync, control => _recentThoughtsMenuControl = control);
                }

                if (_pinsList.Count > 0)
                {
                    RenderThoughtListMenu(group, _pinsList, "map-pin", Localizer["BrainToolbar.Pins"],
                        HandlePinThoughtClickedAsync, control => _pinsMenu = control);
                }
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();

        // Reached on the first render, before the input control's reference exists, so neither
        // results nor status can be shown yet.
        if (_searchInputControl == null)
        {
            return;
        }

        // Counted after filtering, so chipped thoughts are excluded. For 3 thought results that
        // are all chipped the count is 0 and no output control is rendered.
        int visibleResultCount = _currentSearchResults == null ? 0 : FilterSearchResults(_currentSearchResults)?.Count ?? 0;

        if (visibleResultCount > 0)
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "max-h-[300px] overflow-y-auto border rounded-lg border-vapp-border-subtle text-sm");
            builder.AddAttribute(39, "style", "scroll-padding-top: 25px;");
            builder.OpenComponent<SearchOutputControl>(40);
            builder.AddComponentParameter(41, "IsThoughtSelector", true);
            builder.AddComponentParameter(42, "OnlyShowWritableThoughts", OnlyShowWritableThoughts);
            builder.AddComponentParameter(43, "CustomSearchActionWithSource", new Action<SearchResult, bool>(HandleSearchResultSelectedWithSource));
            builder.AddComponentParameter(44, "CustomSearchActionForRecentThought", new Action<Thought>(HandleRecentThoughtClicked));
            builder.AddComponentParameter(45, "SearchResultsFilter", new Func<List<SearchResult>?, List<SearchResult>?>(FilterSearchResults));
            // In multi-select mode the output control leaves the input text alone after a custom
            // action. HandleMultiSelectThoughtAsync then trims the text itself.
            builder.AddComponentParameter(46, "SuppressInputResetForCustomAction", MultiSelectMode);
            builder.AddComponentReferenceCapture(47, value => _searchOutputControl = (SearchOutputControl)value);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (!string.IsNullOrWhiteSpace(_searchInputControl.DisplayQueryText))
        {
            if (_isSearchInProgress)
            {
                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "class", "pl-1");
                builder.OpenComponent<Spinner>(50);
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if ((_currentSearchResults == null || _currentSearchResults.Count == 0) && !AllowCreation)
            {
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "text-sm px-2");
                builder.AddContent(53, Localizer["SearchOutput.NoResultsFound"]);
                builder.CloseElement();
            }
        }
    }

    /// <summary>
    /// Renders a thought with an overlay icon that removes it when clicked.
    /// Chips additionally show the icon while armed and truncate long names.
    /// </summary>
    private void RenderRemovableThought(RenderTreeBuilder builder, Thought thought, EventCallback onRemove, bool isChip = false, bool isArmed = false)
    {
        // The overlay's red background and xmark icon mark the wrapped thought as removable.
        // onRemove decides what removal does.
        builder.OpenComponent<HoverIconOverlay>(0);
        builder.AddComponentParameter(1, "FAIcon", "xmark");
        builder.AddComponentParameter(2, "BackgroundColorClass", "bg-[#ff0000]");
        builder.AddComponentParameter(3, "IconColorClass", "text-[#ffffff]");

        if (isChip)
        {
            // Chips keep the remove icon visible while armed, so the second backspace is
            // signalled.
            builder.AddComponentParameter(4, "ForceShowIcon", isArmed);
        }

        builder.AddComponentParameter(5, "OnClick", onRemove);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<ContentAreaThoughtControl>(7);
            content.AddComponentParameter(8, "Thought", thought);
            // Requires a non-null InteractionContext for the settings and client id.
            content.AddComponentParameter(9, "BrainSettings", InteractionContext!.BrainSettings);
            content.AddComponentParameter(10, "ClientId", InteractionContext.ClientInfo.ClientId);
            content.AddComponentParameter(11, "CanWrite", false);
            content.AddComponentParameter(12, "ShowIconPlaceholder", false);

            if (isChip)
            {
                content.AddComponentParameter(13, "Truncate", true);
                content.AddComponentParameter(14, "MaxWidthClass", "max-w-[20rem]");
            }

            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shared by the recents and pins buttons: both are compact, icon-only menus that report the
    /// clicked thought's Id to their own handler.
    /// </summary>
    private void RenderThoughtListMenu(RenderTreeBuilder builder, List<Thought> thoughts, string icon, string label,
        Func<Guid, Task> onThoughtClicked, Action<ThoughtListMenuControl> captureReference)
    {
        builder.OpenComponent<ThoughtListMenuControl>(0);
        builder.AddComponentParameter(1, "ThoughtList", thoughts);
        builder.AddComponentParameter(2, "FAIcon", icon);
        builder.AddComponentParameter(3, "Label", label);
        builder.AddComponentParameter(4, "OnThoughtClickedAsync", onThoughtClicked);
        builder.AddComponentParameter(5, "OnMenuClosed", new Action(HandleMenuClosed));
        builder.AddComponentParameter(6, "UseCompactButton", true);
        builder.AddComponentParameter(7, "ShowLabel", false);
        builder.AddComponentReferenceCapture(8, value => captureReference((ThoughtListMenuControl)value));
        builder.CloseComponent();
    }

    #endregion

    #region Lifecycle Methods

    /// <summary>
    /// Runs in order: shortcut resolution, placeholder and source defaults, type and tag trees with
    /// menu data, then recents and pins. Any missing context skips all of it.
    /// </summary>
    protected override async Task InitializeAsync()
    {
        if (InteractionContext is null || BrainContext is null)
            return;

        try
        {
            // The bindings returned here are what GetKeyboardShortcutsForCommands turns into
            // shortcut strings for the two allowed command ids.
            var commandIds = await ClientInfo.GetInputBindingsAsync();

            _allowedKeyboardShortcuts = VulcanCommandManager.GetKeyboardShortcutsForCommands(AllowedCommandIds, commandIds);
        }
        catch (Exception e)
        {
            // The failure is only logged, and initialization goes on without shortcuts.
            logger.Error(LogMessage.Create($"Failed to resolve allowed command IDs to keyboard shortcuts: {e.Message}"));
            _allowedKeyboardShortcuts = null;
        }

        if (string.IsNullOrEmpty(PlaceholderText))
        {
            // An empty placeholder parameter is replaced with the localized default.
            PlaceholderText = Localizer["SearchInput.ThoughtNamePlaceholder"];
        }

        // Default Source Thought to active thought
        if (SourceThoughtId == Guid.Empty)
        {
            // With no active thought the source stays Guid.Empty, so created thoughts are not
            // reported as already linked.
            SourceThoughtId = BrainContext?.ActiveThought?.Id ?? Guid.Empty;
        }

        if (AllowCreation && ShowTypeAndTags)
        {
            // Both trees load before LoadMenuData builds the toolbar whose custom fragments render
            // them.
            _typesList = await BrainContext!.GetThoughtTypeTreeAsync();
            _tagsList = await BrainContext!.GetThoughtTagTreeAsync();
            LoadMenuData();
        }

        if (ShowRecentsAndPins)
        {
            // Keyed by Thought; ExcludeActiveThought and the negated AllowMultipleBrains shape the
            // lookup.
            _recentThoughts = await InteractionManager.GetRecentThoughtsFromIdsAsync(InteractionContext, ExcludeActiveThought, !AllowMultipleBrains);
            if (BrainContext != null)
            {
                // The user meta brain gets an empty pin list, so it never shows a pins button.
                if (BrainContext.IsUserMetaBrain)
                {
                    _pinsList = new List<Thought>();
                }
                else
                {
                    _pinsList = await BrainContext.GetPinsAsync();
                }
            }
        }
    }

    /// <summary>
    /// Setup on first render depends on the captured input reference. The three deferred flags are
    /// then handled in order. If several are set in one pass, the last JS selection call decides
    /// the final keyboard selection.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        if (firstRender && _searchInputControl != null)
        {
            if (AllowCreation)
            {
                // Starts linking against the resolved SourceThoughtId only when new thoughts may
                // be created.
                _searchInputControl.StartLinking(SourceThoughtId, LinkRelation);
            }

            // Subscribed here because the reference does not exist before the first render.
            // DisposeAsync removes this handler.
            _searchInputControl.DisplaySearchResults += HandleSearchResultsUpdated;
        }

        // Handle deferred keyboard selection when Create button should be selected
        if (_shouldSelectCreateButtonAfterRender)
        {
            // Each flag is cleared before the awaits, so a render that happens during the JS calls
            // does not repeat the same selection.
            _shouldSelectCreateButtonAfterRender = false;
            // Explicitly update keyboard selectable elements in case the Create button appeared late
            await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements", _containerId);
            // Now select the Create button
            await VenusJS.VenusUtilsInvokeVoidAsync("focusKeyboardSelectableElementById", PrimaryActionKeyboardId);
            if (_searchInputControl != null)
            {
                // After the Create button is marked for keyboard selection, focus returns to the
                // search bar.
                await _searchInputControl.FocusSearchBarAsync(true);
            }
        }

        // Handle deferred keyboard selection when search results arrive
        if (_shouldSelectFirstResultAfterRender)
        {
            _shouldSelectFirstResultAfterRender = false;
            // Explicitly update keyboard selectable elements in case search results appeared late
            await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements", _containerId);
            // Now select the first result
            await VenusJS.VenusUtilsInvokeVoidAsync("selectFirstElementInGroup", 0);
        }

        // Handle deferred focus for Create button when PreferCreateButtonSelection is enabled
        if (_shouldRefocusCreateButtonAfterRender)
        {
            _shouldRefocusCreateButtonAfterRender = false;
            // Explicitly update keyboard selectable elements in case search results appeared late
            await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements", _containerId);
            // Now focus the Create button
            await VenusJS.VenusUtilsInvokeVoidAsync("focusKeyboardSelectableElementById", PrimaryActionKeyboardId);
        }
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// LoadMenuData runs only from InitializeAsync with type and tags enabled. It primes the
    /// injected InteractionManager with just the context, then builds the CreateThoughtToolbar menu
    /// against it.
    /// </summary>
    private void LoadMenuData()
    {
        // Initialize InteractionManager with current state so CanDoFunc works
        InteractionManager.Initialize(
            InteractionContext,
            null, // CoreThought not needed for ThoughtSelector
            null, // ShadowPlexProcessor not needed
            null, // auditionFeed not needed
            null, // thoughtHistory not needed
            null, // storageInfoControl not needed
            null, // storageInfoService not needed
            null, // onChange callback not needed
            null, // brainVisual not needed
            null, // openBrainVisual not needed
            null, // DateTime not needed
            null, // Thought ID not needed
            null // ChangeCurrentPageLogics not needed
        );

        // Any earlier menu data is disposed before being replaced.
        _menuData?.Dispose();
        _menuData = VulcanCommandManager.GetMenuData("CreateThoughtToolbar", InteractionManager);
    }

    /// <summary>
    /// Maps the toolbar's custom fragment ids to this selector's type and tag menus. Any other id
    /// throws.
    /// </summary>
    private RenderFragment? GetCustomRenderFragment(string id)
    {
        return id switch
        {
            "SetTypeCustomRenderFragment" => SetTypeCustomRenderFragment,
            "SetTagsCustomRenderFragment" => SetTagsCustomRenderFragment,
            _ => throw new Exception($"Unexpected id: {id}"),
        };
    }

    /// <summary>
    /// The type menu shows at most 200 entries and marks only _selectedTypeId as selected. Creating
    /// a new type from it goes through SubmitCreateTypeAsync.
    /// </summary>
    private RenderFragment SetTypeCustomRenderFragment => (__builder) =>
    {
        __builder.OpenComponent<ThoughtListMenu>(0);
        __builder.AddComponentParameter(1, "ThoughtTree", _typesList);
        __builder.AddComponentParameter(2, "OnThoughtClickedAsync", new Func<Guid, Task>(SetThoughtType));
        __builder.AddComponentParameter(3, "CreateNewLocalizationString", "ThoughtContextMenu.NewType");
        __builder.AddComponentParameter(4, "ShowSelected", true);
        __builder.AddComponentParameter(5, "AllowRightClick", false);
        __builder.AddComponentParameter(6, "SelectedThoughtIds", new HashSet<Guid>() { _selectedTypeId });
        __builder.AddComponentParameter(7, "OnCreateNewClickedCallbackAsync", new Func<string, Task>(SubmitCreateTypeAsync));
        __builder.AddComponentParameter(8, "MaxDisplayCount", 200);
        __builder.AddComponentParameter(9, "OnEscapeKeyPressed", new Action(HandleMenuEscapePressed));
        __builder.AddAttribute(10, "CustomMenuItemFragment", (RenderFragment)(item =>
        {
            item.OpenElement(11, "div");
            item.AddAttribute(12, "class", "cursor-pointer flex place-items-start px-1 py-1 text-sm hover:bg-vapp-btn-hover transition ease-out");
            item.AddAttribute(13, "role", "menuitem");
            item.AddAttribute(14, "tabindex", "-1");
            // The extra "Untyped" row clears the type through RemoveThoughtTypeAsync instead of
            // selecting a tree entry.
            item.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveThoughtTypeAsync));

            item.OpenElement(16, "div");
            item.AddAttribute(17, "class", "w-6 mr-1 text-center");
            // The check mark appears on "Untyped" only while no type is chosen.
            if (_selectedTypeId == Guid.Empty)
            {
                item.AddMarkupContent(18, "<i class=\"fas fa-fw fa-check\"></i>");
            }
            item.CloseElement();

            item.OpenElement(19, "div");
            item.AddContent(20, Localizer["ThoughtContextMenu.Untyped"]);
            item.CloseElement();

            item.CloseElement();
        }));
        __builder.CloseComponent();
    };

    /// <summary>
    /// Each tag click toggles that tag, so several can be chosen. Creating a new tag adds it as
    /// selected.
    /// </summary>
    private RenderFragment SetTagsCustomRenderFragment => (__builder) =>
    {
        __builder.OpenComponent<ThoughtListMenu>(0);
        __builder.AddComponentParameter(1, "ThoughtTree", _tagsList);
        __builder.AddComponentParameter(2, "OnThoughtClickedAsync", new Func<Guid, Task>(async (Guid clickedThoughtId) => ToggleThoughtTagAsync(clickedThoughtId)));
        __builder.AddComponentParameter(3, "CreateNewLocalizationString", "ThoughtContextMenu.NewTag");
        __builder.AddComponentParameter(4, "ShowSelected", true);
        __builder.AddComponentParameter(5, "AllowRightClick", false);
        __builder.AddComponentParameter(6, "SelectedThoughtIds", _selectedTagIds);
        __builder.AddComponentParameter(7, "OnCreateNewClickedCallbackAsync", new Func<string, Task>(SubmitCreateTagAsync));
        __builder.AddComponentParameter(8, "MaxDisplayCount", 200);
        __builder.AddComponentParameter(9, "OnEscapeKeyPressed", new Action(HandleMenuEscapePressed));
        __builder.CloseComponent();
    };

    /// <summary>
    /// Escape inside a type or tag menu closes the toolbar's menus but leaves the selector open.
    /// </summary>
    private void HandleMenuEscapePressed()
    {
        _menuToolbar?.HideMenus();
    }

    private void HandleMenuClosed()
    {
        // Fire-and-forget, with any failure logged under the given name, so closing a menu returns
        // focus to the search bar.
        FocusAsync().EnableExceptionLogging("ThoughtSelector.HandleMenuClosed.FocusAsync");
    }

    private void HandleSearchResultSelectedWithSource(SearchResult searchResult, bool isKeyboardSelection)
    {
        // The text is captured before the output control acts on the selection, so chip trimming
        // works on what the user had typed.
        string displayBefore = _searchInputControl?.DisplayQueryText ?? "";
        HandleSearchResultSelected(searchResult, displayBefore);
    }

    /// <summary>
    /// Declared async void, so the whole body sits in a try block and exceptions are logged here
    /// rather than reaching the caller. Non-thought results are ignored.
    /// </summary>
    private async void HandleSearchResultSelected(SearchResult searchResult, string? displayBefore = null)
    {
        try
        {
        if (searchResult.EntityType == EntityType.Thought)
        {
            Thought? thought = null;

            // Fastest path: the result already carries its Thought, so no fetch is needed.
            if (searchResult.Source is Thought thoughtSource)
            {
                thought = thoughtSource;
            }
            else if ((BrainContext?.BrainId ?? Guid.Empty) == searchResult.BrainId)
            {
                var thoughtResponse = await BrainContext!.GetThoughtAsync(searchResult.SourceId);
                if (thoughtResponse.IsSuccess())
                {
                    thought = thoughtResponse.Thought;
                }
            }
            else
            {
                // Results from other brains need a borrowed context for the result's brain and the
                // current user.
                var otherBrainContext = await ShortUseBrainContextCache.TryGetBrainContextAsync(searchResult.BrainId, ClientInfo.UserId);

                if (otherBrainContext != null)
                {
                    try
                    {
                        var thoughtResponse = await otherBrainContext.GetThoughtAsync(searchResult.SourceId);

                        if (thoughtResponse.IsSuccess())
                        {
                            thought = thoughtResponse.Thought;
                        }
                    }
                    finally
                    {
                        // Released in finally, so the borrowed context goes back even when the
                        // fetch throws.
                        await ShortUseBrainContextCache.ReleaseBrainContextAsync(otherBrainContext);
                    }
                }
                else
                {
                    logger.Error(LogMessage.Create($"Failed to get brain context for thought selector search result: {searchResult.SourceId} in brain {searchResult.BrainId}"));
                }
            }

            // Any failed lookup leaves thought null, and the selection then does nothing.
            if (thought is not null)
            {
                if (MultiSelectMode)
                {
                    // Passing displayBefore makes the chip trimming use the text from before
                    // selection.
                    await HandleMultiSelectThoughtAsync(thought, displayBefore);
                }
                else
                {
                    var result = new ThoughtSelectorResult
                    {
                        Thoughts = new List<Thought> { thought }
                    };

                    await OnThoughtSelected.InvokeAsync(result);
                }
            }
        }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error handling thought selector search result: {ex.Message}"));
        }
    }

    /// <summary>
    /// Same branching as a search result: chip toggle in multi-select mode, otherwise an immediate
    /// one-thought result.
    /// </summary>
    private async Task HandleRecentThoughtSelected(Thought thought)
    {
        if (MultiSelectMode)
        {
            await HandleMultiSelectThoughtAsync(thought);
        }
        else
        {
            var result = new ThoughtSelectorResult
            {
                Thoughts = new List<Thought> { thought }
            };

            await OnThoughtSelected.InvokeAsync(result);
        }
    }

    private async Task HandleRecentThoughtClickedAsync(Guid thoughtId)
    {
        // Matched by Id against the loaded recents. An unknown id is ignored.
        var thought = _recentThoughts.Keys.FirstOrDefault(t => t.Id == thoughtId);
        if (thought != null)
        {
            await HandleRecentThoughtSelected(thought);
        }
    }

    private void HandleRecentThoughtClicked(Thought thought)
    {
        // Synchronous adapter for the output control's recent-thought action. The task runs
        // unawaited, with failures logged.
        HandleRecentThoughtSelected(thought).EnableExceptionLogging("ThoughtSelector.HandleRecentThoughtClicked.HandleRecentThoughtSelected");
    }

    private async Task HandlePinThoughtClickedAsync(Guid thoughtId)
    {
        // Pins are matched by Id. Selection then branches exactly like recents.
        var thought = _pinsList?.FirstOrDefault(t => t.Id == thoughtId);
        if (thought != null)
        {
            if (MultiSelectMode)
            {
                await HandleMultiSelectThoughtAsync(thought);
            }
            else
            {
                var result = new ThoughtSelectorResult { Thoughts = new List<Thought> { thought } };
                await OnThoughtSelected.InvokeAsync(result);
            }
        }
    }

    /// <summary>
    /// Returns true only after OnThoughtSelected has been raised. The result combines thoughts
    /// created from the typed names, or a URL, with the chipped thoughts. A null BrainContext or
    /// any exception gives false.
    /// </summary>
    public async Task<bool> HandleCreateThoughtClickedAsync(Guid sourceThoughtId, LinkRelation linkRelation)
    {
        // Returning false here also means the primary-action path neither creates nor dismisses
        // when creation is off and no thoughts are chipped.
        if (!AllowCreation && _selectedThoughts.Count == 0)
            return false;

        try
        {
            if (BrainContext != null)
            {
                List<Thought> allThoughts = new();
                HashSet<Guid> alreadyLinkedIds = new();
                string? urlString = null;
                // With creation off the text is ignored, so the result carries only the chips.
                string displayText = AllowCreation ? (_searchInputControl?.DisplayQueryText ?? "") : "";

                // URL check only applies when there's a single thought (no semicolons)
                bool hasSemicolons = displayText.Contains(';');

                // URL-like text with no semicolon is reported as UrlString instead of creating a
                // thought. The result then holds just the chips.
                if (TreatUrlAsLink && !hasSemicolons && WelreLio.Sys.Utils.IsValidURL(displayText.Trim()))
                {
                    urlString = displayText.Trim();
                }
                else
                {
                    // Parse each thought name separated by semicolons and attempt to create them
                    var thoughtNamesToCreate = ParseThoughtNamesToCreate(displayText);

                    // Names are created one at a time. A name whose call returns no thoughts is
                    // skipped. An exception stops the loop, and thoughts created before it are not
                    // reported.
                    foreach (var thoughtName in thoughtNamesToCreate)
                    {
                        List<Thought> createdThoughts = await CoreAppActions.CreateThoughtAsync(
                                BrainContext,
                                thoughtName,
                                sourceThoughtId,
                                linkRelation,
                                null,
                                InteractionContext.NavigationType == NavigationType.Plex,
                                InteractionContext.NavState
                            );

                        if (createdThoughts.Count > 0)
                        {
                            // Apply optional type and tags after creation when enabled
                            foreach (var createdThought in createdThoughts)
                            {
                                // The type is set before the tags, and each tag takes its own call
                                // per created thought.
                                if (_selectedTypeId != Guid.Empty)
                                {
                                    await BrainContext.SetTypeAsync(createdThought.Id, _selectedTypeId);
                                }

                                foreach (var tagId in _selectedTagIds)
                                {
                                    await BrainContext.SetTagAsync(createdThought.Id, tagId);
                                }
                            }

                            allThoughts.AddRange(createdThoughts);

                            // Track which created thoughts are already linked
                            if (linkRelation != LinkRelation.NoValue && sourceThoughtId != Guid.Empty)
                            {
                                foreach (var createdThought in createdThoughts)
                                {
                                    alreadyLinkedIds.Add(createdThought.Id);
                                }
                            }
                        }
                    }
                }

                // Chips follow the created thoughts. For "A; B" plus one chip the list is [A, B,
                // chip].
                allThoughts.AddRange(_selectedThoughts);

                var result = new ThoughtSelectorResult
                {
                    Thoughts = allThoughts,
                    UrlString = urlString,
                    AlreadyLinkedThoughtIds = alreadyLinkedIds,
                    IsShiftKeyDown = _searchInputControl?.IsShiftKeyDown ?? false,
                };

                await OnThoughtSelected.InvokeAsync(result);
                return true;
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error creating thought: {ex.Message}"));
        }

        return false;
    }

    #endregion

    #region Disposal

    /// <summary>
    /// Runs in this order: detach the search input's keyboard listener by element id, reset
    /// keyboard-selectable tracking, unsubscribe from results, then dispose the menu data.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await VenusJS.VenusUtilsInvokeVoidAsync("detachKeyboardNavEventListener", SearchInputElementId);
        await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements", null, true);

        if (_searchInputControl != null)
        {
            _searchInputControl.DisplaySearchResults -= HandleSearchResultsUpdated;
        }

        _menuData?.Dispose();
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Creates a Type thought with no source and no link. The first thought returned becomes the
    /// selected type, which also refocuses the input.
    /// </summary>
    private async Task SubmitCreateTypeAsync(string thoughtName)
    {
        _menuToolbar?.HideMenus();

        if (BrainContext != null)
        {
            var response = await BrainContext.CreateThoughtAsync(
                Guid.Empty,
                LinkRelation.NoValue,
                thoughtName,
                ThoughtKind.Type,
                null,
                InteractionContext.ClientInfo.UserSettings.AutoCapitalizeThoughtNameOnCreation,
                true,
                false
            );

            if (response.IsSuccess() && response.Thoughts.Count > 0)
            {
                var thought = response.Thoughts[0];
                await SetThoughtType(thought.Id);
            }
        }
    }

    /// <summary>
    /// Clears both parts of the type selection, closes the menus and refocuses the search bar.
    /// </summary>
    private async Task RemoveThoughtTypeAsync()
    {
        _selectedTypeId = Guid.Empty;
        _selectedType = null;
        StateHasChanged();

        _menuToolbar?.HideMenus();
        await FocusAsync();
    }

    /// <summary>
    /// Creates an unlinked Tag thought and toggles each returned thought into the selection. Unlike
    /// the type path it does not close the menus.
    /// </summary>
    private async Task SubmitCreateTagAsync(string thoughtName)
    {
        if (BrainContext != null)
        {
            var response = await BrainContext.CreateThoughtAsync(
                Guid.Empty,
                LinkRelation.NoValue,
                thoughtName,
                ThoughtKind.Tag,
                null,
                InteractionContext.ClientInfo.UserSettings.AutoCapitalizeThoughtNameOnCreation,
                true,
                false
            );

            if (response.IsSuccess() && response.Thoughts.Count > 0)
            {
                foreach (var thought in response.Thoughts)
                {
                    await ToggleThoughtTagAsync(thought.Id);
                }
            }
        }
    }

    /// <summary>
    /// Removing drops the id and the cached pill together. Adding selects the id first and only
    /// then fetches the object for the pill.
    /// </summary>
    private async Task ToggleThoughtTagAsync(Guid clickedThoughtId)
    {
        if (_selectedTagIds.Contains(clickedThoughtId))
        {
            _selectedTagIds.Remove(clickedThoughtId);
            _selectedTags.Remove(clickedThoughtId);
        }
        else
        {
            _selectedTagIds.Add(clickedThoughtId);
            // Cache the tag object
            if (BrainContext != null)
            {
                var response = await BrainContext.GetThoughtAsync(clickedThoughtId);
                if (response.IsSuccess() && response.Thought != null)
                {
                    _selectedTags[clickedThoughtId] = response.Thought;
                }
            }
        }

        StateHasChanged();
    }

    /// <summary>
    /// Guid.Empty clears the type. Any other id is stored at once, and the object is cached after a
    /// successful fetch.
    /// </summary>
    private async Task SetThoughtType(Guid clickedThoughtId)
    {
        _selectedTypeId = clickedThoughtId;
        if (clickedThoughtId != Guid.Empty && BrainContext != null)
        {
            var response = await BrainContext.GetThoughtAsync(clickedThoughtId);
            if (response.IsSuccess())
            {
                _selectedType = response.Thought;
            }
        }
        else
        {
            _selectedType = null;
        }

        StateHasChanged();
        _menuToolbar?.HideMenus();
        await FocusAsync();
    }    

    /// <summary>
    /// Records the search state and results, then arranges what to select after the render. The
    /// render request goes through InvokeAsync, so the event can be handled from outside the
    /// renderer's context.
    /// </summary>
    private void HandleSearchResultsUpdated(object? sender, EventArgs e)
    {
        if (e is DisplaySearchResultsEventArgs args)
        {
            // The search counts as in progress while any of the three search scopes is still
            // running.
            _isSearchInProgress = args.IsSearchingCurrentBrain || args.IsSearchingOtherBrains || args.IsSearchingPublicBrains;

            _currentSearchResults = args.SearchResults;

            // After results are available, select the first one in the search results group
            // Only do this if we actually have results (not just a clear/empty update)
            if (args.SearchResults != null && args.SearchResults.Count > 0)
            {
                // Prefer keyboard focus on the Create button when caller requests it
                if (!PreferCreateButtonSelection)
                {
                    // The first result is selected only when results exist, so a clear or empty
                    // update does not move the keyboard selection.
                    _shouldSelectFirstResultAfterRender = true;
                }
                else
                {
                    _shouldRefocusCreateButtonAfterRender = true;
                }
            }
        }

        // The caller is told first, and the re-render is requested afterwards without being
        // awaited.
        OnContentChanged?.Invoke();
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Filters search results to exclude already-chipped thoughts in multi-select mode.
    /// Title/suggestion entries with SourceId == Guid.Empty are always kept.
    /// </summary>
    private List<SearchResult>? FilterSearchResults(List<SearchResult>? searchResults)
    {
        // For example, with chips {X} and results [thought X, thought Y, title entry] the output
        // is [thought Y, title entry]. Outside multi-select, or with no chips, the same list
        // instance is returned.
        if (MultiSelectMode && _selectedThoughts.Count > 0 && searchResults != null)
        {
            var selectedThoughtIds = _selectedThoughts.Select(t => t.Id).ToHashSet();

            return searchResults
                .Where(sr => sr.EntityType != EntityType.Thought || !selectedThoughtIds.Contains(sr.SourceId))
                .ToList();
        }

        return searchResults;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Focusing the search bar is started without awaiting. The flag makes the next render select
    /// the Create button and refocus the input.
    /// </summary>
    public async Task FocusAsync()
    {
        _ = _searchInputControl?.FocusSearchBarAsync(true);
        _shouldSelectCreateButtonAfterRender = true;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Does nothing before the input control's reference is captured on the first render.
    /// </summary>
    public void SetSearchText(string text)
    {
        if (_searchInputControl != null)
        {
            _searchInputControl.DisplayQueryText = text;
        }
    }

    public async Task SelectAllSearchText()
    {
        if (_searchInputControl != null)
        {
            await _searchInputControl.SelectAllText();
        }
    }

    /// <summary>
    /// Resets the input and every selection: type, tags, chips and results. Recents, pins and the
    /// type and tag trees are kept.
    /// </summary>
    public async Task ClearAsync()
    {
        if (_searchInputControl != null)
        {
            await _searchInputControl.ResetAsync(false, false);
        }
        _selectedTypeId = Guid.Empty;
        _selectedType = null;
        _selectedTagIds.Clear();
        _selectedTags.Clear();
        _selectedThoughts.Clear();
        _currentSearchResults = null;
        StateHasChanged();
    }

    #endregion   

    /// <summary>
    /// Silently does nothing when no dismiss callback was given.
    /// </summary>
    private void Dismiss()
    {
        OnDismissRequested?.Invoke();
    }

    /// <summary>
    /// Default Enter handler: fires creation when thoughts are already selected via chips,
    /// or when creation is allowed and the query is non-empty; otherwise Enter does nothing.
    /// </summary>
    private async Task HandleDefaultEnterAsync()
    {
        string displayText = _searchInputControl?.DisplayQueryText ?? "";
        bool hasQueryText = !string.IsNullOrWhiteSpace(displayText);

        // Uses the selector's own SourceThoughtId and LinkRelation. With creation off, Enter acts
        // only when chips exist.
        if (_selectedThoughts.Count > 0 || (AllowCreation && hasQueryText))
        {
            await HandleCreateThoughtClickedAsync(SourceThoughtId, LinkRelation);
        }
    }

    /// <summary>
    /// Primary-action handler: fires thought creation when chips are selected or the query
    /// is non-empty; otherwise falls back to dismissing.
    /// </summary>
    private async Task HandlePrimaryActionEnterAsync()
    {
        string displayText = _searchInputControl?.DisplayQueryText ?? "";
        bool hasQueryText = !string.IsNullOrWhiteSpace(displayText);
        bool hasChips = _selectedThoughts.Count > 0;
        // Any non-blank text counts as pending names, even text that parses to no names such as
        // ";".
        bool hasPendingThoughtNames = hasQueryText;

        // With no chips and blank text this dismisses. Otherwise it delegates, and
        // HandleCreateThoughtClickedAsync returns false without effect when AllowCreation is off
        // and no thoughts are chipped.
        if (hasChips || hasPendingThoughtNames)
        {
            await HandleCreateThoughtClickedAsync(SourceThoughtId, LinkRelation);
        }
        else
        {
            Dismiss();
        }
    }

    /// <summary>
    /// Handles any key press originating from the search input. Any key other than
    /// Backspace disarms a pending chip removal.
    /// </summary>
    private Task HandleAnyKeyDownAsync(KeyboardEventArgs e)
    {
        // Only disarm the chip removal when the user presses a key that isn't Backspace.
        // If the input is empty and the user presses Backspace again, the arm survives so
        // that the second backspace can confirm the removal.
        if (e.Key != "Backspace" && _backspaceArmedIndex >= 0)
        {
            _backspaceArmedIndex = -1;
            StateHasChanged();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Called by SearchInputControl when its query text changes. Drops any backspace-arm
    /// because the user is now editing the query.
    /// </summary>
    private void HandleQueryChanged()
    {
        // The render runs even when nothing is armed, so the tooltip and the results section
        // follow the text.
        if (_backspaceArmedIndex >= 0)
        {
            _backspaceArmedIndex = -1;
        }

        StateHasChanged();
    }

    /// <summary>
    /// Backspace at the very start of a chip-based selection arms the last chip for removal.
    /// A second backspace actually removes it.
    /// </summary>
    private async Task HandleBackspaceAtStartAsync()
    {
        // Without chips backspace at the start does nothing.
        if (_selectedThoughts.Count == 0)
        {
            return;
        }

        int lastIndex = _selectedThoughts.Count - 1;

        // For 3 chips the first backspace arms index 2. A second removes that chip, and a third
        // then arms the new last chip, index 1.
        if (_backspaceArmedIndex == lastIndex)
        {
            // Second backspace: actually remove the armed chip.
            Thought thought = _selectedThoughts[lastIndex];
            _backspaceArmedIndex = -1;
            await HandleMultiSelectThoughtAsync(thought);
        }
        else
        {
            _backspaceArmedIndex = lastIndex;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Handles toggling a thought in/out of the multi-select chip collection.
    /// </summary>
    private async Task HandleMultiSelectThoughtAsync(Thought thought, string? displayBefore = null)
    {
        bool wasSelected = _selectedThoughts.Any(t => t.Id == thought.Id);

        if (wasSelected)
        {
            // Deselect
            _selectedThoughts.RemoveAll(t => t.Id == thought.Id);
        }
        else
        {
            // Select
            _selectedThoughts.Add(thought);
        }

        // Reset any pending backspace-arm state; the user is now operating on the results list.
        _backspaceArmedIndex = -1;
        // Lets the output control re-apply FilterSearchResults, so a newly chipped thought
        // disappears from the results.
        _searchOutputControl?.RefreshDisplay();

        // When a thought is newly selected via chips, strip the typed portion of the query
        // down to the part before the last semicolon (plus a trailing space), so the user
        // can keep typing additional names separated by further semicolons.
        if (!wasSelected && _searchInputControl != null)
        {
            // displayBefore wins over the current text. For "Apple; Pe" the input becomes "Apple;
            // ".
            string baseText = displayBefore ?? _searchInputControl.DisplayQueryText ?? "";
            string newDisplayText = BuildDisplayTextAfterSelection(baseText);
            _searchInputControl.DisplayQueryText = newDisplayText;
        }

        await FocusAsync();

        OnContentChanged?.Invoke();
        StateHasChanged();
    }

    /// <summary>
    /// Needs both ShowTypeAndTags and a rendered toolbar. The toolbar exists only with
    /// AllowCreation too, so otherwise this returns. Open menus are hidden first, then the
    /// Select.SetType button's menu is shown.
    /// </summary>
    public async Task ActivateTypeMenu()
    {
        if (!ShowTypeAndTags || _menuToolbar == null)
        {
            return;
        }
        
        _menuToolbar.HideMenus();

        // The button is found by command id among the toolbar's command buttons. With no such
        // button nothing opens.
        var typeButton = _menuToolbar._commandButtons.Values.FirstOrDefault(btn => btn?.Command?.Id == "Select.SetType");
        if (typeButton != null)
        {
            await typeButton.ShowMenu();
        }
    }

    /// <summary>
    /// Same steps as ActivateTypeMenu, but it looks for the Select.SetTags button.
    /// </summary>
    public async Task ActivateTagMenu()
    {
        if (!ShowTypeAndTags || _menuToolbar == null)
        {
            return;
        }
        
        _menuToolbar.HideMenus();

        var tagButton = _menuToolbar._commandButtons.Values.FirstOrDefault(btn => btn?.Command?.Id == "Select.SetTags");
        if (tagButton != null)
        {
            await tagButton.ShowMenu();
        }
    }
}
