/*
 * Renders the active search filters held in a dictionary keyed by filter prefix string, where a
 * leading "-" marks an excluded filter. BuildRenderTree walks the dictionary and, for each key,
 * emits a row with a localized name, an IS/ISNOT toggle when the key has entries, a dropdown and a
 * remove button. The dropdown's popup content comes from the parent's
 * GetFilterRenderFragmentForPrefix callback. Menu opening, removal and clear-all are handed back
 * to the parent through callbacks. Only the exclusion toggle edits the dictionary itself,
 * re-keying entries in the same dictionary object the parent passed in and then notifying it
 * through OnQueryModelChanged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Core.Model;
using WelreLio.Sys;
using VulcanShared.Controls.Menus;
using VulcanShared.Model;
using Venus.Controls;

namespace VulcanShared.Controls;

/// <summary>
/// A filter bar for the report view. Each active filter is displayed as a
/// removable row showing an "IS/ISNOT" toggle plus a multi-value selector
/// (SelectDropDownControl) built from the shared filter render fragments.
/// Filters can be removed individually, excluded, or cleared all at once.
/// </summary>
public partial class ActiveFiltersDisplay : ComponentBase
{
    /// <summary>
    /// Supplies every visible string: the IS/ISNOT text, placeholders, filter labels and the Clear
    /// All caption.
    /// </summary>
    [Inject] ILocalizer Localizer { get; set; }

    /// <summary>
    /// Keys are prefix strings, optionally starting with "-" for exclusion. ToggleFilterExclusion
    /// mutates this dictionary in place, so the parent's instance changes too.
    /// </summary>
    [Parameter]
    public Dictionary<string, List<SearchQueryModelInfo>> SearchQueryModel { get; set; }
    [Parameter]
    public Func<SearchFilterPrefix, string, RenderFragment> GetFilterRenderFragmentForPrefix { get; set; }
    [Parameter]
    public Action<string> OnSetCurrentFilterPrefix { get; set; }
    [Parameter]
    public Action<string> OnRemoveFilter { get; set; }
    [Parameter]
    public Action OnClearAll { get; set; }
    [Parameter]
    public Action OnQueryModelChanged { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Forces the multi-value selector's inner text to inherit the row's text color.
        __builder.AddMarkupContent(0, "<style>\n.inherit-text-color, .inherit-text-color * {\n    color: inherit;\n}\n</style>");

        // A null or empty model renders only the style block, with no filter container.
        if (SearchQueryModel != null && SearchQueryModel.Any())
        {
            __builder.OpenElement(1, "div");
            __builder.AddAttribute(2, "class", "p-2 space-y-1");

            foreach (var filter in SearchQueryModel)
            {
                RenderTreeBuilder __builder2 = __builder;
                var filterPrefix = SearchFilterPrefixMenu.GetFilterEnumFromString(filter.Key);
                // Distinct collapses repeated display texts: entries "pdf", "pdf", "doc" become
                // "pdf, doc" in the label. The query is lazy and is enumerated by both Any and
                // string.Join.
                var filterValues = filter.Value.Select(v => v.DisplayText).Distinct();
                var hasValues = filterValues.Any();

                __builder2.OpenElement(3, "div");
                __builder2.AddAttribute(4, "class", "flex items-center gap-2 text-sm");

                // Filter header
                __builder2.OpenElement(5, "span");
                __builder2.AddAttribute(6, "class", "font-semibold");
                __builder2.AddContent(7, GetFilterDisplayName(filter.Key));
                __builder2.CloseElement();

                // IS toggle (only if filter has values)
                if (hasValues)
                {
                    RenderTreeBuilder __builder3 = __builder2;
                    __builder3.OpenElement(8, "button");
                    // The lambda captures this iteration's filter, so each button toggles its own
                    // key when clicked later, not during this enumeration.
                    __builder3.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(9, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object) this, () => ToggleFilterExclusion(filter.Key)));
                    __builder3.AddAttribute(10, "class", "px-2 py-0.5 text-xs border border-vapp-border rounded hover:bg-vapp-btn-hover transition");
                    // The caption shows the current state read from the key, not the state a click
                    // would switch to.
                    __builder3.AddContent(11, filter.Key.StartsWith("-") ? Localizer["Report.ISNOT"] : Localizer["Report.IS"]);
                    __builder3.CloseElement();
                }

                // Value selector - label shows the chosen values or a placeholder
                RenderTreeBuilder __builder5 = __builder2;
                __builder5.OpenComponent<SelectDropDownControl>(12);
                // With no entries, the label falls back to a prompt chosen by the key's filter
                // kind.
                __builder5.AddComponentParameter(13, "Label", hasValues ? string.Join(", ", filterValues) : GetFilterPlaceholder(filter.Key));
                __builder5.AddComponentParameter(14, "Class", "min-h-8 inherit-text-color");
                // Tells the parent which key, with its "-" intact, is being edited as the menu
                // opens.
                __builder5.AddComponentParameter(15, "OnMenuOpened", (Action)(() => OnSetCurrentFilterPrefix?.Invoke(filter.Key)));
                __builder5.AddAttribute(16, "TopRenderFragment", (Microsoft.AspNetCore.Components.RenderFragment)((RenderTreeBuilder __builder3) =>
                {
                    RenderTreeBuilder __builder4 = __builder3;
                    __builder4.OpenElement(17, "div");
                    __builder4.AddAttribute(18, "class", "no-text-select popup-window focus:outline-none overflow-y-auto");
                    __builder4.AddAttribute(19, "style", "max-height: 90vh;");
                    __builder4.AddAttribute(20, "role", "menu");
                    __builder4.AddAttribute(21, "tabindex", "-1");
                    // If the parent gave no fragment callback, the popup div renders with no
                    // content.
                    __builder4.AddContent(22, GetFilterRenderFragmentForPrefix?.Invoke(filterPrefix, ""));
                    __builder4.CloseElement();
                }));
                __builder5.CloseComponent();

                // The flex-1 spacer pushes the remove button to the right edge of the row.
                __builder2.AddMarkupContent(23, "\n\n                <div class=\"flex-1\"></div>\n\n                ");

                // Remove button
                RenderTreeBuilder __builder6 = __builder2;
                __builder6.OpenComponent<CompactButton>(24);
                __builder6.AddComponentParameter(25, "FAIcon", "xmark");
                __builder6.AddComponentParameter(26, "Class", "right-2");
                __builder6.AddComponentParameter(27, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
                // Only reports the key to the parent; this component does not remove the entry
                // itself.
                __builder6.AddComponentParameter(28, "OnClickCallback", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => OnRemoveFilter?.Invoke(filter.Key)));
                __builder6.CloseComponent();

                __builder2.CloseElement();
            }

            // Clear All button (only when more than one filter)
            if (SearchQueryModel.Count > 1)
            {
                RenderTreeBuilder __builder2 = __builder;
                __builder2.OpenElement(29, "div");
                __builder2.AddAttribute(30, "class", "flex");

                __builder2.AddMarkupContent(31, "<div class=\"flex-1\"></div>\n                ");

                RenderTreeBuilder __builder4 = __builder2;
                __builder4.OpenComponent<CompactButton>(32);
                __builder4.AddComponentParameter(33, "Label", Localizer["Button.ClearAll"]);
                __builder4.AddComponentParameter(34, "Class", "right-2");
                __builder4.AddComponentParameter(35, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
                __builder4.AddComponentParameter(36, "OnClickCallback", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => OnClearAll?.Invoke()));
                __builder4.CloseComponent();

                __builder2.CloseElement();
            }
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Strips the "-" first, so "tag:" and "-tag:" get the same label. If the localized label is
    /// null or empty, the trailing colon is dropped and "tag" goes to Utils.CapitalizeFirstLetter.
    /// </summary>
    private string GetFilterDisplayName(string filterPrefix)
    {
        var filterKey = filterPrefix.TrimStart('-');
        var filterEnum = SearchFilterPrefixMenu.GetFilterEnumFromString(filterKey);
        var label = SearchFilterPrefixMenu.GetFilterLabel(Localizer, filterEnum);
        if (string.IsNullOrEmpty(label))
        {
            // Fallback: derive a readable name from the prefix itself
            label = Utils.CapitalizeFirstLetter(filterKey.TrimEnd(':'));
        }
        return label;
    }

    /// <summary>
    /// Created and Modified share one date prompt. Any kind not listed gets the generic
    /// "Report.SelectValue" text.
    /// </summary>
    private string GetFilterPlaceholder(string filterPrefix)
    {
        var filterKey = filterPrefix.TrimStart('-');
        var filterEnum = SearchFilterPrefixMenu.GetFilterEnumFromString(filterKey);
        return filterEnum switch
        {
            SearchFilterPrefix.Kind => Localizer["Report.SelectKind"],
            SearchFilterPrefix.Type => Localizer["Report.SelectType"],
            SearchFilterPrefix.Tag => Localizer["Report.SelectTag"],
            SearchFilterPrefix.Access => Localizer["Report.SelectAccess"],
            SearchFilterPrefix.AttachmentType => Localizer["Report.SelectAttachmentType"],
            SearchFilterPrefix.AttachmentSize => Localizer["Report.SelectAttachmentSize"],
            SearchFilterPrefix.Created => Localizer["Report.SelectDate"],
            SearchFilterPrefix.Modified => Localizer["Report.SelectDate"],
            _ => Localizer["Report.SelectValue"]
        };
    }

    /// <summary>
    /// Flips the "-" on the key, so "tag:" becomes "-tag:" and back again. The entries are moved
    /// under the new key and their FilterPrefixString is rewritten to match.
    /// </summary>
    private void ToggleFilterExclusion(string filterPrefix)
    {
        // Strip any minus prefix to get the base enum key
        var baseFilterKey = filterPrefix.TrimStart('-');

        // Toggle the minus prefix on the key
        var newFilterKey = filterPrefix.StartsWith("-") ? baseFilterKey : "-" + baseFilterKey;

        if (SearchQueryModel.ContainsKey(filterPrefix))
        {
            var oldEntries = SearchQueryModel[filterPrefix];
            // The old key is removed before the new one is filled, so the entries never sit under
            // both keys.
            SearchQueryModel.Remove(filterPrefix);

            // Ensure target key exists
            if (!SearchQueryModel.ContainsKey(newFilterKey))
            {
                // If the opposite key already exists, no new list is made and the moved entries
                // are appended to it, merging the two sets.
                SearchQueryModel[newFilterKey] = new List<SearchQueryModelInfo>();
            }

            // Move entries to the new key, updating their FilterPrefixString
            foreach (var entry in oldEntries)
            {
                entry.FilterPrefixString = newFilterKey;
                SearchQueryModel[newFilterKey].Add(entry);
            }
        }
        // Runs even when the key was not found, so the parent is notified and the view re-renders
        // without any change.
        OnQueryModelChanged?.Invoke();
        StateHasChanged();
    }
}
