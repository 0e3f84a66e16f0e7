/*
 * Renders the search results list as Blazor render-tree code: one scrollable group for thoughts
 * and links and one for notes and attachments, each holding a section for the current brain and
 * sections for other brains. BuildRenderTree calls RenderResultGroup once per kind. That method
 * checks the filter and settings for each source, renders the sections that pass and returns how
 * many results it drew. When both groups add up to zero, a NoSearchResultsHints component is
 * rendered instead of any results.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Client;
using WelreLio.Core.Model;
using VulcanShared.Services;
using WelreLio.Core;
using WelreLio.Sys;

namespace VulcanShared.Controls;

public class ExternalSearchResultsSection : ComponentBase
{
    /// <summary>
    /// Classes on each group's outer div; the group scrolls vertically on its own and keeps
    /// overscroll from spilling into the page.
    /// </summary>
    private const string GroupClass = "flex flex-col flex-grow gap-1 overflow-x-hidden overflow-y-auto overscroll-contain";

    /// <summary>
    /// Header classes keep each section title stuck to the top of the scrolling group while its
    /// results scroll under it.
    /// </summary>
    private const string SectionHeaderClass = "sticky top-0 z-10 font-semibold bg-vapp-surface-2 text-vapp-text-primary text-[80%] pb-1 border-b border-vapp-border-subtle";

    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; }

    /// <summary>
    /// Even when true, the current-brain section appears only while ActiveFilterType is None.
    /// </summary>
    [Parameter]
    public bool ShowInternalResults { get; set; } = false;

    [Parameter]
    public List<SearchResult> ThoughtsAndLinks { get; set; }

    [Parameter]
    public List<SearchResult> UserBrainThoughtsAndLinks { get; set; }

    [Parameter]
    public List<SearchResult> SharedBrainThoughtsAndLinks { get; set; }

    [Parameter]
    public List<SearchResult> FavPublicBrainThoughtsAndLinks { get; set; }

    [Parameter]
    public List<SearchResult> PublicBrainThoughtsAndLinks { get; set; }

    [Parameter]
    public List<SearchResult> NotesAndAttachments { get; set; }

    [Parameter]
    public List<SearchResult> UserBrainNotesAndAttachments { get; set; }

    [Parameter]
    public List<SearchResult> SharedBrainNotesAndAttachments { get; set; }

    [Parameter]
    public List<SearchResult> FavPublicBrainNotesAndAttachments { get; set; }

    [Parameter]
    public List<SearchResult> PublicBrainNotesAndAttachments { get; set; }

    [Parameter]
    public BrainContext BrainContext { get; set; }

    [Parameter]
    public SearchInputControl SearchInputControl { get; set; }

    /// <summary>
    /// None shows every source; any other value limits each group to the matching source (see
    /// IsFilterActive).
    /// </summary>
    [Parameter]
    public SearchFilterType ActiveFilterType { get; set; }

    [Parameter]
    public bool HideLinkControls { get; set; } = false;

    [Parameter]
    public bool HideSectionHeaders { get; set; } = false;

    [Parameter]
    public bool IsInsideDrawer { get; set; } = false;

    [Parameter]
    public EventCallback<SearchResult> OnSearchResultClickedCallback { get; set; }

    [Parameter]
    public EventCallback<SearchResult> OnResultInOtherBrainClickedCallback { get; set; }

    [Parameter]
    public SearchResultTypeTab CurrentSearchResultTypeTab { get; set; }

    [Parameter]
    public EventCallback<SearchResultTypeTab> OnTabSelectedCallback { get; set; }

    [Inject]
    private ILocalizer Localizer { get; set; }

    /// <summary>
    /// Passed to NoSearchResultsHints as MoreResultsOnOtherTab when nothing is rendered here.
    /// </summary>
    [Parameter]
    public bool MoreResultsInOtherTab { get; set; } = false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sum of rendered results across both groups; it decides whether the empty-state hints
        // appear.
        int resultCount = 0;

        // This outer check only decides whether the group's region is opened at all.
        // RenderResultGroup still applies its own per-source checks, so a group can open and
        // return 0.
        if (ThoughtsAndLinks != null || UserBrainThoughtsAndLinks != null || SharedBrainThoughtsAndLinks != null
            || (InteractionContext.BrainSettings.PublicSearch && FavPublicBrainThoughtsAndLinks != null || PublicBrainThoughtsAndLinks != null))
        {
            // Each group gets its own region sequence (0 and 1), so the inner sequence numbers can
            // repeat between groups.
            resultCount += RenderResultGroup(builder, 0, false, ThoughtsAndLinks, UserBrainThoughtsAndLinks,
                SharedBrainThoughtsAndLinks, FavPublicBrainThoughtsAndLinks, PublicBrainThoughtsAndLinks);
        }

        if (NotesAndAttachments != null || UserBrainNotesAndAttachments != null || SharedBrainNotesAndAttachments != null
            || (InteractionContext.BrainSettings.PublicSearch && FavPublicBrainNotesAndAttachments != null || PublicBrainNotesAndAttachments != null))
        {
            resultCount += RenderResultGroup(builder, 1, true, NotesAndAttachments, UserBrainNotesAndAttachments,
                SharedBrainNotesAndAttachments, FavPublicBrainNotesAndAttachments, PublicBrainNotesAndAttachments);
        }

        // Reached when no list passed its checks. For example, an empty list, a filter that
        // excludes every non-empty list, or all lists null. A group that returned 0 still leaves
        // its empty div in the tree above the hints.
        if (resultCount == 0)
        {
            builder.OpenComponent<NoSearchResultsHints>(2);
            builder.AddComponentParameter(3, "SearchInputControl", SearchInputControl);
            builder.AddComponentParameter(4, "CurrentSearchResultTypeTab", CurrentSearchResultTypeTab);
            // The parent's callback is wrapped with this component as the receiver before it is
            // handed down.
            builder.AddComponentParameter(5, "OnTabSelectedCallback", EventCallback.Factory.Create<SearchResultTypeTab>(this, OnTabSelectedCallback));
            builder.AddComponentParameter(6, "MoreResultsOnOtherTab", MoreResultsInOtherTab);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Renders one group div and returns the number of results it shows. For example, with 3
    /// internal and 2 user-brain results and no filter, both sections render and it returns 5.
    /// Sources are checked in a fixed order, and each section gets its own sequence number from 4
    /// to 8.
    /// </summary>
    private int RenderResultGroup(RenderTreeBuilder builder, int sequence, bool isNotes,
        List<SearchResult> internalResults, List<SearchResult> userBrainResults, List<SearchResult> sharedBrainResults,
        List<SearchResult> favPublicBrainResults, List<SearchResult> publicBrainResults)
    {
        int count = 0;

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        // Bare attribute with no value, used as a marker on the group element.
        builder.AddAttribute(1, "keyboard-selectable-group");
        builder.AddAttribute(2, "class", GroupClass);
        // Scroll padding keeps items scrolled into view from landing under the sticky section
        // header.
        builder.AddAttribute(3, "style", "scroll-padding-top: 25px;");

        // The internal section needs all four conditions. Any active filter hides it, even
        // Your_Brains.
        if (internalResults != null && ShowInternalResults && ActiveFilterType == SearchFilterType.None && internalResults.Count > 0)
        {
            count += internalResults.Count;
            RenderInternalSection(builder, 4, isNotes, internalResults);
        }

        if (userBrainResults != null && IsFilterActive(SearchFilterType.Your_Brains) && userBrainResults.Count > 0)
        {
            count += userBrainResults.Count;
            RenderExternalSection(builder, 5, "SearchOutput.YourBrains", isNotes, userBrainResults);
        }

        if (sharedBrainResults != null && IsFilterActive(SearchFilterType.Shared_With_You) && sharedBrainResults.Count > 0)
        {
            count += sharedBrainResults.Count;
            RenderExternalSection(builder, 6, "SearchOutput.BrainsSharedWithYou", isNotes, sharedBrainResults);
        }

        // The favorite-public and public sections depend on the PublicSearch setting here,
        // whatever the outer condition allowed.
        if (InteractionContext.BrainSettings.PublicSearch)
        {
            if (favPublicBrainResults != null && IsFilterActive(SearchFilterType.Favorite_Public) && favPublicBrainResults.Count > 0)
            {
                count += favPublicBrainResults.Count;
                RenderExternalSection(builder, 7, "SearchOutput.FavoritePublicBrains", isNotes, favPublicBrainResults);
            }

            if (publicBrainResults != null && IsFilterActive(SearchFilterType.Public) && publicBrainResults.Count > 0)
            {
                count += publicBrainResults.Count;
                RenderExternalSection(builder, 8, "SearchOutput.PublicBrains", isNotes, publicBrainResults);
            }
        }

        builder.CloseElement();
        builder.CloseRegion();

        return count;
    }

    /// <summary>
    /// True when no filter is set or the filter equals the given type. For example, with
    /// Shared_With_You active, only the shared section passes.
    /// </summary>
    private bool IsFilterActive(SearchFilterType filterType)
    {
        return ActiveFilterType == SearchFilterType.None || ActiveFilterType == filterType;
    }

    private void RenderInternalSection(RenderTreeBuilder builder, int sequence, bool isNotes, List<SearchResult> results)
    {
        // The header text is built from a localized format with the result count as its argument.
        string title = Localizer.Format("SearchOutput.ResultsInThisBrain", results.Count);

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pl-2");
        RenderSectionHeader(builder, title);
        // Sequences 2–4 are reserved for RenderSectionHeader, so the content continues at 5
        // whether or not a header was emitted.
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "pl-1");
        builder.OpenComponent<InternalSearchResultsSection>(7);
        // Only one of the two lists is set; the other is null, so the child renders just the kind
        // this group is for.
        builder.AddComponentParameter(8, "ThoughtsAndLinks", isNotes ? null : results);
        builder.AddComponentParameter(9, "NotesAndAttachments", isNotes ? results : null);
        // The enclosing group div already carries keyboard-selectable-group, so the child is told
        // not to add its own.
        builder.AddComponentParameter(10, "DisableKeyboardSelectableGroup", true);
        builder.AddComponentParameter(11, "BrainContext", BrainContext);
        builder.AddComponentParameter(12, "OnResultClickedCallback", EventCallback.Factory.Create<SearchResult>(this, OnSearchResultClickedCallback));
        builder.AddComponentParameter(13, "OnTabSelectedCallback", EventCallback.Factory.Create<SearchResultTypeTab>(this, OnTabSelectedCallback));
        builder.AddComponentParameter(14, "SearchInputControl", SearchInputControl);
        builder.AddComponentParameter(15, "HideLinkControls", HideLinkControls);
        builder.AddComponentParameter(16, "IsInsideDrawer", IsInsideDrawer);
        builder.AddComponentParameter(17, "CurrentSearchResultTypeTab", CurrentSearchResultTypeTab);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderExternalSection(RenderTreeBuilder builder, int sequence, string titleKey, bool isNotes, List<SearchResult> results)
    {
        string title = Localizer.Format(titleKey, results.Count);

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pl-2");
        RenderSectionHeader(builder, title);
        builder.OpenComponent<ExternalSearchResultsControl>(5);
        // The parameter name depends on isNotes. Within one region it stays the same across
        // renders, because each group always passes the same isNotes value.
        builder.AddComponentParameter(6, isNotes ? "NotesAndAttachments" : "ThoughtsAndLinks", results);
        // Clicks here go to OnResultInOtherBrainClickedCallback, not the callback used for the
        // current brain's results.
        builder.AddComponentParameter(7, "HandleResultClickedCallback", EventCallback.Factory.Create<SearchResult>(this, OnResultInOtherBrainClickedCallback));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderSectionHeader(RenderTreeBuilder builder, string title)
    {
        // Returning early leaves sequences 2–4 unused; callers continue at 5, so the numbering
        // stays stable either way.
        if (HideSectionHeaders)
        {
            return;
        }

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", SectionHeaderClass);
        builder.AddContent(4, title);
        builder.CloseElement();
    }
}
