/*
 * Renders the compact variant of the default top toolbar: a logo on the left that goes home, and
 * on the right a tutorials button plus, for a signed-in account, a settings gear that opens the
 * right drawer. Unlike the full toolbar it has no box button or account menu, and the gear still
 * shows on Deku platforms. The interaction manager is initialised with the cascaded page context
 * after the first render, and logo navigation goes through it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VulcanShared.Pages;
using VulcanShared.Dialogs;
using WelreLio.Sys;
using WelreLio.Core;
using Venus;
using VulcanShared.Model;
using WelreLio.Cloud.Core;
using Plugin.StoreReview;
using VulcanShared.Control;

namespace VulcanShared.Controls.Toolbars;

public class DefaultToolbarCompact : ComponentBase
{
    [Inject]
    private VulcanInteractionManager InteractionManager { get; set; } = null!;

    [Inject]
    private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;

    [Inject]
    private VulcanClientInfo ClientInfo { get; set; } = null!;

    [Inject]
    private PageContainerLocator PageContainerLocator { get; set; } = null!;

    [Inject]
    private ILocalizer Localizer { get; set; } = null!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;


    [CascadingParameter]
    public IPageContext PageContext { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
	    builder.OpenComponent<Venus.Controls.Toolbar.TopToolbarTemplate>(0);
	    builder.AddComponentParameter(1, "AdjustForSideBar", false);
	    builder.AddComponentParameter(2, "PaddingClass", "px-3");
	    builder.AddAttribute(3, "Left", (RenderFragment)BuildLeft);
	    builder.AddAttribute(12, "Right", (RenderFragment)BuildRight);
	    builder.CloseComponent();
    }

    private void BuildLeft(RenderTreeBuilder builder)
    {
	    builder.OpenElement(4, "div");
	    builder.AddAttribute(5, "class", "flex place-items-center gap-2");
	    builder.OpenElement(6, "div");
	    builder.AddAttribute(7, "class", "cursor-pointer flex place-items-center flex-shrink-0");
	    builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoHomeAsync));
	    builder.OpenComponent<WelreLioLogo>(9);
	    builder.AddComponentParameter(10, "ShowFullLogoOnNarrowScreens", true);
	    builder.AddComponentParameter(11, "ExtraClasses", "h-9");
	    builder.CloseComponent();
	    builder.CloseElement();
	    builder.CloseElement();
    }

    private void BuildRight(RenderTreeBuilder builder)
    {
	    builder.OpenElement(13, "div");
	    builder.AddAttribute(14, "class", "flex place-items-center gap-2");
	    // Only the tutorials button depends on the platform; the settings block below sits outside
	    // this check.
	    if (!BackendPlatformInfo.IsDeku)
	    {
		    builder.OpenComponent<Venus.Controls.CompactButton>(15);
		    builder.AddComponentParameter(16, "Label", Localizer["MainToolbar.VideoTutorials"]);
		    builder.AddComponentParameter(17, "TextSize", "xl");
		    builder.AddComponentParameter(18, "FAIcon", "question-circle");
		    builder.AddComponentParameter(19, "OnClickCallback", EventCallback.Factory.Create(this, ShowTutorials));
		    builder.CloseComponent();
	    }
	    // ClientInfo.Account is read on each render, but the component subscribes to no change
	    // events. The gear therefore appears or disappears only when something else makes this
	    // component re-render.
	    if (ClientInfo.Account != null)
	    {
		    builder.OpenComponent<Venus.Controls.CompactButton>(20);
		    builder.AddComponentParameter(21, "FAIcon", "gear");
		    builder.AddComponentParameter(22, "Label", Localizer["BrainToolbar.Settings"]);
		    builder.AddComponentParameter(23, "TextSize", "xl");
		    builder.AddComponentParameter(24, "ShowOutline", false);
		    builder.AddComponentParameter(25, "OnClickCallback", EventCallback.Factory.Create(this, () =>
		    {
			    // The null-conditional call means a click does nothing when no page container is
			    // registered.
			    PageContainerLocator.Current?.ShowRightDrawer();
			    return Task.CompletedTask;
		    }));
		    builder.CloseComponent();
	    }
	    builder.CloseElement();
    }

    protected override void OnAfterRender(bool firstRender)
    {
	    if (firstRender)
	    {
		    // Runs only on the first render, so PageContext must be cascaded by then; later
		    // renders never initialise again.
		    InteractionManager.Initialize(PageContext);
	    }
    }

    private async Task GoHomeAsync()
    {
	    // Check if we're already on the brains page using current URI
	    var currentUri = new Uri(NavigationManager.Uri);
	    // Only the root path counts as home. At "/" the logo opens the about dialog; from any
	    // other path, "/brains" included, it navigates to "/brains".
	    if (currentUri.AbsolutePath == "/")
	    {
		    PageContainerLocator.Current?.ShowAboutDialog();
	    }
	    else
	    {
		    // ConfigureAwait(true) keeps the continuation on the captured context after navigation
		    // is requested.
		    await InteractionManager.HandleNavigateToBrainAsync(new NavigateToBrainEventArgs("/brains",
			    forceUseCurrentTab: false, false, false)).ConfigureAwait(true);
	    }
    }

    private Task ShowTutorials()
    {
	    // Does nothing when no page container is registered, and returns a completed task to fit
	    // the EventCallback factory.
	    PageContainerLocator.Current?.ShowVideoTutorials();
	    return Task.CompletedTask;
    }
}
