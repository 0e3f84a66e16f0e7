/*
 * Renders the full-width top toolbar: a clickable logo on the left, and buttons plus the account
 * menu on the right. Clicks either open dialogs on the current PageContainer or navigate through
 * VulcanInteractionManager. The interaction manager is initialised with the cascaded page context
 * after the first render. The current path from NavigationManager decides whether the box button
 * shows and what a logo click does.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VulcanShared.Pages;
using VulcanShared.Dialogs;
using WelreLio.Sys;
using WelreLio.Core;
using Venus;
using WelreLio.Cloud.Core;
using Plugin.StoreReview;
using VulcanShared.Model;
using VulcanShared.Control;

namespace VulcanShared.Controls.Toolbars;

/// <summary>
/// Full-width top toolbar. The logo sits on the left; tutorials, welrelio box button and the
/// account menu sit on the right, and all of the right side is left out when IsDeku is true.
/// </summary>
public class DefaultToolbar : ComponentBase
{
    [Inject]
    private VulcanInteractionManager InteractionManager { get; set; } = null!;

    [Inject]
    private PageContainerLocator PageContainerLocator { get; set; } = null!;

    [Inject]
    private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;

    [Inject]
    private ILocalizer Localizer { get; set; } = null!;

    [Inject]
    private VulcanClientInfo ClientInfo { get; set; } = null!;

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
	    builder.AddAttribute(7, "class", "cursor-pointer flex place-items-center flex-shrink-0 pb-1");
	    // GoHomeAsync is bound as the click handler of the logo wrapper, not of the logo component
	    // itself.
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
	    if (!BackendPlatformInfo.IsDeku)
	    {
		    builder.OpenComponent<Venus.Controls.CompactButton>(15);
		    // The tutorials button shows its label; the box button below sets ShowLabel false and
		    // shows only its icon.
		    builder.AddComponentParameter(16, "Label", Localizer["MainToolbar.VideoTutorials"]);
		    builder.AddComponentParameter(17, "FAIcon", "question-circle");
		    builder.AddComponentParameter(18, "OnClickCallback", EventCallback.Factory.Create(this, ShowTutorials));
		    builder.CloseComponent();

		    // Welrelio box button shows only for a signed-in account and is hidden while already
		    // on /brainbox.
		    if (ClientInfo.Account != null && !IsOnBrainBoxPage)
		    {
			    builder.OpenComponent<Venus.Controls.CompactButton>(19);
			    builder.AddComponentParameter(20, "FAIcon", "box-open");
			    builder.AddComponentParameter(21, "Label", Localizer["BrainsListPage.BrainBox"]);
			    builder.AddComponentParameter(22, "ShowLabel", false);
			    builder.AddComponentParameter(23, "OnClickCallback", EventCallback.Factory.Create(this, GoToBrainBoxAsync));
			    builder.CloseComponent();
		    }

		    builder.OpenComponent<AccountMenu>(24);
		    builder.CloseComponent();
	    }
	    builder.CloseElement();
    }

    protected override void OnAfterRender(bool firstRender)
    {
	    if (firstRender)
	    {
		    // Initialisation waits for the first render, so PageContext must be cascaded by then;
		    // later renders never run it again.
		    InteractionManager.Initialize(PageContext);
	    }
    }

    // Check if we're on BrainBox page using current URI
    private bool IsOnBrainBoxPage
    {
	    get
	    {
		    // Parses the full URI on each render. The comparison is exact and case-sensitive, so
		    // "/brainbox" hides the button but "/brainbox/" or "/BrainBox" do not.
		    var uri = new Uri(NavigationManager.Uri);
		    return uri.AbsolutePath == "/brainbox";
	    }
    }

    /// <summary>
    /// Asks the interaction manager to navigate to "/brainbox" with forceUseCurrentTab false.
    /// ConfigureAwait(true) resumes the continuation on the captured context.
    /// </summary>
    private async Task GoToBrainBoxAsync() =>
	    await InteractionManager.HandleNavigateToBrainAsync(new NavigateToBrainEventArgs("/brainbox",
		    forceUseCurrentTab: false, false, false)).ConfigureAwait(true);

    private async Task GoHomeAsync()
    {
	    // Check if we're already on the brains page using current URI
	    var currentUri = new Uri(NavigationManager.Uri);
	    // Only the root path counts as home. At "/" the logo opens the about dialog; anywhere else
	    // it navigates to "/brains". For example, a click on "/brains" still navigates to
	    // "/brains", since that path is not "/".
	    if (currentUri.AbsolutePath == "/")
	    {
		    PageContainerLocator.Current?.ShowAboutDialog();
	    }
	    else
	    {
		    await InteractionManager.HandleNavigateToBrainAsync(new NavigateToBrainEventArgs("/brains",
			    forceUseCurrentTab: false, false, false)).ConfigureAwait(true);
	    }
    }

    private Task ShowTutorials()
    {
	    // Does nothing when no page container is registered, and returns a completed task so the
	    // method fits the EventCallback factory.
	    PageContainerLocator.Current?.ShowVideoTutorials();
	    return Task.CompletedTask;
    }
}
