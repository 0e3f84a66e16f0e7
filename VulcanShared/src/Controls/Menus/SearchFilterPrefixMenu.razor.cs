/*
 * Renders a menu of search filter prefix buttons and, when clicked, reports the chosen prefix to
 * the parent as a string. BuildRenderTree draws either every eligible filter as a button or, in
 * compact view, three buttons plus a "More" dropdown. OnParametersSetAsync refreshes the
 * per-filter disabled map that RenderFilterButton reads. The component tracks whether the
 * DuplicateThoughtNames or PathsToTrim filter is selected. A click sets these flags, and the
 * parent can reset them through the public Clear methods.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Search;
using WelreLio.Sys;
using Venus.Controls;
using Venus.Model;

namespace VulcanShared.Controls.Menus;

public partial class SearchFilterPrefixMenu : ComponentBase
{
    /// <summary>
    /// Compact view shows at most this many filter buttons; Undefined and disallowed values do not
    /// count toward it.
    /// </summary>
    private const int CompactVisibleFilterCount = 3;
    /// <summary>
    /// Number of enum positions (ordered by underlying value) left out of the compact dropdown; it
    /// counts positions, not buttons shown.
    /// </summary>
    private const int CompactDropDownSkipCount = 4;

    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; } = default!;
    [Parameter]
    public string CustomWidth { get; set; } = "";
    [Parameter]
    public bool ShowIconsOnly { get; set; } = false;
    [Parameter]
    public EventCallback<string> HandleFilterPrefixClickedCallback { get; set; }
    [Parameter]
    public bool IsInReportControl { get; set; } = false;
    [Parameter]
    public bool IsCompactView { get; set; } = false;
    [Parameter]
    public bool ShowReportButton { get; set; } = false;
    [Parameter]
    public bool VerticalLayout { get; set; } = false;
    [Parameter]
    public EventCallback HandleShowReportClickedCallback { get; set; }
    [Parameter]
    public bool DisableAllFilters { get; set; } = false;
    [Parameter]
    public HashSet<SearchFilterPrefix>? AllowedFilters { get; set; }
    [Parameter]
    public bool TransparentBackground { get; set; } = false;
    [Inject]
    private ILocalizer Localizer { get; set; } = default!;
    private BrainContext BrainContext => InteractionContext.BrainContext;
    /// <summary>
    /// Filled by OnParametersSetAsync. Until that finishes, a filter has no entry, so TryGetValue
    /// fails and its button is enabled unless DisableAllFilters is set.
    /// </summary>
    private Dictionary<SearchFilterPrefix, bool> _isFilterDisabled = [];
    
    /// <summary>
    /// Set by FilterPrefixClickedAsync, cleared by ClearDuplicateThoughtNamesFilter; drives the
    /// highlight on that filter's button or dropdown option.
    /// </summary>
    public bool IsDuplicateThoughtNamesFilterActive { get; set; }
    public bool IsPathsToTrimFilterActive { get; set; }
    /// <summary>
    /// True while either report-only filter is the last one chosen; the two flags are never both
    /// set by a click.
    /// </summary>
    public bool IsExclusiveFilterActive => IsDuplicateThoughtNamesFilterActive || IsPathsToTrimFilterActive;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Defines the inherit-text-color class that the transparent background variant applies
        // below.
        builder.AddMarkupContent(0, "<style>\n.inherit-text-color, .inherit-text-color * {\n    color: inherit;\n}\n</style>\n\n");
        builder.OpenElement(1, "div");
        var backgroundClass = TransparentBackground ? "p-0 inherit-text-color" : "p-3 bg-vapp-surface-2 border border-vapp-border rounded-lg";
        builder.AddAttribute(2, "class", backgroundClass + " " + CustomWidth + " focus:outline-none");
        builder.AddAttribute(3, "role", "menu");
        builder.AddAttribute(4, "aria-orientation", "vertical");
        builder.AddAttribute(5, "aria-labelledby", "menu-button");
        builder.AddAttribute(6, "tabindex", "-1");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "flex " + (VerticalLayout ? "flex-col items-start" : "flex-row flex-wrap justify-between"));

        // Enum.GetValues returns values sorted by underlying value, so both branches list filters
        // in that order.
        var allFilters = Enum.GetValues(typeof(SearchFilterPrefix)).Cast<SearchFilterPrefix>().ToList();

        if (IsCompactView)
        {
            var shownCount = 0;
            foreach (var filter in allFilters)
            {
                if (filter == SearchFilterPrefix.Undefined) continue;
                if (!IsFilterAllowed(filter)) continue;
                // Stops once three buttons exist; values skipped above leave room for later ones.
                if (shownCount >= CompactVisibleFilterCount) break;

                shownCount++;
                // The region gives RenderFilterButton its own sequence-number scope, so its
                // numbers starting at 0 do not clash with this method's.
                builder.OpenRegion(9);
                RenderFilterButton(builder, filter);
                builder.CloseRegion();
            }

            // Example: with AllowedFilters null, the first four values by underlying value are
            // left out and every later value becomes an option. Report-only filters are listed
            // here without the IsInReportControl check.
            var moreFilters = allFilters.Skip(CompactDropDownSkipCount).Where(IsFilterAllowed).ToList();
            if (moreFilters.Any())
            {
                var options = new List<SelectDropDownControl.SelectOption<object>>();
                foreach (var filter in moreFilters)
                {
                    var option = new SelectDropDownControl.SelectOption<object>(GetFilterLabel(Localizer, filter), filter, GetFilterIcon(filter));
                    if (filter == SearchFilterPrefix.DuplicateThoughtNames)
                    {
                        option.IsSelected = IsDuplicateThoughtNamesFilterActive;
                    }
                    if (filter == SearchFilterPrefix.PathsToTrim)
                    {
                        option.IsSelected = IsPathsToTrimFilterActive;
                    }
                    options.Add(option);
                }

                builder.OpenComponent<SelectDropDownControl>(21);
                builder.AddComponentParameter(22, "Label", Localizer["Button.More"]);
                builder.AddComponentParameter(23, "Options", (IEnumerable<SelectDropDownControl.SelectOption<object>>)options);
                // Options carry the enum value boxed as object, so the cast recovers it before the
                // shared click handler runs.
                builder.AddComponentParameter(24, "OnValueSelectedAsync", new Func<object, Task>(value => FilterPrefixClickedAsync((SearchFilterPrefix)value)));
                builder.AddComponentParameter(25, "Disabled", DisableAllFilters);
                builder.AddComponentParameter(26, "MinWidth", "14rem");
                builder.AddComponentParameter(27, "ButtonAnchorPoint", AnchorPoint.BottomRight);
                builder.AddComponentParameter(28, "MenuAnchorPoint", AnchorPoint.TopRight);
                builder.CloseComponent();
            }
        }
        else
        {
            foreach (var filter in allFilters)
            {
                if (filter == SearchFilterPrefix.Undefined) continue;

                var isReportOnlyFilter = filter == SearchFilterPrefix.DuplicateThoughtNames || filter == SearchFilterPrefix.PathsToTrim;
                // In the full layout, DuplicateThoughtNames and PathsToTrim appear only inside a
                // report control.
                if (isReportOnlyFilter && !IsInReportControl) continue;
                if (!IsFilterAllowed(filter)) continue;

                builder.OpenRegion(29);
                RenderFilterButton(builder, filter);
                builder.CloseRegion();
            }
        }

        builder.CloseElement();

        if (ShowReportButton)
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "mt-3 pt-3 flex justify-center border-t border-vapp-border");
            builder.OpenComponent<CompactButton>(43);
            builder.AddComponentParameter(44, "Label", Localizer["Report.Title"]);
            builder.AddComponentParameter(45, "ShowLabel", true);
            builder.AddComponentParameter(46, "HideLabelAtSize", "");
            builder.AddComponentParameter(47, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
            builder.AddComponentParameter(48, "ShowOutline", true);
            // Wraps the parent's callback with this component as receiver, so this menu re-renders
            // after the click is handled.
            builder.AddComponentParameter(49, "OnClickCallback", EventCallback.Factory.Create(this, HandleShowReportClickedCallback));
            builder.AddComponentParameter(50, "FAIcon", "square-up-right");
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderFilterButton(RenderTreeBuilder builder, SearchFilterPrefix filter)
    {
        // A button is disabled if everything is disabled or the cached lookup for this filter is
        // true.
        var isDisabled = DisableAllFilters || (_isFilterDisabled.TryGetValue(filter, out var disabled) && disabled);

        builder.OpenComponent<CompactButton>(0);
        builder.AddComponentParameter(1, "Label", GetFilterLabel(Localizer, filter));
        builder.AddComponentParameter(2, "ShowLabel", !ShowIconsOnly);
        builder.AddComponentParameter(3, "HideLabelAtSize", ShowIconsOnly ? "sm" : "");
        builder.AddComponentParameter(4, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
        // The lambda captures this call's filter, so each button reports its own prefix.
        builder.AddComponentParameter(5, "OnClickCallback", EventCallback.Factory.Create(this, () => FilterPrefixClickedAsync(filter)));
        builder.AddComponentParameter(6, "FAIcon", GetFilterIcon(filter));
        builder.AddComponentParameter(7, "XPadding", 0.5);
        builder.AddComponentParameter(8, "YPadding", 0.2);
        builder.AddComponentParameter(9, "HeightClass", "h-auto");
        builder.AddComponentParameter(10, "Disabled", isDisabled);
        // Only the two report-only filters can show as selected.
        builder.AddComponentParameter(11, "IsSelected", IsFilterSelected(filter));
        builder.CloseComponent();
    }

    /// <summary>
    /// A null set allows every filter; an empty set allows none.
    /// </summary>
    private bool IsFilterAllowed(SearchFilterPrefix filter) => AllowedFilters == null || AllowedFilters.Contains(filter);

    /// <summary>
    /// Any other filter always returns false.
    /// </summary>
    private bool IsFilterSelected(SearchFilterPrefix filter) =>
        (filter == SearchFilterPrefix.DuplicateThoughtNames && IsDuplicateThoughtNamesFilterActive) ||
        (filter == SearchFilterPrefix.PathsToTrim && IsPathsToTrimFilterActive);

    /// <summary>
    /// Recomputed on every parameter update; each filter is awaited in turn, so the Tag lookup runs
    /// once per update.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        foreach(var filter in Enum.GetValues(typeof(SearchFilterPrefix)).Cast<SearchFilterPrefix>())
        {
            if (filter == SearchFilterPrefix.Undefined) continue;

            // Undefined never gets an entry because it is never rendered.
            _isFilterDisabled[filter] = await GetIsDisabledAsync(filter);
        }
    }
    
    /// <summary>
    /// An empty string means no icon for Undefined or any value not listed here.
    /// </summary>
    private static string GetFilterIcon(SearchFilterPrefix filterPrefix)
    {
        // The returned name is passed as FAIcon to CompactButton and as the icon of dropdown
        // options.
        return filterPrefix switch
        {
            SearchFilterPrefix.Type => "shapes",
            SearchFilterPrefix.Tag => "tags",
            SearchFilterPrefix.Kind => "wrench",
            SearchFilterPrefix.Access => "lock",
            SearchFilterPrefix.Created => "calendar-plus",
            SearchFilterPrefix.Modified => "calendar-pen",
            SearchFilterPrefix.AttachmentType => "paperclip",
            SearchFilterPrefix.AttachmentSize => "ruler-combined",
            SearchFilterPrefix.DuplicateThoughtNames => "clone",
            SearchFilterPrefix.PathsToTrim => "scissors",
            _ => ""
        };
    }

    
    private async Task<bool> GetIsDisabledAsync(SearchFilterPrefix filterPrefix)
    {
        switch(filterPrefix)
        {
            case SearchFilterPrefix.Tag:
                // Tag is disabled when the brain's thought tag tree has no entries, since there is
                // nothing to filter by.
                return (await BrainContext.GetThoughtTagTreeAsync()).Count < 1;
            default:
                // Every other filter is never disabled by this check.
                return false;
        }
    }
    
    private async Task FilterPrefixClickedAsync(SearchFilterPrefix filterPrefix)
    {
        // Both flags are reassigned on every click. Example: clicking PathsToTrim sets it and
        // clears DuplicateThoughtNames, while clicking Tag clears both.
        IsDuplicateThoughtNamesFilterActive = filterPrefix == SearchFilterPrefix.DuplicateThoughtNames;
        IsPathsToTrimFilterActive = filterPrefix == SearchFilterPrefix.PathsToTrim;

        var filterStr = GetFilterStringFromEnum(filterPrefix);
        
        // The parent receives the prefix as a string. If no handler is bound, the default
        // EventCallback completes without doing anything.
        await HandleFilterPrefixClickedCallback.InvokeAsync(filterStr);
    }
    
    /// <summary>
    /// Called by a parent holding a reference to this component. It only resets the highlight, does
    /// not invoke the click callback, and forces a re-render so the button updates.
    /// </summary>
    public void ClearDuplicateThoughtNamesFilter()
    {
        IsDuplicateThoughtNamesFilterActive = false;
        StateHasChanged();
    }
    
    /// <summary>
    /// Same as ClearDuplicateThoughtNamesFilter, for the PathsToTrim highlight.
    /// </summary>
    public void ClearPathsToTrimFilter()
    {
        IsPathsToTrimFilterActive = false;
        StateHasChanged();
    }
}
