/*
 * Builds a compact variant of the brain box toolbar with the same search wiring as
 * BrainBoxToolbar. One SearchInputLocator is cascaded to a SearchInputControl that searches only
 * the current brain, Initialize routes its DisplaySearchResults event to
 * BrainBoxPage.SearchResultsHandler, and Dispose removes that handler. Unlike the full toolbar, it
 * makes no platform or login checks, so it always renders the close button, brain thumbnail,
 * tutorials button, right drawer button and window-controls placeholder. The close button
 * navigates to the brains list, and the interaction manager is initialized with the page context
 * after the first render.
 */
using WebAppVulcan.Shared.Controls;
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Client;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Controls.Toolbar;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages;

namespace VulcanShared.Controls.Toolbars;

public class BrainBoxToolbarCompact : VenusComponentBase, IDisposable
{
    [CascadingParameter]
    public IPageContext? PageContext { get; set; }

    [Parameter]
    public required BrainBoxPage BrainBoxPage { get; set; }

    [Parameter]
    public required BrainContext BrainContext { get; set; }

    [Inject]
    private VulcanInteractionManager InteractionManager { get; set; } = default!;

    [Inject]
    private BrainIconManager BrainIconManager { get; set; } = default!;

    [Inject]
    private PageContainerLocator PageContainerLocator { get; set; } = default!;

    [Inject]
    private ILocalizer Localizer { get; set; } = default!;

    /// <summary>
    /// Created once and never reassigned here, so the fixed cascade, the search control and Dispose
    /// all share this one instance.
    /// </summary>
    private SearchInputLocator _searchInputLocator = new SearchInputLocator();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position for Blazor's diff. Unlike the full
        // toolbar, no HeightClass is passed, so that parameter keeps whatever the template itself
        // sets.
        builder.OpenComponent<TopToolbarTemplate>(0);
        builder.AddComponentParameter(1, "AdjustForSideBar", false);
        builder.AddComponentParameter(2, "PaddingClass", "px-3");
        builder.AddAttribute(3, "Left", (RenderFragment)(left =>
        {
            left.OpenElement(4, "div");
            left.AddAttribute(5, "class", "flex place-items-center gap-1");
            left.OpenComponent<CompactButton>(6);
            left.AddComponentParameter(7, "FAIcon", "close");
            left.AddComponentParameter(8, "Label", (string)Localizer["Button.Close"]);
            left.AddComponentParameter(9, "TextSize", "xl");
            left.AddComponentParameter(10, "ShowOutline", false);
            // Unlike the full toolbar, this close button has no login check and is rendered for
            // every client.
            left.AddComponentParameter(11, "OnClickCallback", EventCallback.Factory.Create(this, CloseBrainBoxAsync));
            // Component parameters are assigned by reflection from boxed values, so the literals
            // must already be doubles. The "d" suffix on 0d does this, because a boxed int 0 would
            // not convert to a double property.
            left.AddComponentParameter(12, "XPadding", 0.25);
            left.AddComponentParameter(13, "YPadding", 0d);
            left.CloseComponent();
            left.AddMarkupContent(14, "\n");
            left.OpenElement(15, "img");
            left.AddAttribute(16, "class", "w-8 rounded-md mr-1");
            left.AddAttribute(17, "src", BrainIconManager.GetBrainThumbnailPath(BrainContext.Brain));
            left.CloseElement();
            left.CloseElement();
        }));
        builder.AddAttribute(18, "Center", (RenderFragment)(center =>
        {
            center.OpenComponent<CascadingValue<SearchInputLocator>>(19);
            center.AddComponentParameter(20, "Value", _searchInputLocator);
            center.AddComponentParameter(21, "IsFixed", true);
            center.AddComponentParameter(22, "ChildContent", (RenderFragment)(content =>
            {
                // The flex-1 spacers on both sides take up equal free width, which keeps the
                // search input centred within the slot.
                content.AddMarkupContent(23, "<div class=\"flex-1\"></div>\n");
                content.OpenComponent<SearchInputControl>(24);
                content.AddComponentParameter(25, "BrainContextOverride", BrainContext);
                content.AddComponentParameter(26, "PlaceholderOverride", (string)Localizer["BrainBoxPage.FilterBrainBox"]);
                content.AddComponentParameter(27, "InputMode", SearchInputMode.BrainBox);
                content.AddComponentParameter(28, "SearchCurrentBrainOnly", true);
                content.CloseComponent();
                content.AddMarkupContent(29, "\n<div class=\"flex-1\"></div>");
            }));
            center.CloseComponent();
        }));
        // This slot has no IsDeku branch, so the tutorials button, drawer button and placeholder
        // appear on every platform.
        builder.AddAttribute(30, "Right", (RenderFragment)(right =>
        {
            right.OpenElement(31, "div");
            right.AddAttribute(32, "class", "flex place-items-center gap-2");
            right.OpenComponent<CompactButton>(33);
            right.AddComponentParameter(34, "FAIcon", "question-circle");
            right.AddComponentParameter(35, "Label", (string)Localizer["MainToolbar.VideoTutorials"]);
            right.AddComponentParameter(36, "TextSize", "xl");
            right.AddComponentParameter(37, "OnClickCallback", EventCallback.Factory.Create(this, ShowTutorials));
            right.CloseComponent();
            right.AddMarkupContent(38, "\n");
            right.OpenComponent<RightDrawerButton>(39);
            right.CloseComponent();
            right.CloseElement();
            right.AddMarkupContent(40, "\n");
            right.OpenComponent<WindowControlsRightPlaceholder>(41);
            right.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The lambda reads BrainBoxPage when it runs and subscribes that page's SearchResultsHandler
    /// to the located control's DisplaySearchResults event.
    /// </summary>
    protected override void Initialize()
    {
        _searchInputLocator.PerformActionAfterInitialization(searchInputControl =>
        {
            searchInputControl.DisplaySearchResults += BrainBoxPage.SearchResultsHandler;
        });
    }

    /// <summary>
    /// Runs once per instance on the first render. A null PageContext is passed through unchanged.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            InteractionManager.Initialize(PageContext);
        }
    }

    /// <summary>
    /// Despite its name, it does not close anything locally. It navigates to "/brains" through the
    /// interaction manager, the same target the full toolbar uses.
    /// </summary>
    private async Task CloseBrainBoxAsync()
    {
        await InteractionManager.HandleNavigateToBrainAsync(new NavigateToBrainEventArgs("/brains"));
    }

    /// <summary>
    /// Does nothing when no page container is current. The completed task matches the other async
    /// click handlers passed to EventCallback.Factory.Create.
    /// </summary>
    private Task ShowTutorials()
    {
        PageContainerLocator.Current?.ShowVideoTutorials();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The null check skips removal when the locator holds no control. Otherwise it removes the
    /// same handler that Initialize's callback added.
    /// </summary>
    public void Dispose()
    {
        if (_searchInputLocator.Current is not null)
        {
            _searchInputLocator.Current.DisplaySearchResults -= BrainBoxPage.SearchResultsHandler;
        }
    }
}
