/*
 * Renders a search box, either a single-line input or a multi-line textarea with a clear button,
 * and searches the current brain as the query changes, reporting results through the
 * DisplaySearchResults event. Edits from HandleInput or filter-menu selections flow into
 * HandleQueryModelChanged, which converts the display text into an internal query; TriggerSearch
 * then hands the work to a debouncer that later calls PerformSearchAsync on a background task.
 * Most filter logic is delegated to an ActiveFilterControl rendered inside the component and
 * captured by reference, so those delegating members return defaults until the first render has
 * set it. In multi-line mode the caret position is read from the browser to find the filter token
 * under the cursor, which opens a filter dropdown and holds back searching while it is shown.
 * Results live in one shared list that search callbacks, result clicks and data-eviction handling
 * replace as a whole.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Threading;
using System.Threading.Tasks;
using Venus;
using WelreLio.Core.Model;
using VulcanShared.Model;
using VulcanShared.Controls.Menus;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Sys;
using System.Collections.Generic;
using WelreLio.Cloud.Core;
using System.Text.RegularExpressions;
using System.Linq;
using Venus.Controls;
using System.Threading.Channels;
using Microsoft.AspNetCore.Routing;
using Microsoft.JSInterop;
using CSharpMath.Rendering.BackEnd;
using System.Collections.Concurrent;
using WelreLio.Search;
using WelreLio.Sys.Logging;
using WelreLio.Core.Model.Transient;

namespace VulcanShared.Controls;

public class ReportSearchInput : VenusComponentBase, IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.ReportSearchInput");

    [Inject]
    private VulcanClientInfo ClientInfo { get; set; }
    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; }
    [Parameter]
    public string SearchInputId { get; set; } = "reportSearchInput";
    [Parameter]
    public string ContainerId { get; set; }
    [Parameter]
    public bool ShowFilterFragment { get; set; } = false;
    [Parameter]
    public string Placeholder { get; set; } = "";
    [Parameter]
    public bool IsSimpleSearch { get; set; } = true;
    /// <summary>
    /// Invoked at the end of every HandleQueryModelChanged, both when a search is started and when
    /// the query became empty and results were cleared.
    /// </summary>
    [Parameter]
    public Action OnQueryChanged { get; set; }
    [Parameter]
    public Action OnSearchInputClicked { get; set; }

    /// <summary>
    /// The text to display in the search bar
    /// </summary>
    public string DisplayQueryText { get; private set; } = "";    
    
    /// <summary>
    /// The text to send to Search.Search
    /// </summary>
    public string SearchQueryText { get; private set; } = "";
    /// <summary>
    /// Prefix of the filter token being edited. When it is non-empty and ShowFilterFragment is set,
    /// the dropdown is rendered and IsFiltering blocks searches.
    /// </summary>
    private string _currentFilterPrefix = "";

    public bool IsSearching => _isSearching;
    /// <summary>
    /// Result cap passed to the searcher: 1000 by default, multiplied by ten on each LoadMore
    /// (1000, 10000, 100000) and reset to 1000 by every HandleQueryModelChanged.
    /// </summary>
    private int _maxResults = 1000;
    /// <summary>
    /// Updated by assigning a new list rather than mutating this one, so a reader holding the old
    /// reference keeps a consistent snapshot while background searches run.
    /// </summary>
    private List<SearchResult> _searchResults = new List<SearchResult>();
    public List<SearchResult> SearchResults => _searchResults;
    public event EventHandler<WelreLio.Search.DisplaySearchResultsEventArgs> DisplaySearchResults;

    /// <summary>
    /// Each read builds a fresh args object from the current fields. CanLoadMore is true when the
    /// cap was reached, e.g. 1000 results with _maxResults at 1000; 999 results gives false.
    /// </summary>
    private WelreLio.Search.DisplaySearchResultsEventArgs DisplaySearchResultsEventArgs => new WelreLio.Search.DisplaySearchResultsEventArgs()
    {
        DisplayQueryText = DisplayQueryText,
        SearchQueryText = SearchQueryText,
        SearchResults = _searchResults,
        IsSearchingCurrentBrain = _isSearchingCurrentBrain,
        CanLoadMore = _searchResults.Count >= _maxResults
    };

    /// <summary>
    /// Falls back to a new empty dictionary when the filter control has not been captured yet, so
    /// callers can test Count without a null check.
    /// </summary>
    public Dictionary<string, List<SearchQueryModelInfo>> SearchQueryModel => _activeFilterControl?.SearchQueryModel ?? new Dictionary<string, List<SearchQueryModelInfo>>();

    // State Variables
    private ElementReference _textInput;
    private bool _isInputDisabled = false;
    private bool _hasInputFocus = false;
    public bool IsInputDisabled => _isInputDisabled;
    /// <summary>
    /// Caret index within DisplayQueryText. It is read from the browser in multi-line mode or set
    /// after programmatic edits, and GetFilterPrefixAndValueAtCursorPosition locates the token
    /// under it.
    /// </summary>
    private int _cursorPositionOffset = 0;
    /// <summary>
    /// Caret position still to be applied in the browser; OnAfterRenderAsync consumes it after the
    /// edited text has rendered.
    /// </summary>
    private int? _pendingCursorPosition = null;
    [Inject]
    private Microsoft.AspNetCore.Components.NavigationManager NavigationManager { get; set; }

    // Search
    [Inject]
    private VenusJS VenusJS { get; set; }
    [Inject]
    private ISearcher Searcher { get; set; }
    /// <summary>
    /// One token source per running search, keyed by a fresh Guid so each search's finally block
    /// removes only its own entry while CancelSearch cancels all of them.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _searchCancellationTokens = new();
    /// <summary>
    /// Completed at the end of InitializeAsync; background searches await it so the query converter
    /// and debouncer exist before a query is converted or run.
    /// </summary>
    private TaskCompletionSource<bool> _initializationCompletionSource = new();
    private Debouncer<string> _searchDebouncer;
    private bool _isSearching = false;
    private bool _isSearchingCurrentBrain = false;
    /// <summary>
    /// Normal debounce delay in milliseconds, used once the typed text is at least
    /// _minQueryLengthForNormalSearchDelay characters long.
    /// </summary>
    private const int _debouncerDelay = 300;
    /// <summary>
    /// Longer delay for very short text: with a two-character query the search waits 600 ms instead
    /// of 300 ms.
    /// </summary>
    private const int _debouncerDelayLonger = 600;
    private const int _minQueryLengthForNormalSearchDelay = 3;

    // Helper for SearchFilterPrefix Menu
    [Inject] private VulcanConfiguration VulcanConfiguration { get; set; }
    [Inject] private VenusSession VenusSession { get; set; }
    private ActiveFilterControl _activeFilterControl;
    [Inject] private ILocalizer Localizer { get; set; }
    /// <summary>
    /// Null whenever no InteractionContext is cascaded; the search and click paths dereference it
    /// directly.
    /// </summary>
    private WelreLio.Client.BrainContext BrainContext => InteractionContext?.BrainContext;
    private ThoughtTypeTree TypesListTree => _activeFilterControl?.GetTypesListTree();
    private LinkTypeTree LinkTypesTree => _activeFilterControl?.GetLinkTypesTree();
    public ThoughtTagTree TagsList => _activeFilterControl?.TagsList;
    /// <summary>
    /// Built in InitializeAsync and used by GetInternalSearchQueryFromDisplayQuery to turn display
    /// text into the searcher's internal query syntax.
    /// </summary>
    private VulcanShared.Model.SearchQueryConverter _queryConverter;

    /// <summary>
    /// Sequence numbers are fixed per source position so the diffing can match elements between
    /// renders; both input branches keep separate numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Filter control holding the query model
        builder.OpenComponent<ActiveFilterControl>(0);
        // The filter control reports menu selections as an optional (prefix, value) pair;
        // HandleActiveFilterControlModelChanged decides whether to write it into the text.
        builder.AddComponentParameter(1, "OnQueryModelChanged",
            EventCallback.Factory.Create<(string, string)?>(this, HandleActiveFilterControlModelChanged));
        // Captures the rendered filter control. It stays null until the first render, which is why
        // every delegating member below uses null-conditional access.
        builder.AddComponentReferenceCapture(2, component => _activeFilterControl = (ActiveFilterControl)component);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        // Defines the fake-disabled class applied to the container while the input is disabled.
        builder.AddMarkupContent(4, "<style>\n.fake-disabled {\n    /* visually fade the whole control */\n    opacity: 0.5;\n    transition: opacity 0.1s ease-in-out;\n    /* desaturate colors a bit */\n    filter: grayscale(30%);\n    /* change text color to red */\n    color: #c00;\n    /* still allow clicks, focus, etc. */\n    pointer-events: auto;\n}\n</style>\n\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "relative w-full");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "id", ContainerId);
        // Appends fake-disabled only while _isInputDisabled is set; SetInputDisabled toggles it
        // and re-renders.
        builder.AddAttribute(9, "class", "flex shrink-0 items-stretch border border-vapp-border rounded-lg overflow-hidden bg-vapp-elevated-1 " + (IsInputDisabled ? "fake-disabled" : "") + " mx-0 w-full");

        // Spellcheck follows the user's setting and is written as the literal strings the HTML
        // attribute expects.
        var spellcheck = ClientInfo.UserSettings.EnableSpellcheck ? "true" : "false";
        const string inputClasses = "flex-grow min-w-0 bg-transparent border-transparent focus:ring-transparent focus:border-transparent px-2 py-1 text-vapp-text-primary placeholder:text-vapp-text-dim/40 placeholder:text-sm";

        // Simple mode uses a single-line input without caret tracking; the other mode uses a
        // textarea whose caret position drives the filter dropdown.
        if (IsSimpleSearch)
        {
            // Single line input
            builder.OpenElement(10, "input");
            builder.AddAttribute(11, "id", SearchInputId);
            builder.AddAttribute(12, "type", "text");
            builder.AddAttribute(13, "spellcheck", spellcheck);
            builder.AddAttribute(14, "class", inputClasses);
            builder.AddAttribute(15, "placeholder", Placeholder);
            builder.AddAttribute(16, "disabled", IsInputDisabled);
            builder.AddAttribute(17, "autocomplete", "off");
            builder.AddAttribute(18, "value", DisplayQueryText);
            builder.AddAttribute(19, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleInput));
            builder.AddAttribute(20, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, HandleInputFocusAsync));
            builder.AddAttribute(21, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, HandleInputBlurAsync));
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSearchInputClickedAsync));
            // Stops the click from bubbling to ancestor elements after OnSearchInputClickedAsync
            // handles it.
            builder.AddEventStopPropagationAttribute(23, "onclick", true);
            // Keeps _textInput pointing at whichever element is rendered, so focus and selection
            // calls target the current mode's element.
            builder.AddElementReferenceCapture(24, element => _textInput = element);
            builder.CloseElement();
        }
        else
        {
            // Multi line input with a clear button
            builder.OpenElement(25, "textarea");
            builder.AddAttribute(26, "id", SearchInputId);
            builder.AddAttribute(27, "spellcheck", spellcheck);
            builder.AddAttribute(28, "class", inputClasses + " resize-none");
            builder.AddAttribute(29, "placeholder", Placeholder);
            builder.AddAttribute(30, "disabled", IsInputDisabled);
            builder.AddAttribute(31, "autocomplete", "off");
            builder.AddAttribute(32, "value", DisplayQueryText);
            builder.AddAttribute(33, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleInput));
            builder.AddAttribute(34, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, HandleInputFocusAsync));
            builder.AddAttribute(35, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, HandleInputBlurAsync));
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSearchInputClickedAsync));
            builder.AddEventStopPropagationAttribute(37, "onclick", true);
            builder.AddElementReferenceCapture(38, element => _textInput = element);
            builder.CloseElement();
            builder.AddMarkupContent(39, "\n            ");

            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "shrink-0 flex items-center pr-1");
            builder.OpenComponent<CompactButton>(42);
            builder.AddComponentParameter(43, "FAIcon", "xmark");
            builder.AddComponentParameter(44, "RoundedClass", "rounded");
            builder.AddComponentParameter(45, "HeightClass", "h-6");
            builder.AddComponentParameter(46, "YPadding", 0d);
            builder.AddComponentParameter(47, "XPadding", 1d);
            builder.AddComponentParameter(48, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
            // The clear button empties the text and prefix, re-runs the query logic and returns
            // focus to the textarea.
            builder.AddComponentParameter(49, "OnClickCallback", EventCallback.Factory.Create(this, ClearDisplayQueryTextAsync));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Same condition as IsFiltering, so the dropdown is visible exactly when searches are held
        // back.
        if (ShowFilterFragment && !string.IsNullOrEmpty(_currentFilterPrefix))
        {
            // Filter menu dropdown
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "absolute top-full left-0 mt-1 z-50 bg-vapp-elevated-1 border border-vapp-border rounded-lg shadow-lg overflow-y-auto");
            builder.AddAttribute(52, "style", "max-height: 300px;");
            builder.AddContent(53, GetFilterRenderFragment());
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override async Task InitializeAsync()
    {
        // Passed as lambdas so the type, link and tag lists are read from the filter control at
        // conversion time, after it has been captured, rather than when InitializeAsync runs.
        _queryConverter = new SearchQueryConverter(
            () => TypesListTree,
            () => LinkTypesTree?.GetItems() ?? new List<Link>(),
            () => TagsList?.GetItems() ?? new List<Thought>(),
            Localizer,
            () => VenusSession.CurrentLocalDateTime.Date
        );

        // The debounced string is ignored; PerformSearchAsync reads SearchQueryText itself when
        // the delay expires.
        _searchDebouncer = new Debouncer<string>(_debouncerDelay, (_) => PerformSearchAsync(), true);

        if (InteractionContext != null)
        {
            // Subscription lets deleted or changed thoughts and links be reflected in the current
            // results; Dispose removes it.
            InteractionContext.DataEvicted += HandleDataEvictedAsync;
        }

        // Releases any background search already waiting on initialization.
        _initializationCompletionSource.SetResult(true);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
        // The pending position is cleared before the awaits, so a render that happens in between
        // does not apply it a second time.
        if (_pendingCursorPosition.HasValue)
        {
            int newPosition = _pendingCursorPosition.Value;
            _pendingCursorPosition = null; // Clear the pending position
            // Waits 10 ms before focusing and again before placing the caret at the saved offset.
            await Task.Delay(10);
            await FocusSearchBarAsync();
            await Task.Delay(10);
            await SetCursorSelectionRangeAsync(newPosition, newPosition);
        }
    }

    public void Dispose()
    {
        // Stops the debouncer and cancels every running search before dropping their token
        // sources, then detaches from the interaction context.
        _searchDebouncer?.Dispose();
        foreach (var cts in _searchCancellationTokens.Values)
        {
            cts.Cancel();
        }
        _searchCancellationTokens.Clear();

        // Unsubscribe from events
        if (InteractionContext != null)
        {
            InteractionContext.DataEvicted -= HandleDataEvictedAsync;
        }
    }

    private async Task HandleInput(ChangeEventArgs e)
    {
        // DisplayQueryText is updated by the oninput event of the HTML element itself
        DisplayQueryText = e.Value?.ToString() ?? "";

        if (!IsSimpleSearch)
        {
            await UpdateCursorPosition();
            GetFilterPrefixAndValueAtCursorPosition(out _currentFilterPrefix, out var value, out var index);
        }

        HandleQueryModelChanged();
    }

    private async Task UpdateCursorPosition()
    {
        try
        {
            // Browser call returning the caret index within the element with the input's id; on
            // failure the previous offset is kept and only a warning is logged.
            _cursorPositionOffset = await VenusJS.DomUtilsInvokeAsync<int>("getCursorPositionInElement", SearchInputId);
        }
        catch (Exception ex)
        {
            logger.Warn(LogMessage.Create($"Error getting cursor position: {ex.Message}"));
        }
    }

    private Task HandleInputFocusAsync()
    {
        _hasInputFocus = true;
        // Don't trigger filter on focus - wait for user to actually type
        return Task.CompletedTask;
    }

    // Handle blur event
    private Task HandleInputBlurAsync()
    {
        _hasInputFocus = false;
        return Task.CompletedTask;
    }

    // Handle click event on input
    private async Task OnSearchInputClickedAsync()
    {
        // Clicking moves the caret, so in multi-line mode the prefix under the new position is
        // recomputed before re-rendering, which can open or close the dropdown.
        if (!IsSimpleSearch)
        {
            await UpdateCursorPosition();
            GetFilterPrefixAndValueAtCursorPosition(out _currentFilterPrefix, out var value, out var index);
        }

        // Notify parent
        OnSearchInputClicked?.Invoke();
        StateHasChanged();
    }

    private async Task ClearDisplayQueryTextAsync()
    {
        // Emptying the text and prefix makes HandleQueryModelChanged either clear results or, if
        // the filter model still has entries, search on those alone.
        DisplayQueryText = "";
        _currentFilterPrefix = "";
        HandleQueryModelChanged();
        await _textInput.FocusAsync();
    }

    public void SetInputDisabled(bool disabled)
    {
        _isInputDisabled = disabled;
        StateHasChanged();
    }

    public async Task FocusSearchBarAsync()
    {
        await _textInput.FocusAsync();
    }

    public void Refresh()
    {
        // Starts a background search with the current SearchQueryText and cap; it does not
        // reconvert the display text.
        PerformSearchAsync();
    }

    public void LoadMore()
    {
        // Raises the cap tenfold and reruns the same query; the next query change resets the cap
        // to 1000.
        _maxResults *= 10;
        PerformSearchAsync();
    }

    // Called by the parent when a filter prefix is chosen
    public async Task HandleFilterPrefixClicked(string filterPrefixString)
    {
        // The unmodified prefix is kept for SetCurrentFilterPrefix, since the text copy may gain a
        // leading space.
        var originalFilterPrefixString = filterPrefixString;

        if (!IsSimpleSearch)
        {
            if (string.IsNullOrEmpty(DisplayQueryText))
            {
                DisplayQueryText = filterPrefixString;
            }
            else
            {
                int lastIndex = DisplayQueryText.Length - 1;
                // Adds a separating space only when the text does not already end in one, e.g.
                // "abc" becomes "abc " followed by the prefix, while "abc " just gets the prefix
                // appended.
                if (lastIndex >= 0 && (DisplayQueryText[lastIndex] != ' '))
                {
                    filterPrefixString = " " + filterPrefixString;
                }
                DisplayQueryText += filterPrefixString;
            }
            // Puts the caret right after the inserted prefix; OnAfterRenderAsync applies it after
            // this render so the user can type the value directly.
            _cursorPositionOffset = DisplayQueryText.Length;
            _pendingCursorPosition = _cursorPositionOffset;
        }

        SetCurrentFilterPrefix(originalFilterPrefixString);

        StateHasChanged();
        await FocusSearchBarAsync();
    }

    private async Task SetCursorSelectionRangeAsync(int start, int end)
    {
        try
        {
            // Collapsed range with start equal to end places the caret without selecting text;
            // failures are only logged.
            await VenusJS.DomUtilsInvokeVoidAsync("SelectRangeInTextInputElement", _textInput, (start, end), false);
        }
        catch (Exception ex)
        {
            logger.Warn(LogMessage.Create($"Error setting selection range: {ex.Message}"));
        }
    }

    public void SetCurrentFilterPrefix(string filterPrefixString)
    {
        _currentFilterPrefix = filterPrefixString;
        // Keeps the filter control's notion of the active prefix in step with the one that decides
        // whether the dropdown renders.
        _activeFilterControl?.SetCurrentFilterPrefix(filterPrefixString);
    }

    public void RemoveFilterFromModel(string filterPrefix)
    {
        _activeFilterControl?.RemoveFilterFromModel(filterPrefix);
    }

    public void ClearSearchQueryModel()
    {
        _activeFilterControl?.ClearSearchQueryModel();
    }

    /// <summary>
    /// Builds the advanced search query to send to the ISearcher.
    ///
    /// The query model contains entries that could be URLs or free text,
    /// and those are not terms (as in "term1 term2") but need to be quoted
    /// as phrases as in "phrase1" "phrase2".
    /// </summary>
    public string BuildAdvancedQueryFromSimpleDisplayQuery(string simpleDisplayQueryText)
    {
        // Without a captured filter control the simple text is returned unchanged as the query.
        return _activeFilterControl?.BuildAdvancedQueryFromSimpleDisplayQuery(simpleDisplayQueryText) ?? simpleDisplayQueryText;
    }

    public Dictionary<string, List<SearchQueryModelInfo>> BuildSearchQueryModelFromAdvancedDisplayQuery(
        string advancedDisplayQueryText, out string simpleDisplayQuery)
    {
        // Pre-set so the out value is defined when the filter control is null and the call below
        // is skipped.
        simpleDisplayQuery = "";
        return _activeFilterControl?.BuildSearchQueryModelFromAdvancedDisplayQuery(advancedDisplayQueryText, out simpleDisplayQuery)
            ?? new Dictionary<string, List<SearchQueryModelInfo>>();
    }

    /// <summary>
    /// Reset the DisplayQueryText based on what is currently in the QueryModel.
    /// If other values are typed directly into the toolbar (not through the menu),
    /// the banner needs to find all valid filter:value tokens, and set the SearchQueryModel
    /// </summary>
    public void UpdateDisplayQueryTextFromString(string advancedDisplayQueryText, bool isSimpleSearch, out string simpleDisplayQueryText)
    {
        simpleDisplayQueryText = "";
        // The filter control rebuilds its query model from the advanced text and yields the simple
        // text; the local text then follows the requested mode.
        _activeFilterControl?.UpdateDisplayQueryTextFromString(advancedDisplayQueryText, isSimpleSearch, out simpleDisplayQueryText);
        if (isSimpleSearch)
            DisplayQueryText = simpleDisplayQueryText;
        else
            DisplayQueryText = advancedDisplayQueryText;
        // Clearing the prefix closes any dropdown so the following query change is not held back
        // by IsFiltering.
        _currentFilterPrefix = "";

        // Trigger query change to update search and notify parent
        HandleQueryModelChanged();
    }

    private void HandleActiveFilterControlModelChanged((string filterPrefix, string filterValue)? filterSelection)
    {
        // Handle filter menu selection (from GetFilterRenderFragment)
        // filterSelection contains prefix and value from the menu
        if (!IsSimpleSearch && filterSelection.HasValue)
        {
            SetDisplayQueryTextReplacingFilterValue(filterSelection.Value.filterPrefix, filterSelection.Value.filterValue);
        }
        else
        {
            HandleQueryModelChanged();
        }
    }

    public void HandleQueryModelChanged()
    {
        // Any change of query starts again from the default cap, dropping an earlier LoadMore
        // increase.
        _maxResults = 1000;
        // A search runs when there is non-blank text or at least one filter in the model, so a
        // filter chosen from the menu searches even with an empty box.
        if (!string.IsNullOrWhiteSpace(DisplayQueryText) || (SearchQueryModel.Count > 0))
        {
            // Trigger search - error checking is already done in GetInternalSearchQueryFromDisplayQuery.
            // If there are errors, GetInternalSearchQueryFromDisplayQuery will return an invalid query
            // that Search.Search will handle appropriately (probably no results)
            SearchQueryText = GetInternalSearchQueryFromDisplayQuery(DisplayQueryText);
            TriggerSearch();
        }
        else
        {
            // Empty query: pending searches are cancelled and subscribers receive an empty result
            // list.
            SearchQueryText = "";
            CancelSearchAndClearResults();
        }
        
        // Notify parent
        OnQueryChanged?.Invoke();
    }

    private void TriggerSearch()
    {
        // While a filter token is being edited no search is queued; SearchQueryText is still
        // updated, so the next query change can run it.
        if (IsFiltering)
        {
            return;
        }

        // Cancels running searches at once, even though the new one only starts after the debounce
        // delay.
        CancelSearch(false);

        // Delay is chosen from the current display length: fewer than three characters waits 600
        // ms, otherwise 300 ms.
        _searchDebouncer?.SetDelay(DisplayQueryText.Length < _minQueryLengthForNormalSearchDelay ?_debouncerDelayLonger : _debouncerDelay);
        _searchDebouncer?.AddWork("Search", DisplayQueryText);

        _isSearching = true;
    }

    private bool IsFiltering => ShowFilterFragment && !string.IsNullOrEmpty(_currentFilterPrefix);

    private void CancelSearch(bool updateDisplay)
    {
        // Every registered search is cancelled, not just the latest, and the map is emptied; each
        // search's own finally still tries to remove its entry.
        foreach (var cts in _searchCancellationTokens.Values)
        {
            cts.Cancel();
        }
        _searchCancellationTokens.Clear();
        // With updateDisplay set, subscribers are told immediately that nothing is searching.
        _isSearchingCurrentBrain = false;
        if (updateDisplay)
        {
            DisplaySearchResults?.Invoke(this, DisplaySearchResultsEventArgs);
        }
    }

    private void ClearResults()
    {
        // Assigns a new empty list instead of clearing the old one, leaving earlier snapshots held
        // by subscribers intact.
        _searchResults = new List<SearchResult>();
        DisplaySearchResults?.Invoke(this, DisplaySearchResultsEventArgs);
    }

    private void CancelSearchAndClearResults()
    {
        CancelSearch(false);
        ClearResults();
    }

    private Task PerformSearchAsync()
    {
        // Work runs on the thread pool and the method returns a completed task at once, so callers
        // such as the debouncer never wait for the search itself.
        Task.Run(async () =>
        {
            await _initializationCompletionSource.Task;
            // Each run first cancels earlier searches and empties results, so only the newest
            // search keeps feeding the list.
            CancelSearchAndClearResults();

            // A dropdown that is open or an empty query ends the run after notifying subscribers
            // with the empty, not-searching state.
            if (IsFiltering || string.IsNullOrEmpty(SearchQueryText))
            {
                CancelSearch(true);
                return;
            }

            var cts = new CancellationTokenSource();
            var ctsId = Guid.NewGuid();
            // Registered before searching so a later CancelSearch can cancel this run through its
            // token source.
            _searchCancellationTokens.TryAdd(ctsId, cts);
            try
            {
                _isSearchingCurrentBrain = true;
                DisplaySearchResults?.Invoke(this, DisplaySearchResultsEventArgs);
                if (cts.IsCancellationRequested)
                {
                    return;
                }

                logger.Debug(LogMessage.Create($"Starting report search for \"{SearchQueryText}\"..."));
                // Query-text checks set the searcher's optional switches: a "forgottendate:"
                // substring turns due-date search for untriggered reminders on, otherwise null
                // leaves it at the searcher's default.
                var enableDueDateSearchForUntriggeredReminders = SearchQueryText.Contains("forgottendate:") ? true : (bool?)null;
                // Contains the exact substring "actype:[1 TO 1]" sets the tag due-date switch to
                // false; otherwise it stays null.
                var enableXTagDueDateForIncompleteTagItems = !SearchQueryText.Contains("actype:[1 TO 1]") ? (bool?)null : false;

                List<SearchResult> resultsToDisplay = new();
                // The callback may be called several times with partial batches before the await
                // completes, each time publishing the results gathered so far.
                var resultsAndInfo = await Searcher.PerformSearchInCurrentBrainAsync(SearchQueryText, _maxResults, BrainContext, (availableResults) =>
                {
                    if (cts.IsCancellationRequested) return;

                    // Batches accumulate in resultsToDisplay, and each publication replaces
                    // _searchResults with a de-duplicated copy of everything received so far.
                    resultsToDisplay.AddRange(availableResults);
                    _searchResults = BrainContext.RemoveDuplicateAndRedundantSearchResults(resultsToDisplay);

                    DisplaySearchResults?.Invoke(this, DisplaySearchResultsEventArgs);
                }, cts, SearchMode.Default, enableDueDateSearchForUntriggeredReminders, enableXTagDueDateForIncompleteTagItems);
                logger.Debug(LogMessage.Create($"Report search completed with {resultsAndInfo.SearchResults.Count} results."));
            }
            catch (Exception ex)
            {
                // Errors after cancellation are expected and are not logged.
                if (!cts.IsCancellationRequested)
                {
                    logger.Error(LogMessage.Create($"Error during report search: {ex}"));
                }
            }
            finally
            {
                // Runs for success, error and cancellation alike, so subscribers always get a
                // final update with the searching flag cleared.
                _isSearchingCurrentBrain = false;
                _searchCancellationTokens.TryRemove(ctsId, out var _);
                DisplaySearchResults?.Invoke(this, DisplaySearchResultsEventArgs);
            }
        }).EnableExceptionLogging();
        return Task.CompletedTask;
    }

    public async Task SearchResultClickedAsync(List<IAttachmentSource> attachmentSources, bool openInNewTab, bool ctrlPressed)
    {
        // Only the first attachment source is acted on; an empty list does nothing.
        if (attachmentSources.Count == 0) return;
        var attachmentSource = attachmentSources[0];
        if (attachmentSource is Thought thought)
        {
            // Opening a private thought while private thoughts are hidden first turns hiding off,
            // so the activated thought can be shown.
            if(thought.ACType == (int)ACType.Private && BrainContext.ShouldHidePrivateThoughts)
            {
                await BrainContext.SetHidePrivateThoughtsAsync(false);
            }
            try
            {
                await BrainContext.ActivateThoughtAsync(thought.Id, true, true);
            }
            catch (NonExistantThoughtException)
            {
                VenusSession.DisplayAlert(Localizer["Report.ThoughtNoLongerExists"]);
                var currentResults = _searchResults;
                if (currentResults != null)
                {
                    // Drops results for the missing thought; the swap only happens if no search
                    // replaced the list in the meantime, so newer results are not overwritten with
                    // stale ones.
                    Interlocked.CompareExchange(ref _searchResults, currentResults.Where(r => r.SourceId != thought.Id).ToList(), currentResults); // Remove the result if the thought not found.
                }
                DisplaySearchResults?.Invoke(this, DisplaySearchResultsEventArgs);
            }
        }
        else if (attachmentSource is WelreLio.Core.Model.Link link)
        {
            // Links are opened by routing to the link's brain with its ThoughtIdA and the link id.
            var route = WelreLio.Sys.Utils.GetBrainRoute(link.BrainId, link.ThoughtIdA, default, link.Id);
            NavigationManager.NavigateTo(route);
        }
    }

    private async Task HandleDataEvictedAsync(object sender, DataChangedEventArgs e)
    {
        // Nothing to update when no results are shown.
        if (_searchResults == null || _searchResults.Count == 0) return;
        // Evicted entries marked for deletion are collected by id; the rest are treated as changed
        // and refreshed below.
        var deletedThoughtIds = e.Evictor.Thoughts.Where(t => t.Delete).Select(t => t.Id).ToHashSet();
        var deletedLinkIds = e.Evictor.Links.Where(l => l.Delete).Select(l => l.Id).ToHashSet();
        if (e.Evictor.Thoughts.Count == 0 && e.Evictor.Links.Count == 0) return;

        var originalResults = _searchResults;
        // Attachment results are removed when their source id matches either a deleted thought or
        // a deleted link.
        var remainingResults = originalResults.Where(r => !((r.EntityType == EntityType.Thought && deletedThoughtIds.Contains(r.SourceId)) ||
                                      (r.EntityType == EntityType.Link && deletedLinkIds.Contains(r.SourceId)) ||
                                      (r.EntityType == EntityType.Attachment && (deletedThoughtIds.Contains(r.SourceId) || deletedLinkIds.Contains(r.SourceId))))).ToList();
        var resultsRemoved = remainingResults.Count != originalResults.Count;
        // Replaces the list only if it is still the one filtered; if a search swapped it
        // meanwhile, the newer list is kept.
        Interlocked.CompareExchange(ref _searchResults, remainingResults, originalResults);

        List<Guid> modifiedSourceIds = new();
        // Groups surviving results by source id, since several results can share one thought or
        // link.
        var resultsBySourceId = remainingResults.GroupBy(r => r.SourceId).ToDictionary(g => g.Key, g => g.ToList());
        foreach (var thought in e.Evictor.Thoughts.Where(t => !t.Delete))
        {
            if (resultsBySourceId.TryGetValue(thought.Id, out var matchingResults))
            {
                // Refetches each changed thought that has results and points those results at the
                // fresh object; a null thought leaves them untouched.
                var thoughtResponse = await BrainContext.GetThoughtAsync(thought.Id, false);
                if (thoughtResponse.Thought != null)
                {
                    foreach (var result in matchingResults)
                    {
                        result.Source = thoughtResponse.Thought;
                    }
                    modifiedSourceIds.Add(thought.Id);
                }
            }
        }

        foreach (var link in e.Evictor.Links.Where(l => !l.Delete))
        {
            if (resultsBySourceId.TryGetValue(link.Id, out var matchingResults))
            {

                var linkResponse = await BrainContext.GetLinkAsync(link.Id, true);
                if (linkResponse.Link != null)
                {
                    // Only link results and attachment results whose source is a link receive the
                    // refreshed link object.
                    foreach (var result in matchingResults.Where(r => r.EntityType == EntityType.Link || r.SourceType == WelreLio.Core.Model.Attachment.EntityType.Link))
                    {
                        result.Source = linkResponse.Link;
                    }
                    modifiedSourceIds.Add(link.Id);
                }
            }
        }

        // Subscribers are notified only when something was removed or refreshed, and the args say
        // which source ids changed.
        if (resultsRemoved || modifiedSourceIds.Count > 0)
        {
            var eventArgs = DisplaySearchResultsEventArgs;
            eventArgs.ModifiedSourceIds = modifiedSourceIds;
            eventArgs.ItemsRemoved = resultsRemoved;
            DisplaySearchResults?.Invoke(this, eventArgs);
        }
    }

    private string GetInternalSearchQueryFromDisplayQuery(string displayQueryText)
    {
        // Simple mode first merges the filter model into the typed text, then converts; this runs
        // even for empty text, since the model alone may hold filters.
        if (IsSimpleSearch)
        {
            var advancedDisplayQueryText = BuildAdvancedQueryFromSimpleDisplayQuery(displayQueryText);
            return _queryConverter.ConvertDisplayQueryToInternalQuery(advancedDisplayQueryText);
        }
        else
        {
            // Multi-line text already contains its filter tokens, so it is converted directly, and
            // empty text yields an empty query.
            if (!string.IsNullOrEmpty(displayQueryText))
            {
                return _queryConverter.ConvertDisplayQueryToInternalQuery(displayQueryText);
            }
            else
            {
                return "";
            }
        }
    }

    public void GetFilterPrefixAndValueAtCursorPosition(out string prefix, out string value, out int startIndex)
    {
        prefix = "";
        value = "";
        startIndex = -1;
        // Outputs keep their defaults ("", "", -1) for empty text or when search filters are
        // disabled in the configuration.
        if (string.IsNullOrEmpty(DisplayQueryText) || VulcanConfiguration.DisableSearchFilter)
        {
            return;
        }

        // Iterate through all tokens
        var matches = SearchConstants.FilterRegex.Matches(DisplayQueryText);
        foreach (Match match in matches)
        {
            // Bounds are inclusive, so a caret just after a token still counts: a token at index 4
            // of length 7 matches caret positions 4 through 11.
            if (match.Index <= this._cursorPositionOffset && (match.Index + match.Length) >= this._cursorPositionOffset)
            {
                var foundText = match.Value;
                var foundPrefix = SearchConstants.FilterPrefixRegex.Match(foundText).Value;
                var prefixes = SearchConstants.SearchFilterPrefixDictionary.Keys;
                // A token is accepted only if its prefix is a known key; otherwise scanning
                // continues, and the first accepted token ends the loop.
                if (prefixes.Contains(foundPrefix))
                {
                    prefix = foundPrefix;
                    // The value is everything in the token after the prefix, quotes included.
                    value = foundText.Substring(prefix.Length);
                    startIndex = match.Index;
                    break;
                }
            }
        }
    }

    private RenderFragment GetFilterRenderFragment()
    {
        string filterValue = "";
        // No active prefix means no dropdown content.
        if(string.IsNullOrEmpty(_currentFilterPrefix))
        {
            return null;
        }
        // In simple mode the value stays empty, so the menu opens unfiltered.
        if (!IsSimpleSearch)
        {
            GetFilterPrefixAndValueAtCursorPosition(out var foundFilterPrefixString, out filterValue, out var indexOfStart);
        }
        // Quotes are stripped so a quoted value filters the menu by its plain text.
        filterValue = filterValue.Replace("\"", "");

        var filterPrefix = SearchFilterPrefixMenu.GetFilterEnumFromString(_currentFilterPrefix);
        var filterFragment = GetFilterRenderFragmentForPrefix(filterPrefix, filterValue);
        
        return filterFragment;
    }

    public RenderFragment GetFilterRenderFragmentForPrefix(SearchFilterPrefix filterPrefix, string filterValue)
    {
        return _activeFilterControl?.GetFilterRenderFragmentForPrefix(filterPrefix, filterValue);
    }

    public static bool IsSameSearchQueryModel(Dictionary<string, List<SearchQueryModelInfo>> modelA, Dictionary<string, List<SearchQueryModelInfo>> modelB)
    {
        // Compares two query models via SearchQueryModelHelper.
        return SearchQueryModelHelper.IsSameSearchQueryModel(modelA, modelB);
    }

    private void SetDisplayQueryTextReplacingFilterValue(string filterPrefixString, string newValue)
    {
        GetFilterPrefixAndValueAtCursorPosition(out var foundFilterPrefixString, out var foundFilterValue, out var indexOfStart);

        // Add quotes around values with spaces
        string quotedNewValue = newValue.Contains(' ') ? "\"" + newValue + "\"" : newValue;

        int newCursorPosition;

        // With no known filter token at the caret, the prefix and value are appended at the end,
        // preceded by a space unless the text is empty or already ends in one.
        if (string.IsNullOrEmpty(foundFilterPrefixString) || indexOfStart < 0)
        {
            var spaceNeededBeforeFilter = string.IsNullOrEmpty(DisplayQueryText) || DisplayQueryText.EndsWith(' ') ? "" : " ";
            DisplayQueryText = DisplayQueryText + spaceNeededBeforeFilter + filterPrefixString + quotedNewValue;
            newCursorPosition = DisplayQueryText.Length;
        }
        else
        {
            // Index just past the prefix of the token under the caret; the old value is removed
            // from there and the new one inserted in its place.
            var indexOfEndOfPart = indexOfStart + foundFilterPrefixString.Length;
            if (!string.IsNullOrEmpty(foundFilterValue))
            {
                DisplayQueryText = DisplayQueryText.Remove(indexOfEndOfPart, foundFilterValue.Length);
            }
            // A trailing space is added when the next character would otherwise join the value,
            // e.g. inserting at index 6 before "x" writes the value plus a space.
            var spaceNeededAfterNewValue = indexOfEndOfPart < DisplayQueryText.Length && DisplayQueryText[indexOfEndOfPart] != ' ' ? quotedNewValue + " " : quotedNewValue;
            DisplayQueryText = DisplayQueryText.Insert(indexOfEndOfPart, spaceNeededAfterNewValue);
            // Caret lands after the inserted text: index 6 with a five-character insertion gives
            // 11.
            newCursorPosition = indexOfEndOfPart + spaceNeededAfterNewValue.Length;
        }
        
        // Reset filter prefix since we've completed the filter
        _currentFilterPrefix = "";
        // Saved both as the current offset and as pending, so the caret is restored after the
        // re-render triggered by the query change.
        _cursorPositionOffset = newCursorPosition;
        _pendingCursorPosition = _cursorPositionOffset;

        HandleQueryModelChanged();
    }
}
