using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus;
using VulcanShared.GuidedExperience;
using WelreLio.Core.GuidedExperience;
using WelreLio.Sys;

namespace VulcanShared.Controls.GuidedExperience.Modules;

/// <summary>
/// Content of the plex-mastery tour's last step: the closing text and a button that completes
/// the tour (its step allows no going back).
/// </summary>
public class PlexMasteryCompleteContent : VenusComponentBase
{
    [Parameter] public GuidedExperienceContext? Context { get; set; }

    [Inject] private GuidedModuleRunner Runner { get; set; } = null!;
    [Inject] private ILocalizer Localizer { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col gap-3");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "text-sm text-vapp-text-primary");
        builder.AddContent(4, Localizer["PlexMasteryModule.Complete.Content"]);
        builder.CloseElement();
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "btn-primary self-end");
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Runner.CompleteAsync));
        builder.AddContent(8, Localizer["PlexMasteryModule.Complete.Done"]);
        builder.CloseElement();
        builder.CloseElement();
    }
}
