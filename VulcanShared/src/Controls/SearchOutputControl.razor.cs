/*
 * Shows the results of a search typed into a separately owned search input control, and handles
 * what happens when a result is picked. Once the cascading SearchInputLocator supplies that input,
 * the control subscribes to its DisplaySearchResults event. Each batch of results passes through
 * the optional SearchResultsFilter and the childward or selection mask. PopulateResults then
 * splits the batch into per-section lists with counts for three tabs, and BuildRenderTree hands
 * those lists to section components. Clicks come back through EventCallbacks, which open, link,
 * navigate or run a caller-supplied custom action, and then usually reset the input. Keyboard
 * navigation is kept in step through script calls after each render and each result change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using Venus.Controls;
using Menu = Venus.Controls.Menu;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Services;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Search;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace VulcanShared.Controls
{
    /// <summary>
    /// Nothing renders until the search input has been bound, because IsReadyToRender checks
    /// _searchInputControl. The input is also the place where clicks, resets, link-relation changes
    /// and tab changes are reported back.
    /// </summary>
    public class SearchOutputControl : VenusComponentBase, IDisposable
    {
        [CascadingParameter]
        public IInteractionContext InteractionContext { get; set; }

        [CascadingParameter]
        public SearchInputLocator SearchInputLocator { get; set; }

        /// <summary>
        /// When set, this replaces the default open or navigate behaviour for clicked results in
        /// the normal, other-brain and thought-selector paths, and the input is then reset.
        /// </summary>
        [Parameter]
        public Action<SearchResult> CustomSearchAction { get; set; }
        
        /// <summary>
        /// Checked before CustomSearchAction in thought-selector mode. The flag tells the receiver
        /// whether the script side reports that the selection was just made with the keyboard.
        /// </summary>
        [Parameter]
        public Action<SearchResult, bool> CustomSearchActionWithSource { get; set; }  // bool argument: wasFromKeyboard

        /// <summary>
        /// Only read in thought-selector mode. When true, the input is left as it is after either
        /// custom action runs.
        /// </summary>
        [Parameter]
        public bool SuppressInputResetForCustomAction { get; set; }

        /// <summary>
        /// When set, a click on a recent thought calls this instead of opening the thought through
        /// the input control.
        /// </summary>
        [Parameter]
        public Action<Thought> CustomSearchActionForRecentThought { get; set; }

        /// <summary>
        /// Inside a drawer the layout changes, the link-direction selector and help bar are hidden,
        /// and the drawers are closed before navigating or linking.
        /// </summary>
        [Parameter]
        public bool IsInsideDrawer { get; set; }

        /// <summary>
        /// Selector mode skips the tab bar, sections and popover, and renders a single combined
        /// results list that calls back to HandleResultForThoughtSelector.
        /// </summary>
        [Parameter]
        public bool IsThoughtSelector { get; set; }

        /// <summary>
        /// When true, PopulateResults keeps only results with Admin or Writer access in every
        /// section list, which also lowers the tab counts.
        /// </summary>
        [Parameter]
        public bool OnlyShowWritableThoughts { get; set; }

        /// <summary>
        /// Optional filter function applied to search results (both internal and external).
        /// Takes a list of search results and returns a filtered list.
        /// </summary>
        [Parameter]
        public Func<List<SearchResult>, List<SearchResult>> SearchResultsFilter { get; set; }

        [Inject]
        private ICoreAppActions CoreAppActions { get; set; } = default!;

        [Inject]
        private BackendPlatformInfo BackendPlatformInfo { get; set; } = default!;

        [Inject]
        private ShortUseBrainContextCache ShortUseBrainContextCache { get; set; } = default!;

        [Inject]
        private VulcanInteractionManager InteractionManager { get; set; } = default!;

        [Inject]
        private VulcanJS VulcanJS { get; set; } = default!;

        [Inject]
        private VenusJS VenusJS { get; set; } = default!;

        [Inject]
        private PageContainerLocator PageContainerLocator { get; set; } = default!;

        [Inject]
        private ILocalizer Localizer { get; set; } = default!;

        [Inject]
        private NavigationManager NavigationManager { get; set; } = default!;

        [Inject]
        private VenusSession VenusSession { get; set; } = default!;
        

        /// <summary>
        /// Set once by the SearchInputLocator callback in InitializeAsync; stays null until then.
        /// </summary>
        private SearchInputControl _searchInputControl;
        /// <summary>
        /// Captured from the rendered tab bar. It is null while no query is shown, so
        /// PopulateResults calls Update through a null-conditional.
        /// </summary>
        private SearchOutputTabBar _searchOutputTabBar;
        /// <summary>
        /// Captured on render and passed to the internal and recent sections. It is hidden before a
        /// result is handled and whenever the output is hidden.
        /// </summary>
        private SearchResultPreviewPopover _searchPreviewPopover;
        /// <summary>
        /// A new id for each instance. It links the preview popover to the results container div
        /// that carries the same id.
        /// </summary>
        private string _containerId = Guid.NewGuid().ToString();
        private Guid _thoughtIdToSkip = Guid.Empty;
        /// <summary>
        /// Loaded once in InitializeAsync from the interaction manager and passed to the recent
        /// section when no query is entered.
        /// </summary>
        private Dictionary<Thought, string> _recentThoughts = new Dictionary<Thought, string>();
        /// <summary>
        /// Looked up by target thought id so the link menu for that thought can be closed after a
        /// link is created; a missing entry only logs a warning.
        /// </summary>
        private Dictionary<Guid, MenuControl> _linkThoughtMenuControlRefs = new Dictionary<Guid, MenuControl>();
        /// <summary>
        /// Section lists rebuilt by PopulateResults from _searchResults. The ext, user, shared,
        /// public and fav-public lists hold other-brain results split by access type.
        /// </summary>
        private List<SearchResult> _thoughtsAndLinks = new List<SearchResult>();
        private List<SearchResult> _notesAndAttachments = new List<SearchResult>();
        private List<SearchResult> _resultsFromOtherBrains = new List<SearchResult>();
        private List<SearchResult> _extThoughtsAndLinks = new List<SearchResult>();
        private List<SearchResult> _extNotesAndAttachments = new List<SearchResult>();
        private List<SearchResult> _userBrainThoughtsAndLinks = new List<SearchResult>();
        private List<SearchResult> _userBrainNotesAndAttachments = new List<SearchResult>();
        private List<SearchResult> _sharedBrainThoughtsAndLinks = new List<SearchResult>();
        private List<SearchResult> _sharedBrainNotesAndAttachments = new List<SearchResult>();
        private List<SearchResult> _publicBrainThoughtsAndLinks = new List<SearchResult>();
        private List<SearchResult> _publicBrainNotesAndAttachments = new List<SearchResult>();
        private List<SearchResult> _favPublicBrainThoughtsAndLinks = new List<SearchResult>();
        private List<SearchResult> _favPublicBrainNotesAndAttachments = new List<SearchResult>();
        /// <summary>
        /// The results actually shown: the raw batch after SearchResultsFilter and the childward or
        /// selection mask. The same list is published as InteractionContext.CurrentSearchResults.
        /// </summary>
        private List<SearchResult> _searchResults;
        private List<SearchResult> _unfilteredSearchResults;  // For DisplaySearchResults event
        /// <summary>
        /// The query as shown to the user. A change in it from one batch to the next counts as a
        /// new query, and the keyboard selection is moved to the first result instead of being
        /// kept.
        /// </summary>
        private string _displayQueryText;
        /// <summary>
        /// The query text used to search. When it is blank, the recent section is rendered instead
        /// of results and tab cycling does nothing.
        /// </summary>
        private string _searchQueryText;
        private int _currentSearchResultNavIndex = 0;
        /// <summary>
        /// Written as out values of RemoveFiltersInQueryText, both in CreateThoughtAsync and each
        /// time QueryTextWithoutFilters is read; the thought-creation call and the tag loop use
        /// them.
        /// </summary>
        private Guid? _typeIdForCreateThought;
        private List<Guid> _tagIdsForCreateThought;
        private bool _showFilterRow = false;
        private bool _isSearchingCurrentBrain;
        private bool _isSearchingOtherBrains;
        private bool _isSearchingPublicBrains;
        private bool _isBrainIndexUpdating;
        private bool _hideSearchOutput;
        private bool _isIndexWarmingUp;
        private Thought homeThought;
        /// <summary>
        /// Defaults to This_Brain. The tab keys and the tab bar change it through
        /// SelectResultTypeTabAsync.
        /// </summary>
        private SearchResultTypeTab _currentSearchResultTypeTab = SearchResultTypeTab.This_Brain;
        /// <summary>
        /// Toggled by SetActiveFilterAsync, cleared when This_Brain is selected, and passed to the
        /// external sections.
        /// </summary>
        private SearchFilterType _activeFilterType = SearchFilterType.None;

        /// <summary>
        /// The two toggles are mutually exclusive: turning one on turns the other off, and
        /// ApplyResultFiltersAsync then rebuilds _resultsMask.
        /// </summary>
        private bool _isChildwardOnly;
        private bool _isSelectionOnly;
        private HashSet<Guid> _resultsMask;  // non-null when any results filter is active
        /// <summary>
        /// Text shown next to the childward checkbox after a crawl finishes, built from the crawl's
        /// counts and depth; cleared at the start of every filter rebuild.
        /// </summary>
        private string _childwardCrawlStatus;
        private bool _isChildwardCrawling;

        /// <summary>
        /// Tab counts set by PopulateResults. They feed the tab bar, the MoreResultsInOtherTab
        /// hints and the choice of what SetKeyboardSelectionAsync focuses.
        /// </summary>
        private int _thisBrainResultsCount = 0;
        private int _otherBrainResultsCount = 0;
        private int _allResultsCount = 0;

        private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.SearchOutputControl");

        /// <summary>
        /// Refreshed from the input on every parameter set; it is Guid.Empty while the input is not
        /// yet bound.
        /// </summary>
        private Guid SourceThoughtId { get; set; }

        /// <summary>
        /// The direction used for new links. It is first read from the input, and SetLinkRelation
        /// keeps the two in step.
        /// </summary>
        private LinkRelation LinkRelation { get; set; }

        /// <summary>
        /// Builds the UI by hand with fixed sequence numbers, which the diffing relies on. The
        /// sequence numbers must stay unique and stable, so a branch that is added needs new
        /// numbers rather than reused ones.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Before the input is bound, or while the input asks for the output to be hidden,
            // nothing at all is rendered.
            if (HideSearchOutput || !IsReadyToRender)
            {
                return;
            }

            // Thought-selector mode renders one combined list over the current brain and the other
            // brains, always on the All tab and without headers or link controls, and then returns
            // early.
            if (IsThoughtSelector)
            {
                builder.OpenComponent<ExternalSearchResultsSection>(0);
                builder.AddComponentParameter(1, "ShowInternalResults", true);
                builder.AddComponentParameter(2, "ActiveFilterType", _activeFilterType);
                builder.AddComponentParameter(3, "ThoughtsAndLinks", _thoughtsAndLinks);
                builder.AddComponentParameter(4, "UserBrainThoughtsAndLinks", _userBrainThoughtsAndLinks);
                builder.AddComponentParameter(5, "SharedBrainThoughtsAndLinks", _sharedBrainThoughtsAndLinks);
                builder.AddComponentParameter(6, "FavPublicBrainThoughtsAndLinks", _favPublicBrainThoughtsAndLinks);
                builder.AddComponentParameter(7, "PublicBrainThoughtsAndLinks", _publicBrainThoughtsAndLinks);
                builder.AddComponentParameter(8, "BrainContext", BrainContext);
                builder.AddComponentParameter(9, "HideSectionHeaders", true);
                builder.AddComponentParameter(10, "HideLinkControls", true);
                builder.AddComponentParameter(11, "IsInsideDrawer", false);
                builder.AddComponentParameter(12, "OnSearchResultClickedCallback", EventCallback.Factory.Create<SearchResult>(this, HandleResultForThoughtSelector));
                builder.AddComponentParameter(13, "OnResultInOtherBrainClickedCallback", EventCallback.Factory.Create<SearchResult>(this, HandleResultForThoughtSelector));
                builder.AddComponentParameter(14, "SearchInputControl", _searchInputControl);
                builder.AddComponentParameter(15, "CurrentSearchResultTypeTab", SearchResultTypeTab.All);
                builder.AddComponentParameter(16, "MoreResultsInOtherTab", false);
                builder.CloseComponent();
                return;
            }

            // The popover comes before the container so its reference is captured on the first
            // render. Sections only receive a non-null reference on later renders, because
            // captures are assigned after rendering.
            builder.OpenComponent<SearchResultPreviewPopover>(17);
            builder.AddComponentParameter(18, "ContainerId", _containerId);
            builder.AddComponentReferenceCapture(19, value => _searchPreviewPopover = (SearchResultPreviewPopover)value);
            builder.CloseComponent();

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "id", _containerId);
            builder.AddAttribute(22, "class", "flex flex-col flex-grow overflow-hidden " + (IsInsideDrawer ? "pt-4 h-[calc(100vh-9rem)]" : "p-2"));

            // A non-blank query shows the tabs, filters and results; a blank one shows the recent
            // thoughts and searches instead.
            if (!string.IsNullOrWhiteSpace(_searchQueryText))
            {
                if (IsLinking && !IsInsideDrawer)
                {
                    builder.OpenComponent<LinkDirectionSelector>(23);
                    builder.AddComponentParameter(24, "MarginClasses", "mb-3 mx-auto max-w-[30rem]");
                    builder.AddComponentParameter(25, "IsLinking", IsLinking);
                    builder.AddComponentParameter(26, "LinkRelation", LinkRelation);
                    builder.AddComponentParameter(27, "IsInsideDrawer", IsInsideDrawer);
                    builder.AddComponentParameter(28, "LinkRelationChanged", new Action<LinkRelation>(SetLinkRelation));
                    builder.CloseComponent();
                }

                // The reference capture at sequence 41 lets PopulateResults ask the tab bar to
                // refresh its counts without a full re-render of this component.
                builder.OpenComponent<SearchOutputTabBar>(29);
                builder.AddComponentParameter(30, "IsInsideDrawer", IsInsideDrawer);
                builder.AddComponentParameter(31, "ThisBrainResultsCount", _thisBrainResultsCount);
                builder.AddComponentParameter(32, "OtherBrainResultsCount", _otherBrainResultsCount);
                builder.AddComponentParameter(33, "AllResultsCount", _allResultsCount);
                builder.AddComponentParameter(34, "CurrentTab", _currentSearchResultTypeTab);
                builder.AddComponentParameter(35, "OnTabSelectedCallback", EventCallback.Factory.Create<SearchResultTypeTab>(this, SelectResultTypeTabAsync));
                builder.AddComponentParameter(36, "ActiveFilterType", _activeFilterType);
                builder.AddComponentParameter(37, "OnFilterTypeChangedCallback", EventCallback.Factory.Create<SearchFilterType>(this, SetActiveFilterAsync));
                builder.AddComponentParameter(38, "OnFilterSearchClicked", new Action(FilterSearchButtonClicked));
                builder.AddComponentParameter(39, "ShowFilterRow", _showFilterRow);
                builder.AddComponentParameter(40, "SearchInputControl", _searchInputControl);
                builder.AddComponentReferenceCapture(41, value => _searchOutputTabBar = (SearchOutputTabBar)value);
                builder.CloseComponent();

                // The index warnings only appear once a results batch has arrived. Warming up
                // takes precedence over index updating, so at most one warning is shown.
                if (_searchResults != null)
                {
                    string warningClass = "py-2 " + (IsInsideDrawer ? "" : "px-4") + " text-center text-[80%] text-balance text-vapp-text-warning";
                    if (IsIndexWarmingUp)
                    {
                        builder.OpenElement(42, "div");
                        builder.AddAttribute(43, "class", warningClass);
                        builder.AddContent(44, Localizer["SearchOutput.IndexIsWarmingUp"]);
                        builder.CloseElement();
                    }
                    else if (IsBrainIndexUpdating)
                    {
                        builder.OpenElement(45, "div");
                        builder.AddAttribute(46, "class", warningClass);
                        builder.AddContent(47, Localizer["SearchOutput.IndexingBrainPartialResults"]);
                        builder.CloseElement();
                    }
                }

                // The childward-only and selection-only checkboxes need an active thought, because
                // the childward crawl starts from it. They are only offered on the This_Brain tab.
                if (_currentSearchResultTypeTab == SearchResultTypeTab.This_Brain && BrainContext?.ActiveThought != null)
                {
                    builder.OpenElement(48, "div");
                    builder.AddAttribute(49, "class", "flex items-center gap-4 mb-2 " + (IsInsideDrawer ? "px-1" : ""));

                    builder.OpenElement(50, "label");
                    builder.AddAttribute(51, "class", "radio-check-label");
                    builder.OpenElement(52, "input");
                    builder.AddAttribute(53, "type", "checkbox");
                    builder.AddAttribute(54, "class", "checkbox");
                    builder.AddAttribute(55, "checked", _isChildwardOnly);
                    builder.AddAttribute(56, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleChildwardOnlyAsync));
                    builder.AddAttribute(57, "title", Localizer["SearchOutput.ChildwardOnly", 1]);
                    builder.CloseElement();
                    builder.AddMarkupContent(58, "\n\t\t\t\t\t\t");
                    builder.AddContent(59, Localizer["SearchOutput.ChildwardOnly"]);
                    // Only one note follows the checkbox label, in this priority: a spinner while
                    // crawling, then the last crawl status, then the keyboard shortcut hint while
                    // the filter is off.
                    if (_isChildwardCrawling)
                    {
                        builder.OpenComponent<Spinner>(60);
                        builder.CloseComponent();
                        builder.AddContent(61, " ");
                        builder.OpenElement(62, "span");
                        builder.AddAttribute(63, "class", "text-vapp-text-muted text-sm");
                        builder.AddContent(64, Localizer["SearchOutput.Crawling"]);
                        builder.CloseElement();
                    }
                    else if (!string.IsNullOrWhiteSpace(_childwardCrawlStatus))
                    {
                        builder.OpenElement(65, "span");
                        builder.AddAttribute(66, "class", "text-vapp-text-muted text-sm");
                        builder.AddContent(67, " (");
                        builder.AddContent(68, _childwardCrawlStatus);
                        builder.AddContent(69, ")");
                        builder.CloseElement();
                    }
                    else if (!_isChildwardOnly && !string.IsNullOrEmpty(GetChildwardOnlyShortcut()))
                    {
                        builder.OpenElement(70, "span");
                        builder.AddAttribute(71, "class", "text-vapp-text-muted text-sm");
                        builder.AddContent(72, " (");
                        builder.AddContent(73, GetChildwardOnlyShortcut());
                        builder.AddContent(74, ")");
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    // Selection-only is offered only while the interaction context reports at
                    // least one selected thought.
                    if (InteractionContext?.GetSelectedThoughts()?.Count > 0)
                    {
                        builder.OpenElement(75, "label");
                        builder.AddAttribute(76, "class", "radio-check-label");
                        builder.OpenElement(77, "input");
                        builder.AddAttribute(78, "type", "checkbox");
                        builder.AddAttribute(79, "class", "checkbox");
                        builder.AddAttribute(80, "checked", _isSelectionOnly);
                        builder.AddAttribute(81, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleSelectionOnlyAsync));
                        builder.AddAttribute(82, "title", Localizer["SearchOutput.SelectionOnly", 1]);
                        builder.CloseElement();
                        builder.AddMarkupContent(83, "\n\t\t\t\t\t\t\t");
                        builder.AddContent(84, Localizer["SearchOutput.SelectionOnly"]);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                // On This_Brain the section spinner follows only the current-brain search. On
                // Other_Brain and All it shows while any of the three searches is still running.
                bool showSectionSpinner = (_currentSearchResultTypeTab == SearchResultTypeTab.This_Brain && _isSearchingCurrentBrain)
                    || (_currentSearchResultTypeTab is SearchResultTypeTab.Other_Brain or SearchResultTypeTab.All && IsSearching);
                // hasResults looks at the whole masked list, not the current tab. With 5
                // current-brain results and 0 from other brains, the Other_Brain tab still renders
                // its section component and relies on MoreResultsInOtherTab to point back.
                bool hasResults = _searchResults != null && _searchResults.Count > 0;

                // Thoughts and links section
                builder.OpenElement(85, "div");
                builder.AddAttribute(86, "class", "flex flex-col flex-grow flex-shrink overflow-hidden pb-4 " + (IsInsideDrawer ? "px-1" : "") + " min-h-20 basis-0");
                builder.OpenElement(87, "div");
                builder.AddAttribute(88, "class", "flex items-center gap-2 mb-2");
                builder.OpenElement(89, "div");
                builder.AddAttribute(90, "class", "font-semibold text-vapp-text-primary text-[80%]");
                builder.AddContent(91, Localizer["SearchOutput.ThoughtsAndLinks"]);
                builder.CloseElement();
                if (showSectionSpinner)
                {
                    builder.OpenComponent<Spinner>(92);
                    builder.AddComponentParameter(93, "BackColorClasses", "border-vapp-border-subtle");
                    builder.AddComponentParameter(94, "ForeColorClasses", "border-t-vapp-accent-primary");
                    builder.CloseComponent();
                }
                builder.CloseElement();

                if (hasResults)
                {
                    if (_currentSearchResultTypeTab == SearchResultTypeTab.This_Brain)
                    {
                        // The internal section component is rendered twice, once with only
                        // ThoughtsAndLinks and once with only NotesAndAttachments. Passing null
                        // for the other list keeps each instance to its own half of the layout.
                        builder.OpenComponent<InternalSearchResultsSection>(95);
                        builder.AddComponentParameter(96, "ThoughtsAndLinks", _thoughtsAndLinks);
                        builder.AddComponentParameter(97, "NotesAndAttachments", null);
                        builder.AddComponentParameter(98, "BrainContext", BrainContext);
                        builder.AddComponentParameter(99, "HideLinkControls", IsLinking);
                        builder.AddComponentParameter(100, "OnResultClickedCallback", EventCallback.Factory.Create<SearchResult>(this, HandleResultClickedAsync));
                        builder.AddComponentParameter(101, "SearchInputControl", _searchInputControl);
                        builder.AddComponentParameter(102, "IsInsideDrawer", IsInsideDrawer);
                        builder.AddComponentParameter(103, "ShowNoResultsSection", true);
                        builder.AddComponentParameter(104, "CurrentSearchResultTypeTab", _currentSearchResultTypeTab);
                        builder.AddComponentParameter(105, "OnTabSelectedCallback", EventCallback.Factory.Create<SearchResultTypeTab>(this, SelectResultTypeTabAsync));
                        // Points the user to the other tab when results exist there, for example
                        // when the current brain has 0 results and the other brains have 3.
                        builder.AddComponentParameter(106, "MoreResultsInOtherTab", _otherBrainResultsCount > 0);
                        builder.AddComponentParameter(107, "PreviewPopover", _searchPreviewPopover);
                        builder.CloseComponent();
                    }
                    else if (_currentSearchResultTypeTab == SearchResultTypeTab.Other_Brain)
                    {
                        // Other_Brain passes ShowInternalResults false, so only the
                        // per-access-type lists from other brains are listed. Clicks on those
                        // results go to HandleResultInOtherBrainClickedAsync.
                        builder.OpenComponent<ExternalSearchResultsSection>(108);
                        builder.AddComponentParameter(109, "ShowInternalResults", false);
                        builder.AddComponentParameter(110, "ActiveFilterType", _activeFilterType);
                        builder.AddComponentParameter(111, "ThoughtsAndLinks", _thoughtsAndLinks);
                        builder.AddComponentParameter(112, "UserBrainThoughtsAndLinks", _userBrainThoughtsAndLinks);
                        builder.AddComponentParameter(113, "SharedBrainThoughtsAndLinks", _sharedBrainThoughtsAndLinks);
                        builder.AddComponentParameter(114, "FavPublicBrainThoughtsAndLinks", _favPublicBrainThoughtsAndLinks);
                        builder.AddComponentParameter(115, "PublicBrainThoughtsAndLinks", _publicBrainThoughtsAndLinks);
                        builder.AddComponentParameter(116, "BrainContext", BrainContext);
                        builder.AddComponentParameter(117, "HideLinkControls", IsLinking);
                        builder.AddComponentParameter(118, "IsInsideDrawer", IsInsideDrawer);
                        builder.AddComponentParameter(119, "OnSearchResultClickedCallback", EventCallback.Factory.Create<SearchResult>(this, HandleResultClickedAsync));
                        builder.AddComponentParameter(120, "SearchInputControl", _searchInputControl);
                        builder.AddComponentParameter(121, "OnResultInOtherBrainClickedCallback", EventCallback.Factory.Create<SearchResult>(this, HandleResultInOtherBrainClickedAsync));
                        builder.AddComponentParameter(122, "CurrentSearchResultTypeTab", _currentSearchResultTypeTab);
                        builder.AddComponentParameter(123, "OnTabSelectedCallback", EventCallback.Factory.Create<SearchResultTypeTab>(this, SelectResultTypeTabAsync));
                        builder.AddComponentParameter(124, "MoreResultsInOtherTab", _thisBrainResultsCount > 0);
                        builder.CloseComponent();
                    }
                    else if (_currentSearchResultTypeTab == SearchResultTypeTab.All)
                    {
                        // All reuses the external section with ShowInternalResults true, so
                        // current-brain results are listed together with the other brains' lists.
                        builder.OpenComponent<ExternalSearchResultsSection>(125);
                        builder.AddComponentParameter(126, "ShowInternalResults", true);
                        builder.AddComponentParameter(127, "ActiveFilterType", _activeFilterType);
                        builder.AddComponentParameter(128, "ThoughtsAndLinks", _thoughtsAndLinks);
                        builder.AddComponentParameter(129, "UserBrainThoughtsAndLinks", _userBrainThoughtsAndLinks);
                        builder.AddComponentParameter(130, "SharedBrainThoughtsAndLinks", _sharedBrainThoughtsAndLinks);
                        builder.AddComponentParameter(131, "FavPublicBrainThoughtsAndLinks", _favPublicBrainThoughtsAndLinks);
                        builder.AddComponentParameter(132, "PublicBrainThoughtsAndLinks", _publicBrainThoughtsAndLinks);
                        builder.AddComponentParameter(133, "BrainContext", BrainContext);
                        builder.AddComponentParameter(134, "HideLinkControls", IsLinking);
                        builder.AddComponentParameter(135, "IsInsideDrawer", IsInsideDrawer);
                        builder.AddComponentParameter(136, "OnSearchResultClickedCallback", EventCallback.Factory.Create<SearchResult>(this, HandleResultClickedAsync));
                        builder.AddComponentParameter(137, "SearchInputControl", _searchInputControl);
                        builder.AddComponentParameter(138, "OnResultInOtherBrainClickedCallback", EventCallback.Factory.Create<SearchResult>(this, HandleResultInOtherBrainClickedAsync));
                        builder.AddComponentParameter(139, "CurrentSearchResultTypeTab", _currentSearchResultTypeTab);
                        builder.AddComponentParameter(140, "OnTabSelectedCallback", EventCallback.Factory.Create<SearchResultTypeTab>(this, SelectResultTypeTabAsync));
                        builder.AddComponentParameter(141, "MoreResultsInOtherTab", false);
                        builder.CloseComponent();
                    }
                }
                else
                {
                    // Rendered when the masked list is empty or null, for example after the
                    // childward mask has removed every result.
                    builder.OpenComponent<NoSearchResultsHints>(142);
                    builder.AddComponentParameter(143, "SearchInputControl", _searchInputControl);
                    builder.AddComponentParameter(144, "CurrentSearchResultTypeTab", _currentSearchResultTypeTab);
                    builder.AddComponentParameter(145, "OnTabSelectedCallback", EventCallback.Factory.Create<SearchResultTypeTab>(this, SelectResultTypeTabAsync));
                    builder.AddComponentParameter(146, "MoreResultsOnOtherTab", false);
                    builder.CloseComponent();
                }
                builder.CloseElement();

                // Notes and attachments section
                builder.OpenElement(147, "div");
                // The second half of the split view. It has the same growth rules as the first,
                // plus a top border, so both halves share the available height.
                builder.AddAttribute(148, "class", "flex flex-col flex-grow flex-shrink overflow-hidden pt-4 " + (IsInsideDrawer ? "px-1" : "") + " min-h-20 basis-0 border-t border-vapp-border-subtle");
                builder.OpenElement(149, "div");
                builder.AddAttribute(150, "class", "flex items-center gap-2 mb-2");
                builder.OpenElement(151, "div");
                builder.AddAttribute(152, "class", "font-semibold text-vapp-text-primary text-[80%]");
                builder.AddContent(153, Localizer["SearchOutput.NotesAndAttachments"]);
                builder.CloseElement();
                if (showSectionSpinner)
                {
                    builder.OpenComponent<Spinner>(154);
                    builder.AddComponentParameter(155, "BackColorClasses", "border-vapp-border-subtle");
                    builder.AddComponentParameter(156, "ForeColorClasses", "border-t-vapp-accent-primary");
                    builder.CloseComponent();
                }
                builder.CloseElement();

                if (hasResults)
                {
                    if (_currentSearchResultTypeTab == SearchResultTypeTab.This_Brain)
                    {
                        // The notes instance of the internal section; it omits
                        // MoreResultsInOtherTab, which only the thoughts instance passes.
                        builder.OpenComponent<InternalSearchResultsSection>(157);
                        builder.AddComponentParameter(158, "ThoughtsAndLinks", null);
                        builder.AddComponentParameter(159, "NotesAndAttachments", _notesAndAttachments);
                        builder.AddComponentParameter(160, "BrainContext", BrainContext);
                        builder.AddComponentParameter(161, "HideLinkControls", IsLinking);
                        builder.AddComponentParameter(162, "OnResultClickedCallback", EventCallback.Factory.Create<SearchResult>(this, HandleResultClickedAsync));
                        builder.AddComponentParameter(163, "SearchInputControl", _searchInputControl);
                        builder.AddComponentParameter(164, "IsInsideDrawer", IsInsideDrawer);
                        builder.AddComponentParameter(165, "ShowNoResultsSection", true);
                        builder.AddComponentParameter(166, "CurrentSearchResultTypeTab", _currentSearchResultTypeTab);
                        builder.AddComponentParameter(167, "OnTabSelectedCallback", EventCallback.Factory.Create<SearchResultTypeTab>(this, SelectResultTypeTabAsync));
                        builder.AddComponentParameter(168, "PreviewPopover", _searchPreviewPopover);
                        builder.CloseComponent();
                    }
                    else if (_currentSearchResultTypeTab == SearchResultTypeTab.Other_Brain)
                    {
                        builder.OpenComponent<ExternalSearchResultsSection>(169);
                        builder.AddComponentParameter(170, "ShowInternalResults", false);
                        builder.AddComponentParameter(171, "ActiveFilterType", _activeFilterType);
                        builder.AddComponentParameter(172, "NotesAndAttachments", _notesAndAttachments);
                        builder.AddComponentParameter(173, "UserBrainNotesAndAttachments", _userBrainNotesAndAttachments);
                        builder.AddComponentParameter(174, "SharedBrainNotesAndAttachments", _sharedBrainNotesAndAttachments);
                        builder.AddComponentParameter(175, "FavPublicBrainNotesAndAttachments", _favPublicBrainNotesAndAttachments);
                        builder.AddComponentParameter(176, "PublicBrainNotesAndAttachments", _publicBrainNotesAndAttachments);
                        builder.AddComponentParameter(177, "BrainContext", BrainContext);
                        builder.AddComponentParameter(178, "HideLinkControls", IsLinking);
                        builder.AddComponentParameter(179, "IsInsideDrawer", IsInsideDrawer);
                        builder.AddComponentParameter(180, "OnSearchResultClickedCallback", EventCallback.Factory.Create<SearchResult>(this, HandleResultClickedAsync));
                        builder.AddComponentParameter(181, "SearchInputControl", _searchInputControl);
                        builder.AddComponentParameter(182, "OnResultInOtherBrainClickedCallback", EventCallback.Factory.Create<SearchResult>(this, HandleResultInOtherBrainClickedAsync));
                        builder.AddComponentParameter(183, "CurrentSearchResultTypeTab", _currentSearchResultTypeTab);
                        builder.AddComponentParameter(184, "OnTabSelectedCallback", EventCallback.Factory.Create<SearchResultTypeTab>(this, SelectResultTypeTabAsync));
                        builder.CloseComponent();
                    }
                    else if (_currentSearchResultTypeTab == SearchResultTypeTab.All)
                    {
                        builder.OpenComponent<ExternalSearchResultsSection>(185);
                        builder.AddComponentParameter(186, "ShowInternalResults", true);
                        builder.AddComponentParameter(187, "ActiveFilterType", _activeFilterType);
                        builder.AddComponentParameter(188, "NotesAndAttachments", _notesAndAttachments);
                        builder.AddComponentParameter(189, "UserBrainNotesAndAttachments", _userBrainNotesAndAttachments);
                        builder.AddComponentParameter(190, "SharedBrainNotesAndAttachments", _sharedBrainNotesAndAttachments);
                        builder.AddComponentParameter(191, "FavPublicBrainNotesAndAttachments", _favPublicBrainNotesAndAttachments);
                        builder.AddComponentParameter(192, "PublicBrainNotesAndAttachments", _publicBrainNotesAndAttachments);
                        builder.AddComponentParameter(193, "BrainContext", BrainContext);
                        builder.AddComponentParameter(194, "HideLinkControls", IsLinking);
                        builder.AddComponentParameter(195, "IsInsideDrawer", IsInsideDrawer);
                        builder.AddComponentParameter(196, "OnSearchResultClickedCallback", EventCallback.Factory.Create<SearchResult>(this, HandleResultClickedAsync));
                        builder.AddComponentParameter(197, "SearchInputControl", _searchInputControl);
                        builder.AddComponentParameter(198, "OnResultInOtherBrainClickedCallback", EventCallback.Factory.Create<SearchResult>(this, HandleResultInOtherBrainClickedAsync));
                        builder.AddComponentParameter(199, "CurrentSearchResultTypeTab", _currentSearchResultTypeTab);
                        builder.AddComponentParameter(200, "OnTabSelectedCallback", EventCallback.Factory.Create<SearchResultTypeTab>(this, SelectResultTypeTabAsync));
                        builder.CloseComponent();
                    }
                }
                else
                {
                    builder.OpenComponent<NoSearchResultsHints>(201);
                    builder.AddComponentParameter(202, "SearchInputControl", _searchInputControl);
                    builder.AddComponentParameter(203, "CurrentSearchResultTypeTab", _currentSearchResultTypeTab);
                    builder.AddComponentParameter(204, "OnTabSelectedCallback", EventCallback.Factory.Create<SearchResultTypeTab>(this, SelectResultTypeTabAsync));
                    builder.AddComponentParameter(205, "MoreResultsOnOtherTab", false);
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }
            else
            {
                if (IsLinking && !IsInsideDrawer)
                {
                    builder.OpenComponent<LinkDirectionSelector>(206);
                    builder.AddComponentParameter(207, "MarginClasses", "mb-2 mx-auto max-w-[30rem]");
                    builder.AddComponentParameter(208, "IsLinking", IsLinking);
                    builder.AddComponentParameter(209, "LinkRelation", LinkRelation);
                    builder.AddComponentParameter(210, "IsInsideDrawer", IsInsideDrawer);
                    builder.AddComponentParameter(211, "LinkRelationChanged", new Action<LinkRelation>(SetLinkRelation));
                    builder.CloseComponent();
                }

                // With no query, recent thoughts and recent searches are shown. RepeatSearchAsync
                // comes straight from the input, which is non-null here because IsReadyToRender
                // was checked at the top.
                builder.OpenComponent<SearchOutputRecentSection>(212);
                builder.AddComponentParameter(213, "BrainContext", BrainContext);
                builder.AddComponentParameter(214, "RecentThoughts", _recentThoughts);
                builder.AddComponentParameter(215, "IsLinking", IsLinking);
                builder.AddComponentParameter(216, "SearchInputControl", _searchInputControl);
                builder.AddComponentParameter(217, "IsInsideDrawer", IsInsideDrawer);
                builder.AddComponentParameter(218, "PreviewPopover", _searchPreviewPopover);
                builder.AddComponentParameter(219, "OnRepeatSearchAsync", new Func<UserSearch, Task>(_searchInputControl.RepeatSearchAsync));
                builder.AddComponentParameter(220, "OnRecentThoughtClickedCallback", EventCallback.Factory.Create<Thought>(this, HandleRecentThoughtClickedAsync));
                builder.CloseComponent();
            }
            builder.CloseElement();

            // The help bar sits outside the container div and is left out in drawers.
            if (!IsInsideDrawer)
            {
                builder.OpenComponent<SearchOutputHelpBar>(221);
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// The input control may be created after this component, so binding is deferred through
        /// the locator callback. The callback subscribes to result batches, reads the current link
        /// direction and re-renders on the renderer's dispatcher.
        /// </summary>
        protected override async Task InitializeAsync()
        {
            SearchInputLocator.PerformActionAfterInitialization((searchInputControl) =>
            {
                _searchInputControl = searchInputControl;
                _searchInputControl.DisplaySearchResults += HandleDisplaySearchResults;
                LinkRelation = _searchInputControl.GetLinkRelation();
                // Results the input published before this output was created (the thought picker
                // creates it on its first results) are shown now; later batches arrive as events.
                if (_searchInputControl.DisplaySearchResultsEventArgs.SearchResults?.Count > 0)
                    HandleDisplaySearchResults(_searchInputControl, _searchInputControl.DisplaySearchResultsEventArgs);
                // InvokeAsync is used because the callback may run outside the render dispatcher,
                // and this first re-render is what makes IsReadyToRender true in the output.
                this.InvokeAsync(StateHasChanged);
            });

            // Without an interaction context, the manager is not initialized and the recent
            // thoughts stay empty.
            if (InteractionContext != null)
            {
                InteractionManager.Initialize(InteractionContext);
                _recentThoughts = await InteractionManager.GetRecentThoughtsFromIdsAsync(InteractionContext, true, true);
            }
        }

        /// <summary>
        /// Runs on every parameter update, so the source thought follows whatever the input control
        /// reports at that moment.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            SourceThoughtId = _searchInputControl?.GetSourceThoughtId() ?? Guid.Empty;
        }

        /// <summary>
        /// After every render, script-side search navigation is switched on or off to match
        /// visibility, and the set of keyboard-selectable elements is recomputed, because each
        /// render can add or remove result elements.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            var activateNavigation = !HideSearchOutput && IsReadyToRender;
            await VulcanJS.VulcanUtilsInvokeVoidAsync("setSearchNavigationActive", activateNavigation);
            await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements");
            if (firstRender)
            {
                if (!IsThoughtSelector)
                {
                    // Select first element (that should be the RecentTitle if no search is active)
                    await VenusJS.VenusUtilsInvokeVoidAsync("selectFirstElementInGroup", 0);
                }
                // The extra re-render after the first render lets the output reflect state, such
                // as captured component references, that is only available after rendering.
                this.StateHasChanged();
            }
        }

        /// <summary>
        /// Resets the script-side selectable list before re-rendering and sets the selection
        /// afterwards, so the focus lands on an element of the newly shown tab rather than the old
        /// one.
        /// </summary>
        private async Task SelectResultTypeTabAsync(SearchResultTypeTab tab)
        {
            _currentSearchResultTypeTab = tab;
            // Filters only apply to other-brain results, so returning to This_Brain clears the
            // active filter and closes the filter row.
            if (tab == SearchResultTypeTab.This_Brain)
            {
                _activeFilterType = SearchFilterType.None;
                _showFilterRow = false;
            }
            _searchInputControl.OnSearchOutputTabChanged(_currentSearchResultTypeTab);
            await VenusJS.VenusUtilsInvokeVoidAsync("resetKeyboardSelectableElements");
            await InvokeAsync(StateHasChanged);
            await SetKeyboardSelectionAsync();
        }

        /// <summary>
        /// Cycles forward This_Brain, Other_Brain, All and back to This_Brain. It does nothing
        /// while the query is blank, because the tab bar is not rendered then.
        /// </summary>
        public async Task GoToNextResultTypeTabAsync()
        {
            if (string.IsNullOrWhiteSpace(_searchQueryText))
            {
                return;
            }
            
            if (_currentSearchResultTypeTab == SearchResultTypeTab.This_Brain)
            {
                await SelectResultTypeTabAsync(SearchResultTypeTab.Other_Brain);
            }
            else if (_currentSearchResultTypeTab == SearchResultTypeTab.Other_Brain)
            {
                await SelectResultTypeTabAsync(SearchResultTypeTab.All);
            }
            else if (_currentSearchResultTypeTab == SearchResultTypeTab.All)
            {
                await SelectResultTypeTabAsync(SearchResultTypeTab.This_Brain);
            }
        }

        /// <summary>
        /// The reverse cycle: This_Brain goes to All, All to Other_Brain, and Other_Brain to
        /// This_Brain.
        /// </summary>
        public async Task GoToPreviousResultTypeTabAsync()
        {
            if (string.IsNullOrWhiteSpace(_searchQueryText))
            {
                return;
            }
            
            if (_currentSearchResultTypeTab == SearchResultTypeTab.This_Brain)
            {
                await SelectResultTypeTabAsync(SearchResultTypeTab.All);
            }
            else if (_currentSearchResultTypeTab == SearchResultTypeTab.Other_Brain)
            {
                await SelectResultTypeTabAsync(SearchResultTypeTab.This_Brain);
            }
            else if (_currentSearchResultTypeTab == SearchResultTypeTab.All)
            {
                await SelectResultTypeTabAsync(SearchResultTypeTab.Other_Brain);
            }
        }

        /// <summary>
        /// Each item's callback captures the target id. The localized label doubles as the command
        /// id that LinkThoughtMenuItemClickedAsync compares against.
        /// </summary>
        List<Menu.MenuItem> CreateLinkThoughtMenuItems(Guid targetThoughtId)
        {
            List<Menu.MenuItem> menuItems = new List<Menu.MenuItem>();
            menuItems.Add(new Menu.MenuItem(Localizer["SearchOutput.LinkAsChild"], "square-down", (commandId) => LinkThoughtMenuItemClickedAsync(commandId, targetThoughtId), null));
            menuItems.Add(new Menu.MenuItem(Localizer["SearchOutput.LinkAsParent"], "square-up", (commandId) => LinkThoughtMenuItemClickedAsync(commandId, targetThoughtId), null));
            menuItems.Add(new Menu.MenuItem(Localizer["SearchOutput.LinkAsJump"], "square-left", (commandId) => LinkThoughtMenuItemClickedAsync(commandId, targetThoughtId), null));
            return menuItems;
        }

        /// <summary>
        /// Links the active thought to the target with the relation whose localized label matches
        /// commandId. It needs ActiveThought to be set whenever BrainContext is, because its Id is
        /// read without a null check.
        /// </summary>
        private async Task LinkThoughtMenuItemClickedAsync(string commandId, Guid targetThoughtId)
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

            // Closing the menu is done separately from the linking. A missing or null entry is
            // only logged, and the rest of the method still runs.
            if (_linkThoughtMenuControlRefs.TryGetValue(targetThoughtId, out MenuControl thoughtMenuControl) && thoughtMenuControl != null)
            {
                thoughtMenuControl.HideMenu();
            }
            else
            {
                logger.Warn($"Menu control not found for thought id {targetThoughtId}");
            }

            // The drawers close before the input is reset, so linking from a drawer ends with the
            // drawer gone and the search cleared.
            if (IsInsideDrawer)
            {
                PageContainerLocator.Current.HideDrawers();
            }
            await _searchInputControl.ResetAsync(true, false);
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Started without being awaited by HandleDisplaySearchResults. The re-render after it
        /// shows whatever the brain context changed on the given results.
        /// </summary>
        private async Task DisambiguateResultsAsync(List<SearchResult> results)
        {
            await BrainContext.DisambiguateSearchResultsAsync(results);
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Splits _searchResults into the per-section lists and sets the tab counts. When results
        /// are empty, the counts reset to zero and the thought-and-link lists are emptied; the
        /// other lists are not cleared. The rendered sections also check hasResults.
        /// </summary>
        private void PopulateResults()
        {
            // Each section list is a new list made by FindAll or Where. Rebuilding them never
            // changes _searchResults itself, only which results each section sees.
            if (_searchResults != null && _searchResults.Count > 0)
            {
                // Current-brain thoughts and links. Other-brain results of any entity type go to
                // _resultsFromOtherBrains instead.
                _thoughtsAndLinks = _searchResults.FindAll(r => !r.IsFromOtherBrain && r.EntityType is EntityType.Thought or EntityType.Link);
                // Current-brain notes, thought images and attachments, chosen by SearchResultType
                // rather than EntityType, unlike the other-brain lists below.
                _notesAndAttachments = _searchResults.FindAll(r => r.SearchResultType is SearchResultType.Note or SearchResultType.ThoughtImage or SearchResultType.Attachment && !r.IsFromOtherBrain);
                _resultsFromOtherBrains = _searchResults.FindAll(r => r.IsFromOtherBrain);
                _extThoughtsAndLinks = _resultsFromOtherBrains.FindAll(r => r.EntityType is EntityType.Thought or EntityType.Link);
                // Other-brain results are only split into thoughts and links versus attachments.
                // Other-brain results of other entity types count toward the Other_Brain tab but
                // are in neither list.
                _extNotesAndAttachments = _resultsFromOtherBrains.FindAll(r => r.EntityType == EntityType.Attachment);
                // Access type decides the section: Admin is the user's own brains, Writer or
                // Reader is shared brains, and PublicReader is public brains.
                _userBrainThoughtsAndLinks = _extThoughtsAndLinks.FindAll(r => r.AccessType == AccessType.Admin);
                _userBrainNotesAndAttachments = _extNotesAndAttachments.FindAll(r => r.AccessType == AccessType.Admin);
                _sharedBrainThoughtsAndLinks = _extThoughtsAndLinks.FindAll(r => r.AccessType is AccessType.Writer or AccessType.Reader);
                _sharedBrainNotesAndAttachments = _extNotesAndAttachments.FindAll(r => r.AccessType is AccessType.Writer or AccessType.Reader);
                _publicBrainThoughtsAndLinks = _extThoughtsAndLinks.FindAll(r => r.AccessType == AccessType.PublicReader);
                _publicBrainNotesAndAttachments = _extNotesAndAttachments.FindAll(r => r.AccessType == AccessType.PublicReader);
                // Favourite public results are picked by BrainId against the user's favourite list
                // and then removed from the general public lists, so each public result appears in
                // exactly one of the two sections.
                _favPublicBrainThoughtsAndLinks = _publicBrainThoughtsAndLinks.FindAll(r => InteractionContext.ClientInfo.UserSettings.FavoriteBrainsIdsList.Contains(r.BrainId));
                _favPublicBrainNotesAndAttachments = _publicBrainNotesAndAttachments.FindAll(r => InteractionContext.ClientInfo.UserSettings.FavoriteBrainsIdsList.Contains(r.BrainId));
                _publicBrainThoughtsAndLinks.RemoveAll(r => _favPublicBrainThoughtsAndLinks.Contains(r));
                _publicBrainNotesAndAttachments.RemoveAll(r => _favPublicBrainNotesAndAttachments.Contains(r));

                // Admin and Writer are the only access types kept here, so the shared and public
                // lists can only keep Writer entries, and the public lists usually end up empty.
                if (OnlyShowWritableThoughts)
                {
                    Func<SearchResult, bool> removeIfNotWritable = r => r.AccessType is AccessType.Admin or AccessType.Writer;
                    _thoughtsAndLinks = _thoughtsAndLinks.Where(removeIfNotWritable).ToList();
                    _notesAndAttachments = _notesAndAttachments.Where(removeIfNotWritable).ToList();
                    _resultsFromOtherBrains = _resultsFromOtherBrains.Where(removeIfNotWritable).ToList();
                    _extThoughtsAndLinks = _extThoughtsAndLinks.Where(removeIfNotWritable).ToList();
                    _extNotesAndAttachments = _extNotesAndAttachments.Where(removeIfNotWritable).ToList();
                    _userBrainThoughtsAndLinks = _userBrainThoughtsAndLinks.Where(removeIfNotWritable).ToList();
                    _userBrainNotesAndAttachments = _userBrainNotesAndAttachments.Where(removeIfNotWritable).ToList();
                    _sharedBrainThoughtsAndLinks = _sharedBrainThoughtsAndLinks.Where(removeIfNotWritable).ToList();
                    _sharedBrainNotesAndAttachments = _sharedBrainNotesAndAttachments.Where(removeIfNotWritable).ToList();
                    _publicBrainThoughtsAndLinks = _publicBrainThoughtsAndLinks.Where(removeIfNotWritable).ToList();
                    _publicBrainNotesAndAttachments = _publicBrainNotesAndAttachments.Where(removeIfNotWritable).ToList();
                    _favPublicBrainThoughtsAndLinks = _favPublicBrainThoughtsAndLinks.Where(removeIfNotWritable).ToList();
                    _favPublicBrainNotesAndAttachments = _favPublicBrainNotesAndAttachments.Where(removeIfNotWritable).ToList();
                }

                // Counts are taken after the writable filter. For example, 4 current-brain
                // thoughts, 2 notes and 3 other-brain results give 6 for This_Brain, 3 for
                // Other_Brain and 9 for All.
                _thisBrainResultsCount = (_thoughtsAndLinks?.Count ?? 0) + (_notesAndAttachments?.Count ?? 0);
                _otherBrainResultsCount = _resultsFromOtherBrains?.Count ?? 0;
                _allResultsCount = _thisBrainResultsCount + _otherBrainResultsCount;
            }
            else
            {
                _thoughtsAndLinks = new List<SearchResult>();
                _userBrainThoughtsAndLinks = new List<SearchResult>();
                _sharedBrainThoughtsAndLinks = new List<SearchResult>();
                _favPublicBrainThoughtsAndLinks = new List<SearchResult>();
                _publicBrainThoughtsAndLinks = new List<SearchResult>();
                _thisBrainResultsCount = 0;
                _otherBrainResultsCount = 0;
                _allResultsCount = 0;
            }

            // Asks the tab bar to show the new counts; when the tab bar has not been captured,
            // this does nothing.
            _searchOutputTabBar?.Update();
        }

        /// <summary>
        /// Removes the search from the client's recent searches and re-renders so the recent list
        /// reflects the removal.
        /// </summary>
        private void DeleteSearch(UserSearch search)
        {
            InteractionContext.ClientInfo.RemoveRecentSearch(search);
            StateHasChanged();
        }

        /// <summary>
        /// A custom action replaces opening the thought. The input is then reset and the default
        /// path is skipped.
        /// </summary>
        private async Task HandleRecentThoughtClickedAsync(Thought thought)
        {
            if (CustomSearchActionForRecentThought != null)
            {
                CustomSearchActionForRecentThought?.Invoke(thought);
                await _searchInputControl.ResetAsync(true, false);
                return;
            }

            await _searchInputControl.SearchResultClickedAsync(new List<IAttachmentSource> { thought }, isNewThought: false, resetSearch: true);
        }

        /// <summary>
        /// Resolves the clicked result into a thought or link and hands it to the input as an
        /// existing item with a search reset. The preview is hidden first so it does not stay over
        /// the navigation.
        /// </summary>
        private async Task HandleResultClickedAsync(SearchResult searchResult)
        {
            _searchPreviewPopover?.HidePreviewImmediately();
            
            if (CustomSearchAction != null)
            {
                CustomSearchAction?.Invoke(searchResult);
                await _searchInputControl.ResetAsync(true, false);
                return;
            }

            // Thought and link results carry only an id, so the full entity is fetched from the
            // brain context before it is handed on.
            if (searchResult.EntityType == EntityType.Thought)
            {
                var thoughtResponse = await BrainContext.GetThoughtAsync(searchResult.SourceId);
                var thought = thoughtResponse.Thought;
                await _searchInputControl.SearchResultClickedAsync(new List<IAttachmentSource>{thought}, isNewThought: false, resetSearch: true);
            }
            else if (searchResult.EntityType == EntityType.Link)
            {
                var linkResponse = await BrainContext.GetLinkAsync(searchResult.SourceId);
                var link = linkResponse.Link;
                await _searchInputControl.SearchResultClickedAsync(new List<IAttachmentSource>{link}, isNewThought: false, resetSearch: true);
            }
            else if (searchResult.EntityType == EntityType.Attachment)
            {
                // Attachment results already carry their owning thought or link in Source. Any
                // other source type is ignored.
                if (searchResult.Source is Thought sourceThought)
                {
                    await _searchInputControl.SearchResultClickedAsync(new List<IAttachmentSource>{sourceThought}, isNewThought: false, resetSearch: true);
                }
                else if (searchResult.Source is Link sourceLink)
                {
                    await _searchInputControl.SearchResultClickedAsync(new List<IAttachmentSource>{sourceLink}, isNewThought: false, resetSearch: true);
                }
            }
            else if (searchResult.EntityType == EntityType.CalendarEvent)
            {
                // A calendar event result first opens the thought or link the event belongs to, if
                // any. The event's properties dialog is then shown whenever the fetch succeeded,
                // even if the event has no source.
                var response = await BrainContext.GetCalendarEventAsync(searchResult.SourceId);
                if (response.IsSuccess() && response.CalendarEvent != null)
                {
                    var evt = response.CalendarEvent;
                    if (evt.SourceId.HasValue && evt.SourceType == CalendarEvent.EntityType.Thought)
                    {
                        var thoughtResponse = await BrainContext.GetThoughtAsync(evt.SourceId.Value);
                        var thought = thoughtResponse.Thought;
                        if (thought != null)
                        {
                            await _searchInputControl.SearchResultClickedAsync(new List<IAttachmentSource> { thought }, isNewThought: false, resetSearch: true);
                        }
                    }
                    else if (evt.SourceId.HasValue && evt.SourceType == CalendarEvent.EntityType.Link)
                    {
                        var linkResponse = await BrainContext.GetLinkAsync(evt.SourceId.Value);
                        var link = linkResponse.Link;
                        if (link != null)
                        {
                            await _searchInputControl.SearchResultClickedAsync(new List<IAttachmentSource> { link }, isNewThought: false, resetSearch: true);
                        }
                    }

                    if (InteractionContext?.GeneralBrainDialogs != null)
                    {
                        await InteractionContext.GeneralBrainDialogs.ShowEventPropertiesDialog(searchResult.SourceId);
                    }
                }
            }
        }
        /// <summary>
        /// Thought-selector clicks never open anything themselves: they go to one of the two custom
        /// actions, with CustomSearchActionWithSource tried first. When neither is set, the click
        /// has no effect.
        /// </summary>
        private async Task HandleResultForThoughtSelector(SearchResult searchResult)
        {
            // Check CustomSearchActionWithSource first (for keyboard tracking)
            if (CustomSearchActionWithSource != null)
            {
                // Ask the script side whether the selection was made with the keyboard
                var wasFromKeyboard = await VenusJS.VenusUtilsInvokeAsync<bool>("wasKeyboardSelectionJustMade");
                CustomSearchActionWithSource?.Invoke(searchResult, wasFromKeyboard);
                
                // Check SuppressInputResetForCustomAction flag
                if (!SuppressInputResetForCustomAction)
                {
                    // This reset passes true for both arguments, unlike the reset in the normal
                    // click path, which passes false as the second argument.
                    await _searchInputControl.ResetAsync(true, true);
                }
            }
            else if (CustomSearchAction != null)
            {
                CustomSearchAction?.Invoke(searchResult);
                
                // Check SuppressInputResetForCustomAction flag
                if (!SuppressInputResetForCustomAction)
                {
                    await _searchInputControl.ResetAsync(true, true);
                }
            }
        }

        /// <summary>
        /// Builds an in-app route into the other brain and navigates there. Link results, and
        /// attachments on links, need their link fetched through a borrowed brain context to learn
        /// the thought on side A.
        /// </summary>
        private async Task HandleResultInOtherBrainClickedAsync(SearchResult searchResult)
        {
            string url = "";
            if (searchResult.EntityType == EntityType.Link || (searchResult.EntityType == EntityType.Attachment && searchResult.SourceType == Attachment.EntityType.Link))
            {
                // The context is borrowed from ShortUseBrainContextCache and returned in the
                // finally block, so a failure while fetching the link still releases it.
                var brainContext = await ShortUseBrainContextCache.TryGetBrainContextAsync(searchResult.BrainId, InteractionContext.ClientInfo.UserId);
                if (brainContext == null)
                {
                    logger.Debug($"Unable to get BrainContext for {searchResult.BrainId} while attempting to navigate to external search result.");
                }
                else
                {
                    try
                    {
                        var linkResponse = await brainContext.GetLinkAsync(searchResult.SourceId);
                        var link = linkResponse.Link;
                        // For a link with BrainId B, ThoughtIdA T and Id L, this gives
                        // /brain/B/T/link/L, which opens the link from its A-side thought.
                        url = $"/brain/{link.BrainId}/{link.ThoughtIdA}/link/{link.Id}";
                    }
                    catch (Exception e)
                    {
                        logger.Error($"Exception getting link {searchResult.SourceId} in brain {searchResult.BrainId} for external search result: \nException: {e}");
                    }
                    finally
                    {
                        await ShortUseBrainContextCache.ReleaseBrainContextAsync(brainContext);
                    }
                }
            }
            else
            {
                // Thoughts, and attachments on thoughts, route directly by brain and source id,
                // for example /brain/B/S.
                url = $"/brain/{searchResult.BrainId}/{searchResult.SourceId}";
            }

            // When a custom action is set it replaces navigation, but only after the URL work
            // above has already been done.
            if (CustomSearchAction != null)
            {
                CustomSearchAction?.Invoke(searchResult);
                await _searchInputControl.ResetAsync(true, false);
                return;
            }

            if (IsInsideDrawer)
            {
                PageContainerLocator?.Current?.HideDrawers();
            }

            // Navigation goes through the interaction manager with a platform flag from
            // BackendPlatformInfo, rather than through NavigationManager directly.
            await InteractionManager.HandleNavigateToBrainAsync(new NavigateToBrainEventArgs(url, BackendPlatformInfo.IsVulcan, false, false));
        }

        /// <summary>
        /// Handles each result batch from the input. It records the new state, runs the filter and
        /// mask again, publishes the shown list, rebuilds the sections, and re-renders only when
        /// something visible changed.
        /// </summary>
        private void HandleDisplaySearchResults(object sender, DisplaySearchResultsEventArgs e)
        {
            var stateHasChanged = false;
            var displayQueryText = e.DisplayQueryText;
            var searchQueryText = e.SearchQueryText;
            var searchResults = e.SearchResults;
            var isSearchingCurrentBrain = e.IsSearchingCurrentBrain;
            var isSearchingOtherBrains = e.IsSearchingOtherBrains;
            var isSearchingPublicBrains = e.IsSearchingPublicBrains;
            var isIndexWarmingUp = e.IsIndexWarmingUp;
            var isBrainIndexUpdating = e.IsBrainIndexUpdating;
            var hideSearchOutput = e.HideSearchOutput;

            // A batch counts as changed when any query text, searching flag or visibility flag
            // differs, or when the result lists differ. Two null lists are equal, one null list
            // differs, and otherwise SequenceEqual compares the elements in order.
            if (_displayQueryText != displayQueryText ||
                _searchQueryText != searchQueryText ||
                (_searchResults == null || searchResults == null ? _searchResults != searchResults : !_searchResults.SequenceEqual(searchResults)) ||
                _isSearchingCurrentBrain != isSearchingCurrentBrain ||
                _isSearchingOtherBrains != isSearchingOtherBrains ||
                _isSearchingPublicBrains != isSearchingPublicBrains ||
                IsIndexWarmingUp != isIndexWarmingUp ||
                IsBrainIndexUpdating != isBrainIndexUpdating ||
                HideSearchOutput != hideSearchOutput)
            {
                stateHasChanged = true;
            }

            // This must be computed before _displayQueryText is overwritten below; otherwise it
            // would always be false.
            bool queryChanged = _displayQueryText != displayQueryText;

            _displayQueryText = displayQueryText;
            _searchQueryText = searchQueryText;

            // Store unfiltered results, apply SearchResultsFilter if provided
            _unfilteredSearchResults = searchResults;
            // The filter runs on the raw list, and the raw list stays in _unfilteredSearchResults
            // so a later mask change or RefreshDisplay can start from it again.
            if (SearchResultsFilter != null && _unfilteredSearchResults != null)
            {
                _searchResults = SearchResultsFilter(_unfilteredSearchResults);
            }
            else
            {
                _searchResults = _unfilteredSearchResults;
            }

            // Reapply active results filter (childward/selection) on fresh results from the search pipeline
            _searchResults = ApplyResultsMask(_searchResults);

            // Other components read the shown results from the interaction context, so they see
            // the same filtered and masked list as this view.
            InteractionContext.CurrentSearchResults = _searchResults;

            _isSearchingCurrentBrain = isSearchingCurrentBrain;
            _isSearchingOtherBrains = isSearchingOtherBrains;
            _isSearchingPublicBrains = isSearchingPublicBrains;
            // These setters skip equal values. HideSearchOutput also re-renders and turns off
            // script navigation on its own when it becomes true.
            IsIndexWarmingUp = isIndexWarmingUp;
            IsBrainIndexUpdating = isBrainIndexUpdating;
            HideSearchOutput = hideSearchOutput;

            PopulateResults();

            if (stateHasChanged)
            {
                // Marshalled through InvokeAsync because the event may be raised outside the
                // render dispatcher.
                InvokeAsync(StateHasChanged);
            }

            if (_thoughtsAndLinks?.Count > 0)
            {
                // Disambiguation runs in the background on the current-brain thoughts and links.
                // Its task is handed to EnableExceptionLogging under the given label instead of
                // being awaited.
                DisambiguateResultsAsync(_thoughtsAndLinks).EnableExceptionLogging("SearchOutputControl.DisambiguateResults");
            }

            // Don't overwrite keyboard selection when only the results filter changed
            SetKeyboardSelectionAsync(preserveSelection: !queryChanged).EnableExceptionLogging("SearchOutputControl.HandleDisplaySearchResults");
        }

        /// <summary>
        /// Re-apply the display of current search results without re-running the search.
        /// </summary>
        public void RefreshDisplay()
        {
            // Replays the stored raw batch and flags through the normal handler, so the current
            // filter and mask are applied again. Since the display query is unchanged, the
            // keyboard selection is kept.
            if (_searchInputControl != null && _unfilteredSearchResults != null)
            {
                var args = new DisplaySearchResultsEventArgs
                {
                    SearchResults = _unfilteredSearchResults,
                    DisplayQueryText = _displayQueryText,
                    SearchQueryText = _searchQueryText,
                    IsSearchingCurrentBrain = _isSearchingCurrentBrain,
                    IsSearchingOtherBrains = _isSearchingOtherBrains,
                    IsSearchingPublicBrains = _isSearchingPublicBrains,
                    IsIndexWarmingUp = IsIndexWarmingUp,
                    IsBrainIndexUpdating = IsBrainIndexUpdating,
                    HideSearchOutput = HideSearchOutput
                };
                HandleDisplaySearchResults(_searchInputControl, args);
            }
        }

        /// <summary>
        /// Creates thoughts from the input text with query filters removed, or inserts or updates a
        /// URL or thought link in a note when the input is serving a note. It returns early when
        /// either the raw or the stripped text is blank.
        /// </summary>
        public async Task CreateThoughtAsync(Guid sourceThoughtId, LinkRelation linkRelation)
        {
            string displayQueryText = _searchInputControl?.DisplayQueryText;
            if (string.IsNullOrWhiteSpace(displayQueryText))
            {
                return;
            }

            // Also records any type id and tag ids written in the query, so the new thought gets
            // that type and those tags.
            string inputText = RemoveFiltersInQueryText(displayQueryText, out _typeIdForCreateThought, out _tagIdsForCreateThought);
            if (string.IsNullOrWhiteSpace(inputText))
            {
                return;
            }

            // In note mode, a URL is passed to the note callbacks as-is and no thought is created.
            if (IsForLinkInNote && Utils.IsValidURL(inputText))
            {
                if (IsUpdatingExistingText)
                {
                    await _searchInputControl.UpdateUrlInNoteCallback.InvokeAsync(inputText);
                    return;
                }

                await _searchInputControl.InsertUrlInNoteCallback.InvokeAsync(inputText);
                return;
            }
            
            // The input is reset before the thought is created, so the search UI clears while the
            // creation call is running.
            await _searchInputControl?.ResetAsync(true, false);

            // The Plex flag and the navigation state from the interaction context are passed to
            // thought creation together with the source thought and link relation.
            var createdThoughts = await CoreAppActions.CreateThoughtAsync(BrainContext, inputText, sourceThoughtId, linkRelation, _typeIdForCreateThought, InteractionContext.NavigationType == NavigationType.Plex, InteractionContext.NavState);
            if (createdThoughts.Count > 0)
            {
                // When a single thought is created from a URL, the page title is downloaded (2000
                // is passed to the download call) and used as the name of that thought's only
                // attachment. Failures here are logged without undoing the creation.
                if (createdThoughts.Count == 1 && Utils.IsValidURL(inputText))
                {
                    try
                    {
                        var title = await WebUtilities.DownloadUrlTitleAsync(inputText, 2000);
                        var response = await BrainContext.GetAttachmentsForDisplayAsync(createdThoughts[0].Id, Attachment.EntityType.Thought);
                        if (response.Count == 1)
                        {
                            await BrainContext.SetAttachmentThoughtNameAsync(title, response[0].Id);
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error($"Exception getting title from URL {inputText}: {e}");
                    }
                }

                // Every tag id collected from the query is applied to every created thought, one
                // call at a time.
                foreach (var thought in createdThoughts)
                {
                    foreach (var tagId in _tagIdsForCreateThought)
                    {
                        await BrainContext.SetTagAsync(thought.Id, tagId);
                    }
                }

                // In note mode only the first created thought is inserted into or updated in the
                // note.
                if (IsForLinkInNote)
                {
                    if (IsUpdatingExistingText)
                    {
                        await _searchInputControl.UpdateThoughtLinkInNoteCallback.InvokeAsync(createdThoughts[0].Id);
                    }
                    else
                    {
                        await _searchInputControl.InsertThoughtLinkInNoteCallback.InvokeAsync(createdThoughts[0].Id);
                    }
                }
                else
                {
                    await _searchInputControl.SearchResultClickedAsync(new List<IAttachmentSource>(createdThoughts), isNewThought: true);
                    // The first created thought is opened when the user setting asks for it, or
                    // when linkRelation is the enum's default value.
                    if (InteractionContext.ClientInfo.UserSettings.ActivateLastCreatedThought || linkRelation == default(LinkRelation))
                    {
                        if (createdThoughts.Count > 0)
                        {
                            var createdThought = createdThoughts.First();
                            NavigationManager.NavigateTo(Utils.GetBrainRoute(createdThought.BrainId, createdThought.Id));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The label depends on context: update or insert a URL in a note, or create a thought from
        /// a URL.
        /// </summary>
        private string InsertUrlButtonLabel
        {
            get
            {
                if (IsForLinkInNote)
                {
                    if (IsUpdatingExistingText)
                    {
                        return Localizer["SearchOutput.UpdateUrlInNote"];
                    }
                    return Localizer["SearchOutput.InsertUrlInNote"];
                }
                else
                {
                    return Localizer["SearchOutput.CreateThoughtFromURL"];
                }
            }
        }

        /// <summary>
        /// Returns the query with its filter tokens removed and trimmed. It collects the last type
        /// id and all tag ids from tokens that are not negated; tokens preceded by '!' or '-' are
        /// removed but not collected. Empty or null input is returned unchanged with no ids.
        /// </summary>
        private string RemoveFiltersInQueryText(string queryText, out Guid? typeId, out List<Guid> tagIds)
        {
            typeId = null;
            tagIds = new List<Guid>();

            string resultText = queryText;
            if (string.IsNullOrEmpty(resultText))
            {
                return resultText;
            }

            var matches = SearchConstants.FilterRegex.Matches(resultText);
            // Matches are processed from last to first, so removing one never shifts the index of
            // a match still waiting to be processed.
            for (int i = matches.Count - 1; i >= 0; i--)
            {
                var match = matches[i];

                var prefixMatch = SearchConstants.FilterPrefixRegex.Match(match.Value);
                // Only tokens whose prefix appears in one of
                // SearchConstants.SearchFilterPrefixDictionary's values are removed; other matches
                // stay in the text.
                if (SearchConstants.SearchFilterPrefixDictionary.Values.Any(v => v.Contains(prefixMatch.Value)))
                {
                    // A token directly after '!' or '-' is treated as negated and loses that
                    // character too. For a match at index 5 with length 10 and a '-' at index 4,
                    // the text keeps characters 0 to 3 and everything from index 15.
                    bool notExclude = match.Index != 0 && (resultText[match.Index - 1] == '!' || resultText[match.Index - 1] == '-');
                    int deleteStartIndex = notExclude ? match.Index - 1 : match.Index;
                    int deleteCount = notExclude ? match.Length + 1 : match.Length;
                    resultText = resultText.Remove(deleteStartIndex) + resultText.Substring(deleteStartIndex + deleteCount);

                    // Only process filters that are not negated.
                    if (!notExclude)
                    {
                        // Since matches are processed from the end, when the text holds several
                        // typeid tokens, the one nearest the start is assigned last and wins.
                        if (prefixMatch.Value == "typeid:")
                        {
                            var guidMatch = SearchConstants.GuidRegex.Match(match.Value);
                            if (guidMatch.Success && Guid.TryParse(guidMatch.Value, out var id))
                            {
                                typeId = id;
                            }
                        }
                        else if (prefixMatch.Value == "tagids:")
                        {
                            // Tag ids are added in reverse text order; each valid GUID in a
                            // non-negated tagids token is added.
                            var guidMatch = SearchConstants.GuidRegex.Match(match.Value);
                            if (guidMatch.Success && Guid.TryParse(guidMatch.Value, out var id))
                            {
                                tagIds.Add(id);
                            }
                        }
                    }
                }
            }

            return resultText.Trim();
        }
        
        /// <summary>
        /// Shows or hides the filter row under the tab bar.
        /// </summary>
        private void FilterSearchButtonClicked()
        {
            _showFilterRow = !_showFilterRow;
            StateHasChanged();
        }

        /// <summary>
        /// Choosing the filter that is already active turns it off; choosing another switches to
        /// it. The keyboard list is reset first so the selection is recomputed for the new result
        /// set.
        /// </summary>
        private async Task SetActiveFilterAsync(SearchFilterType filterType)
        {
            await VenusJS.VenusUtilsInvokeVoidAsync("resetKeyboardSelectableElements");
            if (filterType == _activeFilterType)
            {
                _activeFilterType = SearchFilterType.None;
            }
            else
            {
                _activeFilterType = filterType;
            }
            await InvokeAsync(StateHasChanged);
            await SetKeyboardSelectionAsync();
        }

        /// <summary>
        /// Turns script navigation on or off, refreshes the selectable elements, then focuses
        /// either the first result (index 1) or the create-thought element when there are no
        /// results.
        /// </summary>
        private async Task SetKeyboardSelectionAsync(bool preserveSelection = false)
        {
            var activateNavigation = !HideSearchOutput && IsReadyToRender;
            await VulcanJS.VulcanUtilsInvokeVoidAsync("setSearchNavigationActive", activateNavigation);
            await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements");

            // A selection is kept only when the caller asks for it and the current index is above
            // 1. An index of 0 or 1 is replaced by index 1 again.
            if (preserveSelection &&
                await VenusJS.VenusUtilsInvokeAsync<bool>("hasKeyboardSelection") &&
                await VenusJS.VenusUtilsInvokeAsync<int>("getCurrentKeyboardSelectionIndex") > 1)
            {
                return;
            }

            if (_searchResults != null && _searchResults.Count > 0)
            {
                // Focus moves only when the current tab has results. In thought-selector mode no
                // result is auto-focused.
                if ((_currentSearchResultTypeTab == SearchResultTypeTab.This_Brain && _thisBrainResultsCount > 0)
                    || (_currentSearchResultTypeTab == SearchResultTypeTab.Other_Brain && _otherBrainResultsCount > 0)
                    || (_currentSearchResultTypeTab == SearchResultTypeTab.All && _allResultsCount > 0))
                {
                    if (!IsThoughtSelector)
                    {
                        await VenusJS.VenusUtilsInvokeVoidAsync("focusKeyboardSelectableElementByIndex", 1);
                    }
                }
            }
            else
            {
                await VenusJS.VenusUtilsInvokeVoidAsync("focusKeyboardSelectableElementById", "create-thought");
            }
        }

        /// <summary>
        /// Keeps the input's link relation in step with the selector here, because
        /// CreateThoughtAsync callers and the input read it from there.
        /// </summary>
        private void SetLinkRelation(LinkRelation relation)
        {
            LinkRelation = relation;
            _searchInputControl.SetLinkRelation(relation);
            StateHasChanged();
        }

        /// <summary>
        /// Set from each result batch. It only drives the partial-results warning, and the setter
        /// does not re-render by itself.
        /// </summary>
        public bool IsBrainIndexUpdating
        {
            get =>_isBrainIndexUpdating;
            set
            {
                if (_isBrainIndexUpdating == value)
                {
                    return;
                }
                
                _isBrainIndexUpdating = value;
            }
        }

        /// <summary>
        /// Setting this re-renders immediately. Hiding also turns off script search navigation,
        /// without awaiting it, and hides any open preview.
        /// </summary>
        public bool HideSearchOutput
        {
            get => _hideSearchOutput;
            set
            {
                if (_hideSearchOutput == value)
                {
                    return;
                }
                
                _hideSearchOutput = value;

                if (_hideSearchOutput)
                {
                    VulcanJS.VulcanUtilsInvokeVoidAsync("setSearchNavigationActive", false);
                    _searchPreviewPopover?.HidePreviewImmediately();
                }

                StateHasChanged();
            }
        }

        /// <summary>
        /// Like IsBrainIndexUpdating; while true, the warming-up warning replaces the
        /// index-updating warning.
        /// </summary>
        public bool IsIndexWarmingUp
        {
            get => _isIndexWarmingUp;
            set
            {
                if (_isIndexWarmingUp == value)
                {
                    return;
                }
                
                _isIndexWarmingUp = value;
            }
        }

        /// <summary>
        /// These read the user's collapse settings for each other-brain section straight from the
        /// interaction context.
        /// </summary>
        private bool _collapsePublicBrainResults => InteractionContext.ClientInfo.UserSettings.HidePublicBrainsSearchResults;
        private bool _collapseFavPublicBrainResults => InteractionContext.ClientInfo.UserSettings.HideFavPublicBrainsSearchResults;
        private bool _collapseSharedBrainResults => InteractionContext.ClientInfo.UserSettings.HideSharedBrainsSearchResults;
        private bool _collapseUserBrainResults => InteractionContext.ClientInfo.UserSettings.HideUserBrainsSearchResults;

        /// <summary>
        /// Builds a localization key from the searching state and the count. For example, 3 results
        /// while still searching use "SearchOutput.ResultFoundWithQuerySoFarPlural", and 1 finished
        /// result uses "SearchOutput.ResultFoundWithQuery". It needs _searchResults to be non-null.
        /// </summary>
        private string ResultsTitle
        {
            get => string.Format(Localizer["SearchOutput.ResultFoundWithQuery" + (IsSearching ? "SoFar" : "") + (_searchResults.Count != 1 ? "Plural" : "")], _searchResults.Count.ToString("N0"), _displayQueryText);
        }

        private string DefaultLinkColorStyle
        {
            // The brain's normal link colour as a CSS rgba value, with 1 passed as the alpha
            // argument.
            get => InteractionContext.BrainSettings.Colors.LinkNormal.ToCssRgba(1);
        }
        
        
        private List<UserSearch> RecentSearches => InteractionContext.ClientInfo.GetRecentSearches();

        /// <summary>
        /// Rendering, script navigation and the first-render selection all wait for this.
        /// </summary>
        private bool IsReadyToRender => _searchInputControl != null;

        /// <summary>
        /// Reading this also overwrites the create-thought type and tag fields as a side effect.
        /// </summary>
        private string QueryTextWithoutFilters => RemoveFiltersInQueryText(_searchQueryText, out _typeIdForCreateThought, out _tagIdsForCreateThought);

        /// <summary>
        /// True while any of the three searches is still running; it drives the section spinners
        /// and the "so far" title.
        /// </summary>
        private bool IsSearching => _isSearchingCurrentBrain || _isSearchingOtherBrains || _isSearchingPublicBrains;

        private string SearchingString
        {
            get
            {
                // Other brains take priority over public brains, and the generic text is used
                // otherwise.
                if (_isSearchingOtherBrains)
                {
                    return Localizer["SearchOutput.SearchingOtherBrains"];
                }

                if (_isSearchingPublicBrains)
                {
                    return Localizer["SearchOutput.SearchingPublicBrains"];
                }

                return Localizer["SearchOutput.Searching"];
            }
        }

        /// <summary>
        /// Always read through the interaction context, so it follows brain changes without
        /// caching.
        /// </summary>
        private WelreLio.Client.BrainContext BrainContext => InteractionContext.BrainContext;

        /// <summary>
        /// These input-derived flags are all false while the input is not yet bound.
        /// </summary>
        private bool IsLinking => _searchInputControl?.GetIsLinking() ?? false;

        private bool IsForLinkInNote => _searchInputControl?.IsForLinkInNote ?? false;

        private bool IsUpdatingExistingText => _searchInputControl?.IsUpdatingExistingText ?? false;

        private bool IsShiftKeyDown => _searchInputControl?.IsShiftKeyDown ?? false;

        private bool IsCtrlKeyDown => _searchInputControl?.IsCtrlKeyDown ?? false;

        public bool IsChildwardOnly => _isChildwardOnly;

        /// <summary>
        /// Returns null when no shortcut is registered, and the hint next to the checkbox is then
        /// not shown.
        /// </summary>
        private string GetChildwardOnlyShortcut()
        {
            if (InteractionManager.GetCommandShortcuts().TryGetValue("View.SearchChildwardOnly", out var shortcut))
            {
                return shortcut;
            }
            return null;
        }

        /// <summary>
        /// Public so a command can toggle it. Turning it on clears selection-only, and the mask is
        /// then rebuilt.
        /// </summary>
        public async Task ToggleChildwardOnlyAsync()
        {
            _isChildwardOnly = !_isChildwardOnly;
            if (_isChildwardOnly && _isSelectionOnly)
            {
                _isSelectionOnly = false;
            }
            await ApplyResultFiltersAsync();
        }

        /// <summary>
        /// Turning this on clears childward-only, so at most one mask source is active.
        /// </summary>
        private async Task ToggleSelectionOnlyAsync()
        {
            _isSelectionOnly = !_isSelectionOnly;
            if (_isSelectionOnly && _isChildwardOnly)
            {
                _isChildwardOnly = false;
            }
            await ApplyResultFiltersAsync();
        }

        /// <summary>
        /// Rebuilds _resultsMask from whichever toggle is on, then applies it to the stored raw
        /// results. With neither toggle on, or with no active thought or selection for the one that
        /// is on, the mask stays null and every result is shown.
        /// </summary>
        private async Task ApplyResultFiltersAsync()
        {
            _resultsMask = null;
            _childwardCrawlStatus = null;

            if (_isChildwardOnly && BrainContext?.ActiveThought != null)
            {
                // The spinner is rendered before the crawl starts, because the crawl can take up
                // to the timeout.
                _isChildwardCrawling = true;
                StateHasChanged();
                // The crawl follows child links only, from the active thought (included), with
                // tags and types included, and stops after 10000 ms.
                var crawlResult = await Task.Run(async () =>
                {
                    return await BrainContext.GetRelatedThoughtIdsWithTimeoutAsync(
                        BrainContext.ActiveThought.Id,
                        child: true,
                        parent: false,
                        jump: false,
                        excludeWithOtherParents: false,
                        includeActive: true,
                        includeTags: true,
                        includeTypes: true,
                        timeoutMilliseconds: 10000);
                });
                // A timed-out crawl still supplies the thoughts found so far as the mask, so
                // results are limited to a partial subtree.
                _resultsMask = crawlResult.ThoughtIds;
                if (crawlResult.TimedOut)
                {
                    // Elapsed seconds are rounded with format "0", so 10450 ms shows as "10"; the
                    // thought count uses N0 digit grouping.
                    _childwardCrawlStatus = string.Format(
                        Localizer["SearchOutput.ChildwardCrawlTimeout"],
                        (crawlResult.ElapsedMilliseconds / 1000.0).ToString("0"),
                        crawlResult.TotalThoughtsFound.ToString("N0"),
                        crawlResult.MaxDepthReached);
                }
                else
                {
                    _childwardCrawlStatus = string.Format(
                        Localizer["SearchOutput.ChildwardCrawlComplete"],
                        crawlResult.TotalThoughtsFound.ToString("N0"),
                        crawlResult.MaxDepthReached);
                }
                _isChildwardCrawling = false;
            }
            else if (_isSelectionOnly && InteractionContext?.GetSelectedThoughts()?.Count > 0)
            {
                // Uses the ids of the currently selected thoughts, captured once; later selection
                // changes need a new toggle.
                _resultsMask = new HashSet<Guid>(InteractionContext.GetSelectedThoughts().Select(t => t.Id));
            }

            // Re-apply mask to current search results
            if (_unfilteredSearchResults != null)
            {
                // Starts from the raw list and applies SearchResultsFilter again before the mask,
                // matching the order used in HandleDisplaySearchResults.
                _searchResults = ApplyResultsMask(SearchResultsFilter != null ? SearchResultsFilter(_unfilteredSearchResults) : _unfilteredSearchResults);
                InteractionContext.CurrentSearchResults = _searchResults;
                PopulateResults();
                StateHasChanged();
            }
        }

        /// <summary>
        /// Returns the input list itself when no mask is set. Otherwise it returns a new list with
        /// the results whose SourceId is in the mask, plus link results whose A or B thought is in
        /// the mask.
        /// </summary>
        private List<SearchResult> ApplyResultsMask(List<SearchResult> results)
        {
            if (_resultsMask == null) return results;
            var masked = new List<SearchResult>();
            foreach (var r in results)
            {
                if (_resultsMask.Contains(r.SourceId))
                {
                    masked.Add(r);
                }
                else if (r.Source?.SearchableEntityType == EntityType.Link && r.Source is Link sourceLink
                    && (_resultsMask.Contains(sourceLink.ThoughtIdA) || _resultsMask.Contains(sourceLink.ThoughtIdB)))
                {
                    masked.Add(r);
                }
            }
            return masked;
        }

        /// <summary>
        /// Unsubscribes from the input so a disposed instance stops receiving batches, clears the
        /// published results, and turns off script navigation without awaiting it.
        /// </summary>
        public void Dispose()
        {
            if (_searchInputControl != null)
            {
                _searchInputControl.DisplaySearchResults -= HandleDisplaySearchResults;
            }
            InteractionContext.CurrentSearchResults = null;
            VulcanJS.VulcanUtilsInvokeVoidAsync("setSearchNavigationActive", false);
        }
    }
}
