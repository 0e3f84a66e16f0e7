using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Client;

namespace VulcanShared.Controls.Toolbars;

/// <summary>
/// Upper row of the Vulcan brain toolbar: the brain's name, and the BrainBox and account buttons
/// when ShowAccountMenu is set. Outside Vulcan the app's own title bar shows these, and the brain
/// toolbar keeps one row's height, so nothing is rendered.
/// </summary>
public class VulcanTopToolbar : ComponentBase
{
    [Parameter] public ExtendedBrainInfo? Brain { get; set; }
    [Parameter] public bool ShowAccountMenu { get; set; }

    [Inject] private WelreLio.Core.BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!BackendPlatformInfo.IsVulcan)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-row items-center gap-2 h-10 w-full px-0 sm:px-1");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex-grow truncate font-semibold");
        builder.AddContent(4, Brain?.Name);
        builder.CloseElement();

        if (ShowAccountMenu)
        {
            builder.OpenComponent<BrainBoxButton>(5);
            builder.CloseComponent();

            builder.OpenComponent<AccountMenu>(6);
            builder.AddComponentParameter(7, "IsLarge", true);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }
}
