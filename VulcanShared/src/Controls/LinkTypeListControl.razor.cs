/*
 * Renders a menu of link types: an optional search-or-create input, a "create new" row with an
 * optional custom fragment, then one LinkTypeControl row for each link type that matches the
 * search text. UpdateAsync loads the list from the LinkTypesList parameter or from the brain's
 * link type tree, filters it by SearchOrCreateText and requests a re-render. It runs after the
 * first render, on every assignment to SearchOrCreateText, and whenever InteractionContext raises
 * DataEvicted. That event is subscribed in Initialize and unsubscribed in Dispose. Multi-select
 * highlighting reads _selectedLinkTypeIds, which OnParametersSet and SetLinkIds replace.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Control;
using VulcanShared.Model;
using static VulcanShared.Controls.LinkControl;
using Venus;

namespace VulcanShared.Controls;

public class LinkTypeListControl : VenusComponentBase, IDisposable
{
    /// <summary>
    /// Written to only by CreateNewAsync, when creating a link type throws anything other than
    /// ProUpgradeNoticeException.
    /// </summary>
    private static readonly ILogger logger =
        LogManager.GetLogger("VulcanShared.Controls.LinkTypeListControl");


    /// <summary>
    /// The Guid suffix gives each instance its own element id, so focusElementById reaches this
    /// instance's input even when several of these menus are on the page.
    /// </summary>
    private readonly string _inputId = "linkTypeListInput_" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// TypeList holds the unfiltered result of the last UpdateAsync; only FilteredLinkTypeList is
    /// rendered.
    /// </summary>
    private List<Link> TypeList { get; set; } = new();
    private List<Link> FilteredLinkTypeList { get; set; } = new();

    [Inject] private VenusJS VenusJS { get; set; } = null!;
    [Inject] private VenusSession VenusSession { get; set; } = null!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] private PageContainerLocator PageContainerLocator { get; set; } = null!;
    [Inject] private ILocalizer Localizer { get; set; } = null!;

    [CascadingParameter] public IInteractionContext InteractionContext { get; set; } = null!;
    [Parameter] public RenderFragment? CustomMenuItemFragment { get; set; }
    [Parameter] public List<Link>? LinkTypesList { get; set; }
    [Parameter] public bool ShowSelected { get; set; }
    [Parameter] public Guid SelectedLinkTypeId { get; set; }
    /// <summary>
    /// Copied into a new set on every parameter update, so the caller's set is never modified by
    /// this component.
    /// </summary>
    [Parameter] public HashSet<Guid>? InitialSelectedLinkTypeIds { get; set; }
    [Parameter] public string DefaultLinkColorStyle { get; set; } = null!;
    [Parameter] public EventCallback<LinkClickedEventArgs> OnLinkTypeClickedCallback { get; set; }
    [Parameter] public string? CreateNewLocalizationString { get; set; }
    [Parameter] public Func<Guid, Task>? OnCreateNewClickedAsync { get; set; }
    [Parameter] public bool AllowMultiSelect { get; set; }

    private BrainContext BrainContext => InteractionContext.BrainContext;
    private bool FocusOnInputBox => !VenusSession.IsPhoneUser;
    /// <summary>
    /// Assigned in OnParametersSet, which Blazor runs before the first render; GetRowClass depends
    /// on that order.
    /// </summary>
    private HashSet<Guid> _selectedLinkTypeIds = null!;

    /// <summary>
    /// This is the string that is currently being searched or typed in the input box.
    /// </summary>
    private string SearchOrCreateText
    {
        get => _searchOrCreateText;
        set
        {
            _searchOrCreateText = value;
            // The update is started without being awaited, so each keystroke refilters the list; a
            // failure is logged instead of reaching the caller.
            UpdateAsync().EnableExceptionLogging($"{nameof(LinkTypeListControl)}.{nameof(SearchOrCreateText)}");
        }
    }

    private string? _searchOrCreateText;
    /// <summary>
    /// We add this because if the user hits enter with nothing in the search box we want to show user a hint about what they
    /// can do using the search box to search or create. This alows us to temporary override the hint pull text.
    /// </summary>
    private string? _createNewPlaceholderTextOverride;

    /// <summary>
    /// The override exists only after Create New was clicked with an empty box; until then the
    /// localized search-or-create hint is shown.
    /// </summary>
    private string InputBoxPlaceholderText => _createNewPlaceholderTextOverride ?? Localizer["SearchInput.SearchOrCreate"];

    private WelreLio.Graphics.Color TextCol => InteractionContext.BrainSettings.Colors.ThoughtText;

    private string TextColorStyle => "color: " + TextCol.ToCssRgba() + "; ";

    private WelreLio.Graphics.Color CalculatedBackgroundColor =>
        InteractionContext.BrainSettings.Colors.CalculatedAverageBackgroundColor;

    private string BackgroundColorStyle => "background-color: " + CalculatedBackgroundColor.ToCssRgba() + "; ";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The empty-state message appears only when there is no input row, no custom fragment and
        // nothing to list. Before the first UpdateAsync the filtered list is still empty, so such
        // a menu briefly shows this message.
        if (CustomMenuItemFragment == null && string.IsNullOrEmpty(CreateNewLocalizationString) && FilteredLinkTypeList.Count == 0)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "role", "none");
            builder.AddAttribute(2, "class", "flex flex-wrap place-items-start py-1 ml-6 text-sm");
            builder.AddContent(3, Localizer["LinkTypeListMenu.NoLinkTypesToDisplay"]);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "divide-y divide-vapp-border");

        if (CustomMenuItemFragment != null || !string.IsNullOrEmpty(CreateNewLocalizationString))
        {
            if (!string.IsNullOrEmpty(CreateNewLocalizationString))
            {
                // Search or create input box
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "role", "none");
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "cursor-pointer flex place-items-center py-[3px] px-1 text-sm hover:bg-vapp-btn-hover");
                builder.AddAttribute(10, "role", "menuitem");
                builder.AddAttribute(11, "tabindex", "-1");
                builder.AddMarkupContent(12, "<div class=\"w-[10px] mr-1 text-center\"></div>");
                builder.OpenElement(13, "input");
                builder.AddAttribute(14, "id", _inputId);
                builder.AddAttribute(15, "class", "text-input h-6 w-auto focus:ring-0 text-sm");
                builder.AddAttribute(16, "type", "text");
                builder.AddAttribute(17, "placeholder", InputBoxPlaceholderText);
                builder.AddAttribute(18, "spellcheck", ClientInfo.UserSettings.EnableSpellcheck ? "true" : "false");
                builder.AddAttribute(19, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyDown));
                // The value is written from SearchOrCreateText and read back through the oninput
                // binder. SetUpdatesAttributeName tells the renderer that the binder owns "value",
                // which keeps the DOM and the field in sync while typing.
                builder.AddAttribute(20, "value", BindConverter.FormatValue(SearchOrCreateText));
                builder.AddAttribute(21, "oninput",
                    EventCallback.Factory.CreateBinder(this, (string? value) => SearchOrCreateText = value!, SearchOrCreateText));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Create new menu item
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "role", "none");
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "keyboard-selectable");
                builder.AddAttribute(27, "class", "cursor-pointer flex place-items-center py-1 px-1 text-sm hover:bg-vapp-btn-hover");
                builder.AddAttribute(28, "role", "menuitem");
                builder.AddAttribute(29, "tabindex", "-1");
                builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateNewAsync));
                builder.AddMarkupContent(31, "<div class=\"w-6 mr-1 text-center\"></div>");
                builder.OpenElement(32, "div");
                builder.AddContent(33, Localizer[CreateNewLocalizationString]);
                builder.CloseElement();
                builder.CloseElement();
                // The custom fragment goes inside the same wrapper, after the create row, so both
                // share one divider section.
                if (CustomMenuItemFragment != null)
                {
                    builder.AddContent(34, CustomMenuItemFragment);
                }
                builder.CloseElement();
            }
            else if (CustomMenuItemFragment != null)
            {
                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "role", "none");
                builder.AddContent(37, CustomMenuItemFragment);
                builder.CloseElement();
            }
        }

        if (FilteredLinkTypeList.Count > 0)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "role", "none");
            builder.AddAttribute(40, "style", BackgroundColorStyle);
            foreach (Link linkType in FilteredLinkTypeList)
            {
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", GetRowClass(linkType.Id));
                builder.AddAttribute(43, "role", "menuitem");
                builder.AddAttribute(44, "tabindex", "-1");
                builder.OpenComponent<LinkTypeControl>(45);
                builder.AddComponentParameter(46, "LinkType", linkType);
                // The single-selection flag comes from ShowSelected and SelectedLinkTypeId and is
                // separate from the multi-select border that GetRowClass adds.
                builder.AddComponentParameter(47, "IsSelected", ShowSelected && SelectedLinkTypeId == linkType.Id);
                builder.AddComponentParameter(48, "DefaultLinkColorStyle", DefaultLinkColorStyle);
                builder.AddComponentParameter(49, "OnLinkTypeClickedCallback",
                    EventCallback.Factory.Create<LinkClickedEventArgs>(this, OnLinkTypeClickedCallback));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void Initialize()
    {
        // Every render-affecting data eviction reloads the list. Dispose removes this handler, so
        // the two must stay paired.
        InteractionContext.DataEvicted += DataEvictedHandlerAsync;
    }

    protected override void OnParametersSet()
    {
        // The set is rebuilt on every parameter update, so ids given through SetLinkIds are
        // replaced by InitialSelectedLinkTypeIds whenever the parent passes parameters again.
        _selectedLinkTypeIds = [];
        if (InitialSelectedLinkTypeIds != null)
        {
            _selectedLinkTypeIds.UnionWith(InitialSelectedLinkTypeIds);
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus is reapplied after every render, not just the first, so the input keeps focus as
        // the list refilters. Phone users are skipped.
        if (!string.IsNullOrEmpty(CreateNewLocalizationString) && FocusOnInputBox)
        {
            // Do this after every render.
            // If the user is searching for something, we want to focus on the input box.
            await VenusJS.DomUtilsInvokeVoidAsync("focusElementById", _inputId);
        }

        if (firstRender)
        {
            // The first load happens only after the first render; UpdateAsync then triggers a
            // second render that shows the items.
            await UpdateAsync();
        }
    }

    private async Task DataEvictedHandlerAsync(object sender, DataChangedEventArgs e)
    {
        await UpdateAsync();
    }

    private async Task UpdateAsync()
    {
        // A LinkTypesList passed by the parent always wins; welrelio's link type tree is only
        // fetched when it is null.
        TypeList = LinkTypesList ?? (await BrainContext.GetLinkTypeTreeAsync()).GetItems();
        // An empty search shows the full list. Otherwise names are matched as case-insensitive
        // substrings, so "tag" keeps "Tags" and "hashtag". A null or empty TypeList yields an
        // empty list.
        FilteredLinkTypeList = TypeList?.Count > 0 ? (string.IsNullOrEmpty(SearchOrCreateText)
            ? TypeList
            : TypeList.Where(node =>
                node.Name.Contains(SearchOrCreateText, StringComparison.InvariantCultureIgnoreCase)).ToList()) : [];

        // Marshals StateHasChanged onto the renderer's dispatcher, which lets this run from the
        // DataEvicted handler and from the unawaited setter call.
        await InvokeAsync(StateHasChanged);
    }


    /// <summary>
    /// A null argument leaves the selection empty. No re-render is requested here, so new borders
    /// appear on the next render.
    /// </summary>
    public void SetLinkIds(HashSet<Guid> linksIds)
    {
        _selectedLinkTypeIds = [];
        if (linksIds != null)
        {
            _selectedLinkTypeIds.UnionWith(linksIds);
        }
    }


    private string GetRowClass(Guid linkId)
    {
        // With AllowMultiSelect on and the id selected, this gives "border rounded
        // border-vapp-border-focus"; otherwise the border is transparent, which keeps row sizes
        // equal.
        return "border rounded " +
               (AllowMultiSelect && _selectedLinkTypeIds.Contains(linkId) ? "border-vapp-border-focus" : "border-transparent");
    }

    /// <summary>
    /// Creates a new link type from separate the SearchOrCreateText string by ';' delimiter.
    /// First link type is considered as a search or create operation and remaining will be created as new link types.
    /// As an example, searching for a link type named "thoughtTalk;tba" and pressing enter:
    ///     - 'thoughtTalk' - will search for a link type if present or creates a new link type named 'thoughtTalk'
    ///     - 'tba' - will create a new link type named 'tba' if it does not exist
    /// </summary>
    private async Task CreateNewAsync()
    {
        // An empty box only swaps the placeholder for an "enter name" hint. The click's
        // EventCallback re-renders this component, and that makes the new placeholder visible.
        if (string.IsNullOrEmpty(SearchOrCreateText))
        {
            _createNewPlaceholderTextOverride = Localizer["ThoughtContextMenu.EnterNameHere"];
            return;
        }

        try
        {
            // Entries are trimmed and blanks dropped, e.g. " a ; ;b" gives ["a", "b"].
            string[] names = SearchOrCreateText.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Input such as ";;" gives no names; returning here leaves the text in the box,
            // because the reset at the end is skipped.
            if (names.Length == 0)
            {
                return;
            }

            // First name is considered as a search or create operation
            LinkResponse searchOrCreateResult = await BrainContext.CreateLinkTypeAsync(names[0]);
            // Only the first name reaches OnCreateNewClickedAsync, and only when the call
            // succeeds; the callback receives the resulting link's Id.
            if (searchOrCreateResult.IsSuccess() && OnCreateNewClickedAsync != null)
            {
                await OnCreateNewClickedAsync(searchOrCreateResult.Link.Id);
            }

            // Process remaining tokens as new link types
            for (int i = 1; i < names.Length; i++)
            {
                await BrainContext.CreateLinkTypeAsync(names[i]);
            }
        }
        catch (ProUpgradeNoticeException)
        {
            PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.TypesAndTags);
        }
        catch (Exception e)
        {
            logger.Error(
                LogMessage.Create(
                    $"Error creating link type: {SearchOrCreateText}. \nException: {e}"));
        }

        // Clearing through the property also runs UpdateAsync, so the full list comes back after a
        // create.
        SearchOrCreateText = null;
    }

    private void KeyDown(KeyboardEventArgs args)
    {
        if (args.Key == "Escape")
        {
            // Clear all filters
            SearchOrCreateText = "";
        }
    }


    public void Dispose()
    {
        // Without this the InteractionContext would keep calling a disposed component on later
        // evictions.
        InteractionContext.DataEvicted -= DataEvictedHandlerAsync;
    }
}
