using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using VulcanShared.Control;
using VulcanShared.Model;
using WelreLio.Sys;

namespace VulcanShared.Controls.Toolbars;

/// <summary>
/// The settings gear at the right end of the compact toolbars: opens the page container's right
/// drawer. Shown only while an account is signed in.
/// </summary>
public class RightDrawerButton : VenusComponentBase
{
    [Inject] private PageContainerLocator PageContainerLocator { get; set; } = null!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] private ILocalizer Localizer { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (ClientInfo.Account == null)
            return;

        builder.OpenComponent<Venus.Controls.CompactButton>(0);
        builder.AddComponentParameter(1, "FAIcon", "gear");
        builder.AddComponentParameter(2, "Label", Localizer["BrainToolbar.Settings"]);
        builder.AddComponentParameter(3, "TextSize", "xl");
        builder.AddComponentParameter(4, "ShowOutline", false);
        builder.AddComponentParameter(5, "OnClickCallback", EventCallback.Factory.Create(this, () =>
        {
            PageContainerLocator.Current?.ShowRightDrawer();
            return Task.CompletedTask;
        }));
        builder.CloseComponent();
    }
}
