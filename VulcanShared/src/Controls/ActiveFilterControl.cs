/*
 * Blazor component that renders the filter pickers of a search box (thought and link types, tags,
 * kind, access, attachment type and size, created and modified dates) and keeps their checkmarks
 * in step with a shared query model. The model is a dictionary from filter prefix string to chosen
 * entries, owned by the SearchQueryModelManager built in InitializeAsync. The parent drives the
 * component through SetCurrentFilterPrefix or HandleFilterPrefixClicked, then
 * GetFilterRenderFragmentForPrefix. Each returned fragment first rebuilds the local selection from
 * the model, then renders rows whose clicks toggle entries in both the local selection and the
 * model. Every toggle ends by raising OnQueryModelChanged, with the prefix and display text of the
 * clicked value when the handler supplies them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Controls.Menu;
using VulcanShared.Controls.Menus;
using VulcanShared.Model;

namespace VulcanShared.Controls;

/// <summary>
/// Selection state is held twice: in the model dictionary, and in the private sets and lists below.
/// The sets and lists only drive checkmarks and are overwritten from the model each time a fragment
/// renders.
/// </summary>
public class ActiveFilterControl : VenusComponentBase
{
    /// <summary>
    /// Labels of the kind menu. KindList marks a row checked when a stored selected item has the
    /// same label, so each constant must stay unique within its menu.
    /// </summary>
    private const string KIND_FILTER_THOUGHT = "Thought";
    private const string KIND_FILTER_ORPHAN = "Orphan";
    private const string KIND_FILTER_PARENTLESS = "Parentless";
    private const string KIND_FILTER_FORGOTTEN = "Forgotten";
    private const string KIND_FILTER_LINK = "Link";
    private const string KIND_FILTER_UNTAGGED = "Untagged";
    /// <summary>
    /// Labels of the access menu, checked by the same label comparison as the kind labels.
    /// </summary>
    private const string ACCESS_FILTER_PUBLIC = "Public";
    private const string ACCESS_FILTER_PRIVATE = "Private";
    private const string ATTACHMENT_TYPE_FILTER_INTERNAL_FILE = "Internal File";
    private const string ATTACHMENT_TYPE_FILTER_EXTERNAL_FILE = "External File";
    private const string ATTACHMENT_TYPE_FILTER_URL_ATTACHMENT = "Url";
    private const string ATTACHMENT_TYPE_FILTER_WITH_NOTES = "With Notes";
    private const string ATTACHMENT_TYPE_FILTER_PATHS_TO_TRIM = "Paths to Trim";
    /// <summary>
    /// The size bounds exist here only as label text; nothing in this class turns them into byte
    /// counts.
    /// </summary>
    private const string ATTACHMENT_SIZE_FILTER_TINY = "Tiny (<100 KB)";
    private const string ATTACHMENT_SIZE_FILTER_SMALL = "Small (<1 MB)";
    private const string ATTACHMENT_SIZE_FILTER_MEDIUM = "Medium (<10 MB)";
    private const string ATTACHMENT_SIZE_FILTER_LARGE = "Large (<100 MB)";
    private const string ATTACHMENT_SIZE_FILTER_HUGE = "Huge (100+ MB)";

    /// <summary>
    /// Trees loaded from the brain context. They stay null until a BrainContext is available, and
    /// lookups against them fall back to empty lists while they are null.
    /// </summary>
    private ThoughtTypeTree? _typesListTree;
    private LinkTypeTree? _linkTypesTree;
    private SearchQueryModelManager? _queryModelManager;

    /// <summary>
    /// Filter string of the prefix whose picker is open, set through SetCurrentFilterPrefix. Only
    /// HandleFilterByDateClicked reads it, to tell the Created and Modified calendars apart because
    /// both share one handler.
    /// </summary>
    private string _currentFilterPrefix = "";
    /// <summary>
    /// Ids of checked thought types. Thought types and link types share the Type prefix in the
    /// model but are checked in separate sets, which SetSelectedItemsForFilter splits apart by tree
    /// lookup.
    /// </summary>
    private HashSet<Guid> _selectedFilterTypeIds = [];
    private HashSet<Guid> _selectedFilterLinkTypeIds = [];
    private HashSet<Guid> _selectedFilterTagIds = [];
    /// <summary>
    /// Tags stored under the tag exclusion prefix, shown as excluded in the tag menu.
    /// </summary>
    private HashSet<Guid> _excludedFilterTagIds = [];
    /// <summary>
    /// Search text forwarded to the list menus. GetFilterRenderFragmentForPrefix sets it from the
    /// text typed after the prefix.
    /// </summary>
    private string _typesFilterText = "";
    private string _tagsFilterText = "";
    /// <summary>
    /// True when the model's Type list holds an entry whose id is Guid.Empty, which this class uses
    /// to mean untyped thoughts.
    /// </summary>
    private bool _isUntypedFilterSelected;
    /// <summary>
    /// Checked menu items for each menu filter. They are compared by label or StringContent, never
    /// by reference, because the list properties build new MenuItem objects on every read.
    /// </summary>
    private List<MenuItem> _selectedKindMenuItems = [];
    private List<MenuItem> _selectedAccessMenuItems = [];
    private List<MenuItem> _selectedAttachmentTypeMenuItems = [];
    private List<MenuItem> _selectedAttachmentSizeMenuItems = [];
    /// <summary>
    /// Created and Modified share these two fields. Each calendar render resets them from its own
    /// model entry, or to today when that entry is missing.
    /// </summary>
    private DateTime _selectedFilterStartDate;
    private DateTime _selectedFilterEndDate;
    /// <summary>
    /// Link types whose names contain the current Type search text. The Link Types section is
    /// rendered only when this list is non-empty.
    /// </summary>
    private List<Link> _filteredLinkTypesList = [];

    /// <summary>
    /// Source of the BrainContext. It may be absent on the first parameter pass, a case
    /// OnParametersSetAsync covers by loading the trees later.
    /// </summary>
    [CascadingParameter] public IInteractionContext? InteractionContext { get; set; }

    /// <summary>
    /// Raised after model changes. The tuple carries the prefix and display text of the clicked
    /// value, or null when the caller gives none, as with the untyped toggle,
    /// RemoveUntypedFromModel and the manager's own change event.
    /// </summary>
    [Parameter] public EventCallback<(string FilterPrefix, string DisplayText)?> OnQueryModelChanged { get; set; }

    [Parameter] public HashSet<SearchFilterPrefix>? AllowedFilters { get; set; }

    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] private VenusSession VenusSession { get; set; } = null!;
    [Inject] private ILocalizer Localizer { get; set; } = null!;

    private BrainContext? BrainContext => InteractionContext?.BrainContext;

    /// <summary>
    /// Maps the user's week-start setting to the calendar parameter: Monday gives true, Sunday
    /// gives false, and any other value gives null.
    /// </summary>
    private bool? OverrideStartWeekOnMonday =>
        ClientInfo.UserSettings.CalendarWeekStart switch
        {
            CalendarWeekStart.Monday => true,
            CalendarWeekStart.Sunday => false,
            _ => null
        };

    /// <summary>
    /// Rebuilt on every read, so IsChecked reflects the selection list at that moment. Each menu
    /// fragment runs SetSelectedItemsForFilter before reading this, so the checks are current.
    /// </summary>
    private List<MenuItem> KindList =>
    [
        new MenuItem(KIND_FILTER_THOUGHT, "circle", HandleFilterByKindClicked)
        {
            IsChecked = _selectedKindMenuItems.Any(mi => mi.Label == KIND_FILTER_THOUGHT)
        },
        new MenuItem(KIND_FILTER_ORPHAN, "circle", HandleFilterByKindClicked)
        {
            IsChecked = _selectedKindMenuItems.Any(mi => mi.Label == KIND_FILTER_ORPHAN)
        },
        new MenuItem(KIND_FILTER_PARENTLESS, "circle", HandleFilterByKindClicked)
        {
            IsChecked = _selectedKindMenuItems.Any(mi => mi.Label == KIND_FILTER_PARENTLESS)
        },
        new MenuItem(KIND_FILTER_FORGOTTEN, "circle", HandleFilterByKindClicked)
        {
            IsChecked = _selectedKindMenuItems.Any(mi => mi.Label == KIND_FILTER_FORGOTTEN)
        },
        new MenuItem(KIND_FILTER_UNTAGGED, "circle", HandleFilterByKindClicked)
        {
            IsChecked = _selectedKindMenuItems.Any(mi => mi.Label == KIND_FILTER_UNTAGGED)
        },
        MenuItem.Separator,
        new MenuItem(KIND_FILTER_LINK, "link", HandleFilterByKindClicked)
        {
            IsChecked = _selectedKindMenuItems.Any(mi => mi.Label == KIND_FILTER_LINK)
        }
    ];

    private List<MenuItem> AccessList =>
    [
        new MenuItem(ACCESS_FILTER_PUBLIC, "globe", HandleFilterByAccessClicked)
        {
            IsChecked = _selectedAccessMenuItems.Any(mi => mi.Label == ACCESS_FILTER_PUBLIC)
        },
        new MenuItem(ACCESS_FILTER_PRIVATE, "lock", HandleFilterByAccessClicked)
        {
            IsChecked = _selectedAccessMenuItems.Any(mi => mi.Label == ACCESS_FILTER_PRIVATE)
        }
    ];

    /// <summary>
    /// Same pattern as KindList: new items on each read, checked by label against
    /// _selectedAttachmentTypeMenuItems.
    /// </summary>
    private List<MenuItem> AttachmentTypeList =>
    [
        new MenuItem(ATTACHMENT_TYPE_FILTER_INTERNAL_FILE, "file", HandleFilterByAttachmentTypeClicked)
        {
            IsChecked = _selectedAttachmentTypeMenuItems.Any(mi => mi.Label == ATTACHMENT_TYPE_FILTER_INTERNAL_FILE)
        },
        new MenuItem(ATTACHMENT_TYPE_FILTER_EXTERNAL_FILE, "file-arrow-up", HandleFilterByAttachmentTypeClicked)
        {
            IsChecked = _selectedAttachmentTypeMenuItems.Any(mi => mi.Label == ATTACHMENT_TYPE_FILTER_EXTERNAL_FILE)
        },
        new MenuItem(ATTACHMENT_TYPE_FILTER_URL_ATTACHMENT, "link", HandleFilterByAttachmentTypeClicked)
        {
            IsChecked = _selectedAttachmentTypeMenuItems.Any(mi => mi.Label == ATTACHMENT_TYPE_FILTER_URL_ATTACHMENT)
        },
        new MenuItem(ATTACHMENT_TYPE_FILTER_WITH_NOTES, "note-sticky", HandleFilterByAttachmentTypeClicked)
        {
            IsChecked = _selectedAttachmentTypeMenuItems.Any(mi => mi.Label == ATTACHMENT_TYPE_FILTER_WITH_NOTES)
        },
        new MenuItem(ATTACHMENT_TYPE_FILTER_PATHS_TO_TRIM, "scissors", HandleFilterByAttachmentTypeClicked)
        {
            IsChecked = _selectedAttachmentTypeMenuItems.Any(mi => mi.Label == ATTACHMENT_TYPE_FILTER_PATHS_TO_TRIM)
        }
    ];

    /// <summary>
    /// Same pattern again, checked by label against _selectedAttachmentSizeMenuItems.
    /// </summary>
    private List<MenuItem> AttachmentSizeList =>
    [
        new MenuItem(ATTACHMENT_SIZE_FILTER_TINY, "ruler-combined", HandleFilterByAttachmentSizeClicked)
        {
            IsChecked = _selectedAttachmentSizeMenuItems.Any(mi => mi.Label == ATTACHMENT_SIZE_FILTER_TINY)
        },
        new MenuItem(ATTACHMENT_SIZE_FILTER_SMALL, "ruler-combined", HandleFilterByAttachmentSizeClicked)
        {
            IsChecked = _selectedAttachmentSizeMenuItems.Any(mi => mi.Label == ATTACHMENT_SIZE_FILTER_SMALL)
        },
        new MenuItem(ATTACHMENT_SIZE_FILTER_MEDIUM, "ruler-combined", HandleFilterByAttachmentSizeClicked)
        {
            IsChecked = _selectedAttachmentSizeMenuItems.Any(mi => mi.Label == ATTACHMENT_SIZE_FILTER_MEDIUM)
        },
        new MenuItem(ATTACHMENT_SIZE_FILTER_LARGE, "ruler-combined", HandleFilterByAttachmentSizeClicked)
        {
            IsChecked = _selectedAttachmentSizeMenuItems.Any(mi => mi.Label == ATTACHMENT_SIZE_FILTER_LARGE)
        },
        new MenuItem(ATTACHMENT_SIZE_FILTER_HUGE, "ruler-combined", HandleFilterByAttachmentSizeClicked)
        {
            IsChecked = _selectedAttachmentSizeMenuItems.Any(mi => mi.Label == ATTACHMENT_SIZE_FILTER_HUGE)
        }
    ];

    /// <summary>
    /// Declared non-null, but it stays null until a BrainContext loads it, which is why reads
    /// elsewhere use the null-conditional operator.
    /// </summary>
    public ThoughtTagTree TagsList { get; private set; } = null!;

    /// <summary>
    /// The manager's live dictionary, which the handlers below mutate in place. When the manager
    /// does not exist yet, each read returns a new empty dictionary, so writes made through it are
    /// not kept.
    /// </summary>
    public Dictionary<string, List<SearchQueryModelInfo>> SearchQueryModel =>
        _queryModelManager?.SearchQueryModel ?? new Dictionary<string, List<SearchQueryModelInfo>>();

    protected override async Task InitializeAsync()
    {
        // Trees are loaded only when a context is already present; otherwise OnParametersSetAsync
        // loads them later.
        if (BrainContext != null)
        {
            _typesListTree = await BrainContext.GetThoughtTypeTreeAsync();
            _linkTypesTree = await BrainContext.GetLinkTypeTreeAsync();
            TagsList = await BrainContext.GetThoughtTagTreeAsync();
        }

        // The manager receives delegates rather than tree snapshots, so trees loaded later are
        // seen on its next call. Each delegate yields an empty list while its tree is null.
        _queryModelManager = new SearchQueryModelManager(
            () => _typesListTree?.GetItems() ?? [],
            () => TagsList?.GetItems() ?? []
        );

        // Changes raised by the manager itself reach the parent with a null selection tuple.
        _queryModelManager.OnModelChanged += () => HandleQueryModelChangedInternal();
    }

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();

        // Handle case where BrainContext wasn't available during InitializeAsync
        if (_typesListTree == null && BrainContext != null)
        {
            // Only _typesListTree is tested, but all three trees are reloaded together, in the
            // same order as in InitializeAsync.
            _typesListTree = await BrainContext.GetThoughtTypeTreeAsync();
            _linkTypesTree = await BrainContext.GetLinkTypeTreeAsync();
            TagsList = await BrainContext.GetThoughtTagTreeAsync();
        }
    }

    /// <summary>
    /// Accessors for parents that need the loaded trees or the manager; each can return null before
    /// loading.
    /// </summary>
    public ThoughtTypeTree? GetTypesListTree()
    {
        return _typesListTree;
    }

    public LinkTypeTree? GetLinkTypesTree()
    {
        return _linkTypesTree;
    }

    public SearchQueryModelManager? GetQueryModelManager()
    {
        return _queryModelManager;
    }

    /// <summary>
    /// The prefix is kept locally for the date handler and also handed to the manager, so both
    /// agree on which filter is open.
    /// </summary>
    public void SetCurrentFilterPrefix(string filterPrefixString)
    {
        _currentFilterPrefix = filterPrefixString;
        _queryModelManager?.SetCurrentFilterPrefix(filterPrefixString);
    }

    /// <summary>
    /// Pass-through to the manager; it does nothing while the manager is null.
    /// </summary>
    public void RemoveFilterFromModel(string filterPrefix)
    {
        _queryModelManager?.RemoveFilterFromModel(filterPrefix);
    }

    public void ClearSearchQueryModel()
    {
        _queryModelManager?.ClearSearchQueryModel();
    }

    /// <summary>
    /// Lets a parent announce a model change it made itself. The parent's callback then receives a
    /// null selection.
    /// </summary>
    public void HandleQueryModelChanged()
    {
        HandleQueryModelChangedInternal();
    }

    /// <summary>
    /// Sets the open prefix and requests a re-render so the menu can show the picker for it.
    /// Nothing real is awaited; the Task only suits async call sites.
    /// </summary>
    public async Task HandleFilterPrefixClicked(string filterPrefixString)
    {
        SetCurrentFilterPrefix(filterPrefixString);
        // Trigger UI update to re-render the menu with filter content
        StateHasChanged();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Without a manager the text is returned unchanged.
    /// </summary>
    public string BuildAdvancedQueryFromSimpleDisplayQuery(string simpleDisplayQueryText)
    {
        return _queryModelManager?.BuildAdvancedQueryFromSimpleDisplayQuery(simpleDisplayQueryText) ??
               simpleDisplayQueryText;
    }

    public Dictionary<string, List<SearchQueryModelInfo>> BuildSearchQueryModelFromAdvancedDisplayQuery(
        string advancedDisplayQueryText, out string simpleDisplayQuery)
    {
        // Assigned first because the null-conditional call may be skipped, and an out parameter
        // must be set on every path. Without a manager the result is an empty model and an empty
        // simple query.
        simpleDisplayQuery = "";
        return _queryModelManager?.BuildSearchQueryModelFromAdvancedDisplayQuery(
            advancedDisplayQueryText, out simpleDisplayQuery) ?? new Dictionary<string, List<SearchQueryModelInfo>>();
    }

    public void UpdateDisplayQueryTextFromString(string advancedDisplayQueryText, bool isSimpleSearch,
        out string simpleDisplayQueryText)
    {
        // Assigned first for the same reason; without a manager the call is skipped and the out
        // value stays empty.
        simpleDisplayQueryText = "";
        _queryModelManager?.UpdateDisplayQueryTextFromString(
            advancedDisplayQueryText, isSimpleSearch, out simpleDisplayQueryText);
    }

    // Public method for parent components to get filter render fragments
    public RenderFragment? GetFilterRenderFragmentForPrefix(SearchFilterPrefix filterPrefix, string filterValue)
    {
        // Maps a prefix to its picker fragment. The fragment reads state when it renders, not now,
        // so the search text stored here takes effect at that render. Prefixes without a picker
        // return null.
        switch (filterPrefix)
        {
            case SearchFilterPrefix.Type:
                // Typed text narrows both the thought-type menu, through ExternalSearchText, and
                // the link-type list built below.
                _typesFilterText = filterValue;
                _filteredLinkTypesList.Clear();
                if (string.IsNullOrEmpty(filterValue))
                {
                    _filteredLinkTypesList = _linkTypesTree?.GetItems() ?? [];
                }
                else
                {
                    // Case-insensitive substring match on the link type name: the text "par" keeps
                    // both "Parent" and "Spare".
                    _filteredLinkTypesList = (_linkTypesTree?.GetItems() ?? [])
                        .Where(node => node.Name.Contains(filterValue, StringComparison.InvariantCultureIgnoreCase))
                        .ToList();
                }

                return FilterTypesCustomRenderFragment;
            case SearchFilterPrefix.Tag:
                // The tag text only feeds the list menu's search; tags are not pre-filtered here.
                _tagsFilterText = filterValue;
                return FilterTagsCustomRenderFragment;
            case SearchFilterPrefix.Access:
                return FilterAccessCustomRenderFragment;
            case SearchFilterPrefix.Kind:
                return FilterKindCustomRenderFragment;
            case SearchFilterPrefix.AttachmentType:
                return FilterAttachmentTypeCustomRenderFragment;
            case SearchFilterPrefix.AttachmentSize:
                return FilterAttachmentSizeCustomRenderFragment;
            case SearchFilterPrefix.Created:
                return CreatedCalendarCustomRenderFragment;
            case SearchFilterPrefix.Modified:
                return ModifiedCalendarCustomRenderFragment;
            default:
                return null;
        }
    }

    // Private handler methods
    private void HandleQueryModelChangedInternal(
        (string FilterPrefix, string DisplayText)? filterSelection = null)
    {
        // The returned task is not awaited, so callers continue before the parent's handler
        // completes.
        OnQueryModelChanged.InvokeAsync(filterSelection);
    }

    // Lazy-build RenderFragments for filter content

    private RenderFragment FilterTypesCustomRenderFragment => (__builder) =>
    {
        // Resync from the model before building markup, so checkmarks reflect entries added or
        // removed elsewhere, such as by parsing a typed query.
        SetSelectedItemsForFilter(SearchFilterPrefix.Type);
        // Sequence numbers are fixed per source position, as Blazor's diffing expects; the loop
        // below reuses 22 to 29 for every link type row.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "w-64");

        // Untyped filter
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "cursor-pointer flex place-items-start px-2 py-1 text-sm hover:bg-vapp-btn-hover");
        // The Untyped row toggles the Guid.Empty entry rather than a real type id.
        __builder.AddAttribute(4, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, HandleUntypedFilterClicked));
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "w-6 mr-1 text-center");
        if (_isUntypedFilterSelected)
        {
            __builder.AddMarkupContent(7, "<i class=\"fas fa-fw fa-check\"></i>");
        }

        __builder.CloseElement();
        __builder.OpenElement(8, "div");
        __builder.AddContent(9, Localizer["ThoughtContextMenu.Untyped"]);
        __builder.CloseElement();
        __builder.CloseElement();

        // Thought Types
        __builder.OpenComponent<ThoughtListMenu>(10);
        __builder.AddComponentParameter(11, "ThoughtTree", _typesListTree);
        __builder.AddComponentParameter(12, "ExternalSearchText", _typesFilterText);
        __builder.AddComponentParameter(13, "OnThoughtClickedAsync",
            new Func<Guid, Task>(HandleFilterByTypeClickedAsync));
        __builder.AddComponentParameter(14, "ShowSelected", true);
        // The same set instance is passed on each render; the resync above refreshes its contents.
        __builder.AddComponentParameter(15, "SelectedThoughtIds", _selectedFilterTypeIds);
        __builder.AddComponentParameter(16, "ShowNoThoughtsToDisplayMessage", false);
        __builder.CloseComponent();

        // Link Types
        if (_filteredLinkTypesList.Count > 0)
        {
            __builder.OpenElement(17, "div");
            __builder.AddAttribute(18, "class", "mt-2 pt-2 border-t border-vapp-border");
            __builder.OpenElement(19, "div");
            __builder.AddAttribute(20, "class", "text-xs text-vapp-text-dim mb-1 px-2");
            __builder.AddContent(21, Localizer["SearchInput.LinkTypes"]);
            __builder.CloseElement();
            foreach (var linkType in _filteredLinkTypesList)
            {
                __builder.OpenElement(22, "div");
                __builder.AddAttribute(23, "class",
                    "px-2 py-1 hover:bg-vapp-btn-hover cursor-pointer flex items-center gap-2 text-sm");
                // The lambda captures this iteration's linkType, so each row toggles its own link
                // type.
                __builder.AddAttribute(24, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleFilterByLinkTypeClicked(linkType)));
                __builder.OpenElement(25, "div");
                __builder.AddAttribute(26, "class", "w-6 mr-1 text-center h-4 flex-shrink-0");
                // Checked state comes from the link-type set, not from the thought-type set passed
                // to the menu above.
                if (_selectedFilterLinkTypeIds.Contains(linkType.Id))
                {
                    __builder.AddMarkupContent(27, "<i class=\"fas fa-fw fa-check\"></i>");
                }

                __builder.CloseElement();
                __builder.OpenElement(28, "span");
                __builder.AddContent(29, linkType.Name);
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }

        __builder.CloseElement();
    };

    private RenderFragment FilterTagsCustomRenderFragment => (__builder) =>
    {
        SetSelectedItemsForFilter(SearchFilterPrefix.Tag);

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "w-64");
        // Thought Tags
        __builder.OpenComponent<ThoughtListMenu>(2);
        __builder.AddComponentParameter(3, "ThoughtTree", TagsList);
        __builder.AddComponentParameter(4, "ExternalSearchText", _tagsFilterText);
        __builder.AddComponentParameter(5, "OnThoughtClickedAsync",
            new Func<Guid, Task>(HandleFilterByTagClickedAsync));
        __builder.AddComponentParameter(6, "ShowSelected", true);
        __builder.AddComponentParameter(7, "SelectedThoughtIds", _selectedFilterTagIds);
        // Tags under the exclusion prefix are shown as excluded, but clicks here only add or
        // remove included tags.
        __builder.AddComponentParameter(8, "ShowExcluded", true);
        __builder.AddComponentParameter(9, "ExcludedThoughtIds", _excludedFilterTagIds);
        __builder.AddComponentParameter(10, "ShowNoThoughtsToDisplayMessage", false);
        __builder.CloseComponent();
        __builder.CloseElement();
    };

    private RenderFragment FilterKindCustomRenderFragment => (__builder) =>
    {
        // The resync must come before KindList is read below, because its IsChecked values depend
        // on the lists that the resync refills.
        SetSelectedItemsForFilter(SearchFilterPrefix.Kind);
        __builder.OpenComponent<MenuListControl>(0);
        __builder.AddComponentParameter(1, "MenuItems", KindList);
        __builder.CloseComponent();
    };

    private RenderFragment FilterAccessCustomRenderFragment => (__builder) =>
    {
        SetSelectedItemsForFilter(SearchFilterPrefix.Access);
        __builder.OpenComponent<MenuListControl>(0);
        __builder.AddComponentParameter(1, "MenuItems", AccessList);
        __builder.CloseComponent();
    };

    private RenderFragment FilterAttachmentTypeCustomRenderFragment => (__builder) =>
    {
        SetSelectedItemsForFilter(SearchFilterPrefix.AttachmentType);
        __builder.OpenComponent<MenuListControl>(0);
        __builder.AddComponentParameter(1, "MenuItems", AttachmentTypeList);
        __builder.CloseComponent();
    };

    private RenderFragment FilterAttachmentSizeCustomRenderFragment => (__builder) =>
    {
        SetSelectedItemsForFilter(SearchFilterPrefix.AttachmentSize);
        __builder.OpenComponent<MenuListControl>(0);
        __builder.AddComponentParameter(1, "MenuItems", AttachmentSizeList);
        __builder.CloseComponent();
    };

    private RenderFragment CreatedCalendarCustomRenderFragment => (__builder) =>
    {
        // Created and Modified render the same calendar; they differ only in which model prefix
        // the resync reads.
        SetSelectedItemsForFilter(SearchFilterPrefix.Created);
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "flex justify-center p-2 w-80");
        __builder.OpenComponent<CalendarControl>(2);
        // The initial range comes from the fields the resync has just set.
        __builder.AddComponentParameter(3, "InitialDate", _selectedFilterStartDate);
        __builder.AddComponentParameter(4, "InitialEndDate", _selectedFilterEndDate);
        __builder.AddComponentParameter(5, "OnDateSelected", new Action<DateTime, DateTime>(HandleFilterByDateClicked));
        __builder.AddComponentParameter(6, "OverrideStartWeekOnMonday", OverrideStartWeekOnMonday);
        __builder.AddComponentParameter(7, "ShowWeekNumbers", ClientInfo.UserSettings.ShowWeekNumbers);
        __builder.CloseComponent();
        __builder.CloseElement();
    };

    private RenderFragment ModifiedCalendarCustomRenderFragment => (__builder) =>
    {
        SetSelectedItemsForFilter(SearchFilterPrefix.Modified);
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "flex justify-center p-2 w-80");
        __builder.OpenComponent<CalendarControl>(2);
        __builder.AddComponentParameter(3, "InitialDate", _selectedFilterStartDate);
        __builder.AddComponentParameter(4, "InitialEndDate", _selectedFilterEndDate);
        __builder.AddComponentParameter(5, "OnDateSelected", new Action<DateTime, DateTime>(HandleFilterByDateClicked));
        __builder.AddComponentParameter(6, "OverrideStartWeekOnMonday", OverrideStartWeekOnMonday);
        __builder.AddComponentParameter(7, "ShowWeekNumbers", ClientInfo.UserSettings.ShowWeekNumbers);
        __builder.CloseComponent();
        __builder.CloseElement();
    };

    /// <summary>
    /// Rebuilds the local selection for one prefix from the model. A prefix with no model entry
    /// clears its selection, and dates reset to today, so nothing from an earlier state lingers.
    /// </summary>
    private void SetSelectedItemsForFilter(SearchFilterPrefix prefix)
    {
        var prefixString = SearchFilterPrefixMenu.GetFilterStringFromEnum(prefix);

        switch (prefix)
        {
            case SearchFilterPrefix.Type:
                if (SearchQueryModel.TryGetValue(prefixString, out var typesList))
                {
                    _selectedFilterTypeIds.Clear();
                    _selectedFilterLinkTypeIds.Clear();
                    _isUntypedFilterSelected = false;
                    foreach (var modelInfo in typesList)
                    {
                        // Guid.Empty marks Untyped. Other ids are looked up in both trees and land
                        // in whichever set knows them, and an id found in neither tree is dropped.
                        // Example: entries Empty, a type id T and a link id L give untyped true,
                        // types {T} and link types {L}.
                        if (modelInfo.Id == Guid.Empty)
                        {
                            _isUntypedFilterSelected = true;
                        }
                        else
                        {
                            _selectedFilterTypeIds.UnionWith((_typesListTree?.GetItems() ?? [])
                                .Where(t => t.Id == modelInfo.Id).Select(t => t.Id));
                            _selectedFilterLinkTypeIds.UnionWith((_linkTypesTree?.GetItems() ?? [])
                                .Where(lt => lt.Id == modelInfo.Id).Select(lt => lt.Id));
                        }
                    }
                }
                else
                {
                    _selectedFilterTypeIds.Clear();
                    _selectedFilterLinkTypeIds.Clear();
                    _isUntypedFilterSelected = false;
                }

                break;
            case SearchFilterPrefix.Tag:
                if (SearchQueryModel.TryGetValue(prefixString, out var tags))
                {
                    _selectedFilterTagIds.Clear();
                    foreach (var modelInfo in tags)
                    {
                        _selectedFilterTagIds.Add(modelInfo.Id);
                    }
                }
                else
                {
                    _selectedFilterTagIds.Clear();
                }

                // Excluded tags live under a separate prefix string and are synced independently
                // of the included ones.
                var excludedPrefixString = SearchFilterPrefixMenu.GetExclusionFilterStringFromEnum(prefix);
                if (SearchQueryModel.TryGetValue(excludedPrefixString, out var excludedTags))
                {
                    _excludedFilterTagIds.Clear();
                    foreach (var modelInfo in excludedTags)
                    {
                        _excludedFilterTagIds.Add(modelInfo.Id);
                    }
                }
                else
                {
                    _excludedFilterTagIds.Clear();
                }

                break;
            case SearchFilterPrefix.Kind:
                if (SearchQueryModel.TryGetValue(prefixString, out var kinds))
                {
                    _selectedKindMenuItems.Clear();
                    foreach (var modelInfo in kinds)
                    {
                        // Stored entries are matched to fresh menu items by display text; an entry
                        // with no matching item is left out of the checked list.
                        var match = KindList.FirstOrDefault(k => k.StringContent == modelInfo.DisplayText);
                        if (match != null)
                        {
                            _selectedKindMenuItems.Add(match);
                        }
                    }
                }
                else
                {
                    _selectedKindMenuItems.Clear();
                }

                break;
            case SearchFilterPrefix.Access:
                if (SearchQueryModel.TryGetValue(prefixString, out var accesses))
                {
                    _selectedAccessMenuItems.Clear();
                    foreach (var modelInfo in accesses)
                    {
                        var match = AccessList.FirstOrDefault(a => a.StringContent == modelInfo.DisplayText);
                        if (match != null)
                        {
                            _selectedAccessMenuItems.Add(match);
                        }
                    }
                }
                else
                {
                    _selectedAccessMenuItems.Clear();
                }

                break;
            case SearchFilterPrefix.AttachmentType:
                if (SearchQueryModel.TryGetValue(prefixString, out var attachmentTypes))
                {
                    _selectedAttachmentTypeMenuItems.Clear();
                    foreach (var modelInfo in attachmentTypes)
                    {
                        var match = AttachmentTypeList.FirstOrDefault(a => a.StringContent == modelInfo.DisplayText);
                        if (match != null)
                        {
                            _selectedAttachmentTypeMenuItems.Add(match);
                        }
                    }
                }
                else
                {
                    _selectedAttachmentTypeMenuItems.Clear();
                }

                break;
            case SearchFilterPrefix.AttachmentSize:
                if (SearchQueryModel.TryGetValue(prefixString, out var attachmentSizes))
                {
                    _selectedAttachmentSizeMenuItems.Clear();
                    foreach (var modelInfo in attachmentSizes)
                    {
                        var match = AttachmentSizeList.FirstOrDefault(a => a.StringContent == modelInfo.DisplayText);
                        if (match != null)
                        {
                            _selectedAttachmentSizeMenuItems.Add(match);
                        }
                    }
                }
                else
                {
                    _selectedAttachmentSizeMenuItems.Clear();
                }

                break;
            case SearchFilterPrefix.Created or SearchFilterPrefix.Modified:
                // Only the first entry is read, since the date handler keeps at most one range per
                // prefix.
                if (SearchQueryModel.TryGetValue(prefixString, out var dates) && dates.Count > 0)
                {
                    // The text is the start and end date in yyyy-MM-dd form, separated by a space,
                    // as written by HandleFilterByDateClicked. A missing or unparsable part leaves
                    // that field at its previous value.
                    var dateParts = dates[0].DisplayText.Split(' ');
                    if (dateParts.Length >= 1 && DateTime.TryParse(dateParts[0], out var startDate))
                    {
                        _selectedFilterStartDate = startDate;
                    }

                    if (dateParts.Length >= 2 && DateTime.TryParse(dateParts[1], out var endDate))
                    {
                        _selectedFilterEndDate = endDate;
                    }
                }
                else
                {
                    // With no stored range, both ends default to today's local date.
                    _selectedFilterStartDate = VenusSession.CurrentLocalDateTime.Date;
                    _selectedFilterEndDate = VenusSession.CurrentLocalDateTime.Date;
                }

                break;
        }
    }

    // Event Handlers
    private void HandleUntypedFilterClicked()
    {
        var displayText = Localizer["ThoughtContextMenu.Untyped"];
        // Flip first, then act on the new state: selecting adds the Guid.Empty entry, and
        // deselecting removes it.
        _isUntypedFilterSelected = !_isUntypedFilterSelected;
        if (_isUntypedFilterSelected)
        {
            // Guid.Empty also goes into _selectedFilterTypeIds here; the resync on the next render
            // turns it back into the untyped flag. No selection tuple is sent.
            AddOrRemoveFilterToModel(SearchFilterPrefix.Type, Guid.Empty, displayText, _selectedFilterTypeIds);
        }
        else
        {
            // Removal has its own method because AddOrRemoveFilterToModel only removes an id held
            // in the set, and after a resync Guid.Empty is not in the type id set.
            RemoveUntypedFromModel();
        }
    }

    private void RemoveUntypedFromModel()
    {
        var prefixString = SearchFilterPrefixMenu.GetFilterStringFromEnum(SearchFilterPrefix.Type);
        if (SearchQueryModel.TryGetValue(prefixString, out var list))
        {
            // Removes only the untyped entries; chosen types and link types stay.
            list.RemoveAll(v => v.Id == Guid.Empty);
        }

        // Notifies with a null selection, like the add path above.
        HandleQueryModelChanged();
    }

    /// <summary>
    /// Unknown ids are ignored and raise no change event.
    /// </summary>
    private Task HandleFilterByTypeClickedAsync(Guid typeId)
    {
        var type = _typesListTree?.GetItems()?.FirstOrDefault(t => t.Id == typeId);
        if (type is not null)
        {
            var prefix = SearchFilterPrefixMenu.GetFilterStringFromEnum(SearchFilterPrefix.Type);
            // CleanedUpName is used both as the model entry text and in the parent notification.
            AddOrRemoveFilterToModel(SearchFilterPrefix.Type, type.Id, type.CleanedUpName, _selectedFilterTypeIds,
                (prefix, type.CleanedUpName));
        }

        return Task.CompletedTask;
    }

    private void HandleFilterByLinkTypeClicked(Link linkType)
    {
        var prefix = SearchFilterPrefixMenu.GetFilterStringFromEnum(SearchFilterPrefix.Type);
        // Link types share the Type prefix with thought types but toggle against their own id set.
        AddOrRemoveFilterToModel(SearchFilterPrefix.Type, linkType.Id, linkType.Name, _selectedFilterLinkTypeIds,
            (prefix, linkType.Name));
    }

    private Task HandleFilterByTagClickedAsync(Guid tagId)
    {
        var tag = TagsList?.GetItems()?.FirstOrDefault(t => t.Id == tagId);
        if (tag is not null)
        {
            var prefix = SearchFilterPrefixMenu.GetFilterStringFromEnum(SearchFilterPrefix.Tag);
            AddOrRemoveFilterToModel(SearchFilterPrefix.Tag, tag.Id, tag.CleanedUpName, _selectedFilterTagIds,
                (prefix, tag.CleanedUpName));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The menu passes the clicked value, which becomes both the model text and the notification
    /// text.
    /// </summary>
    private Task HandleFilterByKindClicked(string kindValue)
    {
        var prefix = SearchFilterPrefixMenu.GetFilterStringFromEnum(SearchFilterPrefix.Kind);
        AddOrRemoveMenuItemFilter(SearchFilterPrefix.Kind, kindValue, _selectedKindMenuItems, KindList,
            (prefix, kindValue));
        return Task.CompletedTask;
    }

    private Task HandleFilterByAccessClicked(string accessValue)
    {
        var prefix = SearchFilterPrefixMenu.GetFilterStringFromEnum(SearchFilterPrefix.Access);
        AddOrRemoveMenuItemFilter(SearchFilterPrefix.Access, accessValue, _selectedAccessMenuItems, AccessList,
            (prefix, accessValue));
        return Task.CompletedTask;
    }

    private Task HandleFilterByAttachmentTypeClicked(string attTypeValue)
    {
        var prefix = SearchFilterPrefixMenu.GetFilterStringFromEnum(SearchFilterPrefix.AttachmentType);
        AddOrRemoveMenuItemFilter(SearchFilterPrefix.AttachmentType, attTypeValue, _selectedAttachmentTypeMenuItems,
            AttachmentTypeList,
            (prefix, attTypeValue));
        return Task.CompletedTask;
    }

    private Task HandleFilterByAttachmentSizeClicked(string attSizeValue)
    {
        var prefix = SearchFilterPrefixMenu.GetFilterStringFromEnum(SearchFilterPrefix.AttachmentSize);
        AddOrRemoveMenuItemFilter(SearchFilterPrefix.AttachmentSize, attSizeValue, _selectedAttachmentSizeMenuItems,
            AttachmentSizeList, (prefix, attSizeValue));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Serves both calendars. The prefix that receives the range comes from _currentFilterPrefix,
    /// so it must be set before the calendar is clicked.
    /// </summary>
    private void HandleFilterByDateClicked(DateTime startDate, DateTime endDate)
    {
        var prefix = _currentFilterPrefix;
        var filterPrefix = SearchFilterPrefixMenu.GetFilterEnumFromString(prefix);

        // Both ends are formatted as yyyy-MM-dd and joined by one space, the shape
        // SetSelectedItemsForFilter splits on.
        var dateRangeValue = $"{startDate:yyyy-MM-dd} {endDate:yyyy-MM-dd}";
        var queryModelInfo =
            SearchQueryModelHelper.CreateSearchQueryModelInfo(prefix, Guid.Empty, dateRangeValue, filterPrefix);
        if (!SearchQueryModel.ContainsKey(prefix))
        {
            SearchQueryModel[prefix] = [];
        }

        SearchQueryModel[prefix].Clear(); // Only one date range at a time
        SearchQueryModel[prefix].Add(queryModelInfo);

        // Stored directly so the open calendar keeps the new range without waiting for a resync.
        _selectedFilterStartDate = startDate;
        _selectedFilterEndDate = endDate;

        HandleQueryModelChangedInternal((prefix, dateRangeValue));
    }

    // Unified filter method for types and tags
    private void AddOrRemoveFilterToModel(SearchFilterPrefix filterPrefix, Guid id, string displayText,
        HashSet<Guid> selectedIds, (string FilterPrefix, string DisplayText)? filterSelection = null)
    {
        // Toggle: an id already in the set is removed from the set and from every model entry with
        // that id; otherwise it is added.
        var modelPrefix = SearchFilterPrefixMenu.GetFilterStringFromEnum(filterPrefix);

        var queryModelInfo =
            SearchQueryModelHelper.CreateSearchQueryModelInfo(modelPrefix, id, displayText, filterPrefix);

        if (selectedIds.Contains(id))
        {
            selectedIds.Remove(id);
            if (SearchQueryModel.TryGetValue(modelPrefix, out var list))
            {
                list.RemoveAll(v => v.Id == id);
            }
        }
        else
        {
            selectedIds.Add(id);

            if (!SearchQueryModel.ContainsKey(modelPrefix))
            {
                SearchQueryModel[modelPrefix] = [];
            }

            // For a single-value prefix the new id replaces all earlier ones in the model and in
            // the set. Example: with set {A}, clicking B gives set {B} and model [B]; clicking B
            // again empties both.
            if (SearchQueryModelHelper.IsSingleValueFilter(filterPrefix))
            {
                SearchQueryModel[modelPrefix].Clear();
                selectedIds.Clear();
                selectedIds.Add(id);
            }

            SearchQueryModel[modelPrefix].Add(queryModelInfo);
        }

        // Notifies on both add and remove, passing the caller's tuple in either case.
        HandleQueryModelChangedInternal(filterSelection);
    }

    // Unified filter method for kind, access and attachment filters
    private void AddOrRemoveMenuItemFilter(SearchFilterPrefix filterPrefix, string value,
        List<MenuItem> selectedItems, List<MenuItem> allItems,
        (string FilterPrefix, string DisplayText)? filterSelection = null)
    {
        // Same toggle as AddOrRemoveFilterToModel, keyed by text instead of id; the model entries
        // carry Guid.Empty as their id.
        var modelPrefix = SearchFilterPrefixMenu.GetFilterStringFromEnum(filterPrefix);
        var queryModelInfo =
            SearchQueryModelHelper.CreateSearchQueryModelInfo(modelPrefix, Guid.Empty, value, filterPrefix);
        // A value that no menu item carries changes nothing, yet the notification below still
        // fires.
        var menuItem = allItems.FirstOrDefault(m => m.StringContent == value);
        // Removal drops every selected item and every model entry with that text.
        if (menuItem != null && selectedItems.Any(m => m.StringContent == value))
        {
            selectedItems.RemoveAll(m => m.StringContent == value);
            if (SearchQueryModel.TryGetValue(modelPrefix, out var list))
            {
                list.RemoveAll(v => v.DisplayText == value);
            }
        }
        else if (menuItem != null)
        {
            // Single-value prefixes keep only the new item, both in the selection list and in the
            // model.
            if (SearchQueryModelHelper.IsSingleValueFilter(filterPrefix))
            {
                selectedItems.Clear();
            }

            selectedItems.Add(menuItem);
            if (!SearchQueryModel.ContainsKey(modelPrefix))
            {
                SearchQueryModel[modelPrefix] = [];
            }

            if (SearchQueryModelHelper.IsSingleValueFilter(filterPrefix))
            {
                SearchQueryModel[modelPrefix].Clear();
            }

            SearchQueryModel[modelPrefix].Add(queryModelInfo);
        }

        HandleQueryModelChangedInternal(filterSelection);
    }
}
