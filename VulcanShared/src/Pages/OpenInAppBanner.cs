using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Client;
using WelreLio.Cloud.Core;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using VulcanShared.Control;

namespace VulcanShared.Pages;

/// <summary>
/// The bar under the compact toolbar of the web app (Vulcan): offers to open the item shown on the
/// current brain page in the app, through the brain thought link that the Thought.OpenThoughtInApp
/// command follows. Nothing is shown on other platforms or without a brain page.
/// </summary>
public class OpenInAppBanner : ComponentBase
{
    [Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; } = default!;
    [Inject] private BrainPageLocator BrainPageLocator { get; set; } = default!;
    [Inject] private CloudConfiguration CloudConfiguration { get; set; } = default!;
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private ILocalizer Localizer { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var item = BrainPageLocator.Current?.ContentItem;
        if (!BackendPlatformInfo.IsVulcan || item == null)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "w-full flex justify-center py-1");
        builder.OpenComponent<Venus.Controls.CompactButton>(2);
        builder.AddComponentParameter(3, "FAIcon", "mobile-screen");
        builder.AddComponentParameter(4, "Label", (string)Localizer["Commands.Thought.OpenThoughtInApp"]);
        builder.AddComponentParameter(5, "ShowLabel", true);
        builder.AddComponentParameter(6, "OnClickCallback", EventCallback.Factory.Create(this, () => OpenInApp(item)));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void OpenInApp(IAttachmentSource item)
    {
        var domain = Utils.GetDomain(CloudConfiguration.FrontEndBaseUrl);
        NavigationManager.NavigateTo(BrainContext.MakeBrainThoughtLinkURL(item.BrainId, item.Id, domain));
    }
}
