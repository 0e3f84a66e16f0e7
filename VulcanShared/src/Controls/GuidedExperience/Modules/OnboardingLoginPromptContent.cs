using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus;
using VulcanShared.GuidedExperience;
using VulcanShared.Model;
using WelreLio.Core.GuidedExperience;
using WelreLio.Sys;

namespace VulcanShared.Controls.GuidedExperience.Modules;

/// <summary>
/// Content of the onboarding's login-prompt step (no chrome, back or skip): asks a signed-out user
/// to sign in, which goes to the login page and comes back here, or to go on without an account.
/// </summary>
public class OnboardingLoginPromptContent : VenusComponentBase
{
    [Parameter] public GuidedExperienceContext? Context { get; set; }

    [Inject] private GuidedModuleRunner Runner { get; set; } = null!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] private VenusSession VenusSession { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private ILocalizer Localizer { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col gap-3");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "text-sm text-vapp-text-primary");
        builder.AddContent(4, Localizer["OnboardingModule.LoginPrompt.Description"]);
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "flex flex-row gap-2 justify-end");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "btn-quiet");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Runner.NextAsync));
        builder.AddContent(10, Localizer["OnboardingModule.LoginPrompt.Continue"]);
        builder.CloseElement();
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "class", "btn-primary");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClientInfo.VerifyLoggedIn(NavigationManager, VenusSession)));
        builder.AddContent(14, Localizer["OnboardingModule.LoginPrompt.SignIn"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
