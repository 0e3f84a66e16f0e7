/*
 * Builds the brain box page's top toolbar as a hand-written render tree that fills the Left,
 * Center and Right slots of TopToolbarTemplate. The center slot cascades one SearchInputLocator to
 * a SearchInputControl that searches only the current brain. Initialize uses that locator to hook
 * the control's DisplaySearchResults event to BrainBoxPage.SearchResultsHandler, and Dispose
 * unhooks it. When BackendPlatformInfo.IsDeku is true, the left slot is an empty div and the right
 * slot holds only the sync button from DekuWidgetProvider. Otherwise the toolbar shows the main
 * menu, brain thumbnail, tutorials and account controls. After the first render, the interaction
 * manager is initialized with the cascaded page context.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Controls.Toolbar;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Controls.Toolbars;

public class BrainBoxToolbar : VenusComponentBase, IDisposable
{
    [CascadingParameter]
    public IPageContext? PageContext { get; set; }

    [Parameter]
    public required BrainBoxPage BrainBoxPage { get; set; }

    [Parameter]
    public required BrainContext BrainContext { get; set; }

    [Inject]
    private IDekuWidgetProvider DekuWidgetProvider { get; set; } = default!;

    [Inject]
    private VulcanInteractionManager InteractionManager { get; set; } = default!;

    [Inject]
    private BrainIconManager BrainIconManager { get; set; } = default!;

    [Inject]
    private PageContainerLocator PageContainerLocator { get; set; } = default!;

    [Inject]
    private BackendPlatformInfo BackendPlatformInfo { get; set; } = default!;

    [Inject]
    private ILocalizer Localizer { get; set; } = default!;

    /// <summary>
    /// Created once with the component and never reassigned in this class, which is why the cascade
    /// below can use IsFixed. Initialize, Dispose and the search control all reach this same
    /// instance.
    /// </summary>
    private SearchInputLocator _searchInputLocator = new SearchInputLocator();

    /// <summary>
    /// Sequence numbers are constants tied to each source position, so Blazor's diff can match
    /// frames between renders. Any frame added later needs its own unused constant, not a computed
    /// or reused number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TopToolbarTemplate>(0);
        builder.AddComponentParameter(1, "AdjustForSideBar", false);
        builder.AddComponentParameter(2, "PaddingClass", "px-1");
        builder.AddComponentParameter(3, "HeightClass", "h-10");
        builder.AddAttribute(4, "Left", (RenderFragment)(left =>
        {
            left.OpenElement(5, "div");
            left.AddAttribute(6, "class", "flex place-items-center gap-2");
            // When IsDeku is set, this whole block is skipped and the Left slot renders only the
            // empty outer div opened above.
            if (!BackendPlatformInfo.IsDeku)
            {
                left.OpenElement(7, "div");
                left.AddAttribute(8, "class", "flex place-items-center gap-2");
                left.OpenComponent<MainMenuButton>(9);
                left.CloseComponent();
                left.AddMarkupContent(10, "\n");
                left.OpenElement(11, "div");
                left.AddAttribute(12, "class", "flex place-items-center gap-1 flex-shrink-0");
                left.AddAttribute(13, "title", Localizer["BrainBoxPage.BrainBox"]);
                left.OpenElement(14, "img");
                left.AddAttribute(15, "class", "w-8 rounded-md mr-1");
                left.AddAttribute(16, "src", BrainIconManager.GetBrainThumbnailPath(BrainContext.Brain));
                left.CloseElement();
                left.AddMarkupContent(17, "\n");
                left.OpenElement(18, "span");
                left.AddAttribute(19, "class", "text-sm text-ellipsis whitespace-nowrap overflow-hidden max-w-[30vw]");
                left.AddContent(20, Localizer["BrainBoxPage.BrainBox"]);
                left.CloseElement();
                left.CloseElement();
                // The button that leads back to the brains list appears only for a logged-in
                // client. For other clients the thumbnail and title stand alone.
                if (InteractionManager.ClientInfo.IsLoggedIn)
                {
                    left.OpenComponent<CompactButton>(21);
                    left.AddComponentParameter(22, "FAIcon", "close");
                    left.AddComponentParameter(23, "OnClickCallback", EventCallback.Factory.Create(this, NavigateToBrainsPageAsync));
                    left.AddComponentParameter(24, "Label", (string)Localizer["BrainToolbar.BrainsList"]);
                    left.CloseComponent();
                }
                left.CloseElement();
            }
            left.CloseElement();
        }));
        builder.AddAttribute(25, "Center", (RenderFragment)(center =>
        {
            // With IsFixed set, Blazor does not track changes to the cascaded value, so
            // descendants receive the locator once and are not re-rendered because of it.
            center.OpenComponent<CascadingValue<SearchInputLocator>>(26);
            center.AddComponentParameter(27, "Value", _searchInputLocator);
            center.AddComponentParameter(28, "IsFixed", true);
            center.AddComponentParameter(29, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<SearchInputControl>(30);
                content.AddComponentParameter(31, "BrainContextOverride", BrainContext);
                content.AddComponentParameter(32, "PlaceholderOverride", (string)Localizer["BrainBoxPage.FilterBrainBox"]);
                content.AddComponentParameter(33, "InputMode", SearchInputMode.BrainBox);
                content.AddComponentParameter(34, "SearchCurrentBrainOnly", true);
                content.CloseComponent();
            }));
            center.CloseComponent();
        }));
        builder.AddAttribute(35, "Right", (RenderFragment)(right =>
        {
            // Non-Deku platforms get the tutorials button and account menu, and the early return
            // keeps them from also getting the sync button below.
            if (!BackendPlatformInfo.IsDeku)
            {
                right.OpenElement(36, "div");
                right.AddAttribute(37, "class", "flex place-items-center gap-2");
                right.OpenComponent<CompactButton>(38);
                right.AddComponentParameter(39, "Label", (string)Localizer["MainToolbar.VideoTutorials"]);
                right.AddComponentParameter(40, "FAIcon", "question-circle");
                right.AddComponentParameter(41, "OnClickCallback", EventCallback.Factory.Create(this, ShowTutorials));
                right.CloseComponent();
                right.AddMarkupContent(42, "\n");
                right.OpenComponent<AccountMenu>(43);
                right.AddComponentParameter(44, "IsLarge", true);
                right.CloseComponent();
                right.CloseElement();
                return;
            }
            // BrainContext is read with ?. here, so a null context reaches GetSyncButton as a null
            // brain instead of throwing in this fragment.
            right.AddContent(45, DekuWidgetProvider.GetSyncButton(BrainContext?.Brain, false));
        }));
        builder.CloseComponent();
    }

    protected override void Initialize()
    {
        // The lambda reads BrainBoxPage when it runs, so the handler it subscribes is the one on
        // the page parameter at that moment, not at registration.
        _searchInputLocator.PerformActionAfterInitialization(searchInputControl =>
        {
            searchInputControl.DisplaySearchResults += BrainBoxPage.SearchResultsHandler;
        });
    }

    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            // Runs once per component instance. PageContext is nullable and is passed through
            // unchanged, even when no cascading value was supplied.
            InteractionManager.Initialize(PageContext);
        }
    }

    private async Task NavigateToBrainsPageAsync()
    {
        // Uses the same "/brains" target as the compact toolbar's close button.
        await InteractionManager.HandleNavigateToBrainAsync(new NavigateToBrainEventArgs("/brains"));
    }

    private Task ShowTutorials()
    {
        // Does nothing when no page container is current. It returns a completed task because it
        // is wrapped by EventCallback.Factory.Create like the async handlers.
        PageContainerLocator.Current?.ShowVideoTutorials();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // The null check skips removal when the locator holds no control. Otherwise it removes the
        // same handler instance that Initialize's callback added.
        if (_searchInputLocator.Current is not null)
        {
            _searchInputLocator.Current.DisplaySearchResults -= BrainBoxPage.SearchResultsHandler;
        }
    }
}
