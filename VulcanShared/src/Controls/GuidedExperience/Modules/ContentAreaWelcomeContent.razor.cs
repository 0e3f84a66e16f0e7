/*
 * Renders the welcome screen of a content-area guided module: an icon, a localized title and
 * tagline, a divider, three numbered steps and, when the current module has a positive estimated
 * duration, a time hint. Every render looks its text up through the localizer. To catch language
 * changes, the component subscribes to the client's LanguageChanged event in OnInitialized and
 * re-renders through InvokeAsync when the event fires. Dispose removes that handler again, so the
 * subscribe and unsubscribe calls must stay paired.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using VulcanShared.Model;
using WelreLio.Core.GuidedExperience;
using WelreLio.Sys;
using VulcanShared.GuidedExperience;

namespace VulcanShared.Controls.GuidedExperience.Modules;

public class ContentAreaWelcomeContent : ComponentBase, IDisposable
{
	/// <summary>
	/// This is only the opening markup of a round step badge. Each use appends the step number and
	/// the closing div, so the string must stay unclosed.
	/// </summary>
	private const string StepBadgeStyle = "<div class=\"w-6 h-6 rounded-full flex items-center justify-center flex-shrink-0 mt-0.5 text-xs font-bold\" style=\"background: rgb(var(--vapp-accent-primary) / 0.15); color: rgb(var(--vapp-accent-primary));\">";

	[Parameter]
	public GuidedExperienceContext? Context { get; set; }

	[Inject]
	private VulcanClientInfo ClientInfo { get; set; } = null!;

	[Inject]
	private ILocalizer Localizer { get; set; } = null!;

	[Inject]
	private GuidedModuleRunner Runner { get; set; } = null!;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "flex flex-col items-center text-center px-2 pb-1");
		builder.AddMarkupContent(2, "<div class=\"relative mb-4\"><div class=\"absolute inset-0 blur-2xl opacity-20 rounded-full\" style=\"background: radial-gradient(circle, rgb(var(--vapp-accent-primary)) 0%, transparent 70%);\"></div>\n\t\t<div class=\"relative w-16 h-16 rounded-2xl flex items-center justify-center\" style=\"background: linear-gradient(135deg, rgb(var(--vapp-accent-primary) / 0.15), rgb(var(--vapp-accent-primary) / 0.05));\"><i class=\"fas fa-file-lines text-2xl\" style=\"color: rgb(var(--vapp-accent-primary));\"></i></div></div>\n\n\t");

		builder.OpenElement(3, "h1");
		builder.AddAttribute(4, "class", "text-2xl sm:text-3xl font-bold text-vapp-text-primary mb-3 tracking-tight");
		builder.AddContent(5, Localizer["ContentAreaModule.Welcome.Title"]);
		builder.CloseElement();
		builder.AddMarkupContent(6, "\n\n\t");

		builder.OpenElement(7, "p");
		builder.AddAttribute(8, "class", "text-vapp-text-secondary text-sm sm:text-base leading-relaxed max-w-sm mb-6");
		builder.AddContent(9, Localizer["ContentAreaModule.Welcome.Tagline"]);
		builder.CloseElement();
		builder.AddMarkupContent(10, "\n\n\t<div class=\"w-[17rem] h-0.5 rounded-full mb-6\" style=\"background: linear-gradient(90deg, transparent, rgb(var(--vapp-accent-primary)), transparent);\"></div>\n\n\t");

		builder.OpenElement(11, "div");
		builder.AddAttribute(12, "class", "flex flex-col gap-3 text-left w-full max-w-xs");

		builder.OpenElement(13, "div");
		builder.AddAttribute(14, "class", "flex items-center gap-3");
		// The three step rows repeat one pattern and use sequence numbers 13–32. A new step needs
		// its own unused numbers, not copies of these.
		builder.AddMarkupContent(15, StepBadgeStyle + "1</div>\n\t\t\t");
		builder.OpenElement(16, "span");
		builder.AddAttribute(17, "class", "text-vapp-text-secondary text-sm");
		builder.AddContent(18, Localizer["ContentAreaModule.Welcome.Step1"]);
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(19, "\n\t\t");

		builder.OpenElement(20, "div");
		builder.AddAttribute(21, "class", "flex items-center gap-3");
		builder.AddMarkupContent(22, StepBadgeStyle + "2</div>\n\t\t\t");
		builder.OpenElement(23, "span");
		builder.AddAttribute(24, "class", "text-vapp-text-secondary text-sm");
		builder.AddContent(25, Localizer["ContentAreaModule.Welcome.Step2"]);
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(26, "\n\t\t");

		builder.OpenElement(27, "div");
		builder.AddAttribute(28, "class", "flex items-center gap-3");
		builder.AddMarkupContent(29, StepBadgeStyle + "3</div>\n\t\t\t");
		builder.OpenElement(30, "span");
		builder.AddAttribute(31, "class", "text-vapp-text-secondary text-sm");
		builder.AddContent(32, Localizer["ContentAreaModule.Welcome.Step3"]);
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();

		// The null-conditional chain makes the comparison false when Runner or CurrentModule is
		// null, and a value of 0 fails the check too, so the hint is skipped in those cases. For
		// example, a value of 5 passes and becomes the format argument below.
		if (Runner?.CurrentModule?.EstimatedMinutes > 0)
		{
			builder.OpenElement(33, "div");
			builder.AddAttribute(34, "class", "flex items-center justify-center gap-1.5 mt-4 text-sm text-vapp-text-dim");
			builder.AddMarkupContent(35, "<i class=\"far fa-clock text-xs\"></i>\n\t\t\t");
			builder.OpenElement(36, "span");
			// Only one argument is passed, so the localized format text may refer only to
			// placeholder index 0. A higher index would make string.Format throw.
			builder.AddContent(37, string.Format(Localizer["GuidedExperience.EstimatedMinutes"], Runner.CurrentModule.EstimatedMinutes));
			builder.CloseElement();
			builder.CloseElement();
		}

		builder.CloseElement();
	}

	protected override void OnInitialized()
	{
		// Blazor assigns injected services before OnInitialized runs, so ClientInfo is already set
		// here.
		ClientInfo.LanguageChanged += OnLanguageChanged;
	}

	private void OnLanguageChanged(object? sender, EventArgs e)
	{
		// The event may fire outside the renderer's synchronization context, and InvokeAsync moves
		// StateHasChanged onto it. The returned task is discarded, so this handler observes no
		// exception from it.
		_ = InvokeAsync(StateHasChanged);
	}

	public void Dispose()
	{
		// Without this unsubscribe, the shared ClientInfo would keep a reference to the disposed
		// component and keep invoking its handler.
		ClientInfo.LanguageChanged -= OnLanguageChanged;
	}
}
