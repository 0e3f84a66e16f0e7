/*
 * Renders the closing screen of a guided module, showing a trophy icon, a localized title and
 * summary, and one button. Clicking the button first awaits the module runner's completion. If the
 * context's Data then holds an "InteractionContext" entry that implements IInteractionContext, it
 * switches that entry's tools panel to Tutorials.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Core.GuidedExperience;
using WelreLio.Core.Model;
using WelreLio.Sys;
using VulcanShared.GuidedExperience;

namespace VulcanShared.Controls.GuidedExperience.Modules;

public class ContentAreaCompleteContent : ComponentBase
{
	/// <summary>
	/// Context is optional. When it is null, or its Data lacks the entry, the button still
	/// completes the module but opens no panel.
	/// </summary>
	[Parameter]
	public GuidedExperienceContext? Context { get; set; }

	[Inject]
	private ILocalizer Localizer { get; set; } = null!;

	[Inject]
	private GuidedModuleRunner Runner { get; set; } = null!;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// Blazor's diff uses the sequence numbers 0–16 to match output between renders. Each call
		// site keeps its own fixed number, so reused or reordered numbers would be treated as
		// different content.
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "flex flex-col items-center text-center px-2 py-4 sm:py-6");
		builder.AddMarkupContent(2, "<div class=\"relative mb-5\"><div class=\"w-14 h-14 rounded-full flex items-center justify-center\" style=\"background: rgb(var(--vapp-accent-primary) / 0.15);\"><i class=\"fas fa-trophy text-2xl\" style=\"color: rgb(var(--vapp-accent-primary));\"></i></div></div>\n\n\t");

		builder.OpenElement(3, "h1");
		builder.AddAttribute(4, "class", "text-xl sm:text-2xl font-bold text-vapp-text-primary mb-2 tracking-tight");
		builder.AddContent(5, Localizer["ContentAreaModule.Complete.Title"]);
		builder.CloseElement();
		builder.AddMarkupContent(6, "\n\n\t");

		builder.OpenElement(7, "p");
		builder.AddAttribute(8, "class", "text-vapp-text-secondary text-sm leading-relaxed max-w-sm mb-6");
		builder.AddContent(9, Localizer["ContentAreaModule.Complete.Summary"]);
		builder.CloseElement();
		builder.AddMarkupContent(10, "\n\n\t");

		builder.OpenElement(11, "button");
		builder.AddAttribute(12, "class", "flex items-center gap-2 px-5 py-2.5 rounded-lg text-sm font-semibold text-white transition-all duration-150 hover:brightness-110");
		builder.AddAttribute(13, "style", "background: rgb(var(--vapp-accent-primary));");
		// The callback is created with this component as its receiver, so Blazor re-renders the
		// component after the handler's task finishes.
		builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenTutorialsPanel));
		builder.AddMarkupContent(15, "<i class=\"fas fa-graduation-cap text-sm\"></i>\n\t\t");
		builder.AddContent(16, Localizer["GuidedExperience.OpenTutorialsButton"]);
		builder.CloseElement();

		builder.CloseElement();
	}

	private async Task OpenTutorialsPanel()
	{
		// Completion is awaited before the panel switch. If CompleteAsync throws, the switch below
		// is never reached.
		await Runner.CompleteAsync();

		// The pattern match covers both a missing key and a value of another type, and either case
		// quietly does nothing.
		if (Context?.Data != null && Context.Data.TryGetValue("InteractionContext", out var obj) && obj is IInteractionContext ic)
		{
			ic.SetToolsPanel(ToolsPanelType.Tutorials);
		}
	}
}
