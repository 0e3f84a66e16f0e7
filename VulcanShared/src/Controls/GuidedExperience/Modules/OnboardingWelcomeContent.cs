/*
 * Renders the welcome screen of an onboarding module as a Blazor component. The screen shows a
 * logo with a soft accent-colored glow, a localized title and tagline, a gradient divider and
 * three numbered localized steps. When the running module reports a positive time estimate, it
 * also shows a clock line with the minutes. All visible text comes from the injected localizer by
 * key. The time hint reads the injected module runner's current module at render time, so it
 * reflects whichever module is current when the component renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Core.GuidedExperience;
using WelreLio.Sys;
using Venus;
using VulcanShared.GuidedExperience;

namespace VulcanShared.Controls.GuidedExperience.Modules;

public class OnboardingWelcomeContent : ComponentBase
{
	/// <summary>
	/// Builds the markup directly. The integer passed to each builder call is a fixed sequence
	/// number that Blazor uses to match nodes between renders, so the numbers must stay unique and
	/// in source order when nodes are added or moved.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		__builder.OpenElement(0, "div");
		__builder.AddAttribute(1, "class", "flex flex-col items-center text-center px-2 pb-1");
		__builder.OpenElement(2, "div");
		__builder.AddAttribute(3, "class", "relative mb-2");
		// Static HTML is added as raw markup: a blurred radial gradient in the theme accent color,
		// absolutely positioned behind the logo to form a glow.
		__builder.AddMarkupContent(4, "<div class=\"absolute inset-0 blur-2xl opacity-20 rounded-full\" style=\"background: radial-gradient(circle, rgb(var(--vapp-accent-primary)) 0%, transparent 70%);\"></div>\n\t\t");
		__builder.OpenComponent<WelreLioLogoIcon>(5);
		// Monotone is passed as true, and ExtraClasses fixes the logo height at 100px.
		__builder.AddComponentParameter(6, "Monotone", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(value: true));
		__builder.AddComponentParameter(7, "ExtraClasses", "h-[100px]");
		__builder.CloseComponent();
		__builder.CloseElement();
		__builder.AddMarkupContent(8, "\n\n\t");
		__builder.OpenElement(9, "h1");
		__builder.AddAttribute(10, "class", "text-2xl sm:text-3xl font-bold text-vapp-text-primary mb-3 tracking-tight");
		// Each localizer lookup returns the text for its key; the three step labels below follow
		// the same pattern with the Step1 to Step3 keys.
		__builder.AddContent(11, Localizer["OnboardingModule.Welcome.Title"]);
		__builder.CloseElement();
		__builder.AddMarkupContent(12, "\n\n\t");
		__builder.OpenElement(13, "p");
		__builder.AddAttribute(14, "class", "text-vapp-text-secondary text-sm sm:text-base leading-relaxed max-w-sm mb-6");
		__builder.AddContent(15, Localizer["OnboardingModule.Welcome.Tagline"]);
		__builder.CloseElement();
		__builder.AddMarkupContent(16, "\n\n\t<div class=\"w-[17rem] h-0.5 rounded-full mb-6\" style=\"background: linear-gradient(90deg, transparent, rgb(var(--vapp-accent-primary)), transparent);\"></div>\n\n\t");
		__builder.OpenElement(17, "div");
		__builder.AddAttribute(18, "class", "flex flex-col gap-3 text-left w-full max-w-xs");
		__builder.OpenElement(19, "div");
		__builder.AddAttribute(20, "class", "flex items-center gap-3");
		// Badge numbers 1, 2 and 3 are literal markup, so adding a step means adding another
		// badge-and-span block with new sequence numbers.
		__builder.AddMarkupContent(21, "<div class=\"w-6 h-6 rounded-full flex items-center justify-center flex-shrink-0 mt-0.5 text-xs font-bold\" style=\"background: rgb(var(--vapp-accent-primary) / 0.15); color: rgb(var(--vapp-accent-primary));\">1</div>\n\t\t\t");
		__builder.OpenElement(22, "span");
		__builder.AddAttribute(23, "class", "text-vapp-text-secondary text-sm");
		__builder.AddContent(24, Localizer["OnboardingModule.Welcome.Step1"]);
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(25, "\n\t\t");
		__builder.OpenElement(26, "div");
		__builder.AddAttribute(27, "class", "flex items-center gap-3");
		__builder.AddMarkupContent(28, "<div class=\"w-6 h-6 rounded-full flex items-center justify-center flex-shrink-0 mt-0.5 text-xs font-bold\" style=\"background: rgb(var(--vapp-accent-primary) / 0.15); color: rgb(var(--vapp-accent-primary));\">2</div>\n\t\t\t");
		__builder.OpenElement(29, "span");
		__builder.AddAttribute(30, "class", "text-vapp-text-secondary text-sm");
		__builder.AddContent(31, Localizer["OnboardingModule.Welcome.Step2"]);
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(32, "\n\t\t");
		__builder.OpenElement(33, "div");
		__builder.AddAttribute(34, "class", "flex items-center gap-3");
		__builder.AddMarkupContent(35, "<div class=\"w-6 h-6 rounded-full flex items-center justify-center flex-shrink-0 mt-0.5 text-xs font-bold\" style=\"background: rgb(var(--vapp-accent-primary) / 0.15); color: rgb(var(--vapp-accent-primary));\">3</div>\n\t\t\t");
		__builder.OpenElement(36, "span");
		__builder.AddAttribute(37, "class", "text-vapp-text-secondary text-sm");
		__builder.AddContent(38, Localizer["OnboardingModule.Welcome.Step3"]);
		__builder.CloseElement();
		__builder.CloseElement();
		// Closes the steps list before the optional time hint, so the hint sits below the list
		// inside the outer column.
		__builder.CloseElement();
		// If Runner or its current module is null, null-conditional access makes the whole
		// comparison false and the hint is simply omitted; an estimate of 0 also hides it.
		if (Runner?.CurrentModule?.EstimatedMinutes > 0)
		{
			__builder.OpenElement(39, "div");
			__builder.AddAttribute(40, "class", "flex items-center justify-center gap-1.5 mt-4 text-sm text-vapp-text-dim");
			__builder.AddMarkupContent(41, "<i class=\"far fa-clock text-xs\"></i>\n\t\t\t");
			__builder.OpenElement(42, "span");
			// The minutes are passed as format argument 0 to the localized template, so with an
			// estimate of 5 the template's {0} becomes 5.
			__builder.AddContent(43, string.Format(Localizer["GuidedExperience.EstimatedMinutes"], Runner.CurrentModule.EstimatedMinutes));
			__builder.CloseElement();
			__builder.CloseElement();
		}
		__builder.CloseElement();
	}

	[Parameter]
	public GuidedExperienceContext Context { get; set; }

	/// <summary>
	/// Not used by the render tree, which draws the logo through WelreLioLogoIcon in monotone
	/// instead.
	/// </summary>
	private string LogoPath
	{
		get
		{
			// GetValueOrDefault turns an unknown dark-mode state into false, so the light logo
			// path is returned unless the session is known to be dark.
			if (!VenusSession.IsDark.GetValueOrDefault())
			{
				return "_content/VulcanShared/images/WelreLio-Logo.svg";
			}
			return "_content/VulcanShared/images/WelreLio-Logo-Dark.svg";
		}
	}

	[Inject]
	private ILocalizer Localizer { get; set; }

	/// <summary>
	/// Supplies the current module whose EstimatedMinutes controls the time hint.
	/// </summary>
	[Inject]
	private GuidedModuleRunner Runner { get; set; }

	[Inject]
	private VenusSession VenusSession { get; set; }
}
