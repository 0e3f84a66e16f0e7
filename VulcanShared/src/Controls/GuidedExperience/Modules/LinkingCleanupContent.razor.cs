/*
 * Renders the completion screen of a linking module, where the user chooses whether to keep or
 * remove sample thoughts. Two private fields hold the state. Until a choice is made, the screen
 * shows the localized content with Keep and Remove buttons. Once either handler sets _actionTaken,
 * the next render shows _resultMessage in their place. Removal finds the current brain context
 * through the context's service provider and reads the ids from the "sampleThoughtIds" data entry.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Control;
using WelreLio.Core.GuidedExperience;
using WelreLio.Sys;
using VulcanShared.GuidedExperience;

namespace VulcanShared.Controls.GuidedExperience.Modules;

public class LinkingCleanupContent : ComponentBase
{
	[Parameter]
	public GuidedExperienceContext? Context { get; set; }

	[Inject]
	private ILocalizer Localizer { get; set; } = null!;

	[Inject]
	private GuidedModuleRunner Runner { get; set; } = null!;

	/// <summary>
	/// Either handler sets this and nothing resets it, so the choice is final for the component's
	/// lifetime.
	/// </summary>
	private bool _actionTaken;

	private string _resultMessage = "";

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "flex flex-col items-center text-center px-2 py-4 sm:py-6");
		builder.AddMarkupContent(2, "<div class=\"relative mb-5\"><div class=\"w-14 h-14 rounded-full flex items-center justify-center\" style=\"background: rgb(var(--vapp-accent-primary) / 0.15);\"><i class=\"fas fa-link text-2xl\" style=\"color: rgb(var(--vapp-accent-primary));\"></i></div></div>\n\n\t");

		builder.OpenElement(3, "h1");
		builder.AddAttribute(4, "class", "text-xl sm:text-2xl font-bold text-vapp-text-primary mb-2 tracking-tight");
		builder.AddContent(5, Localizer["PlexMasteryModule.LinkingComplete.Title"]);
		builder.CloseElement();

		// The two branches use separate sequence ranges, 6–8 and 9–23, so the diff never mistakes
		// the result paragraph for the prompt content.
		if (_actionTaken)
		{
			builder.OpenElement(6, "p");
			builder.AddAttribute(7, "class", "text-vapp-text-secondary text-sm leading-relaxed max-w-sm mb-4");
			builder.AddContent(8, _resultMessage);
			builder.CloseElement();
		}
		else
		{
			builder.OpenElement(9, "p");
			builder.AddAttribute(10, "class", "text-vapp-text-secondary text-sm leading-relaxed max-w-sm mb-6");
			builder.AddContent(11, Localizer["PlexMasteryModule.LinkingComplete.Content"]);
			builder.CloseElement();

			builder.OpenElement(12, "div");
			builder.AddAttribute(13, "class", "flex gap-3");

			builder.OpenElement(14, "button");
			builder.AddAttribute(15, "class", "px-5 py-2.5 rounded-lg text-sm font-medium border border-vapp-border text-vapp-text-primary hover:bg-vapp-surface-2 transition-colors");
			builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, KeepThoughtsAsync));
			builder.AddContent(17, Localizer["PlexMasteryModule.LinkingComplete.KeepButton"]);
			builder.CloseElement();
			builder.AddMarkupContent(18, "\n\t\t\t");

			builder.OpenElement(19, "button");
			builder.AddAttribute(20, "class", "px-5 py-2.5 rounded-lg text-sm font-medium text-white transition-all duration-150 hover:brightness-110");
			builder.AddAttribute(21, "style", "background: rgb(var(--vapp-accent-primary));");
			builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveThoughtsAsync));
			builder.AddContent(23, Localizer["PlexMasteryModule.LinkingComplete.RemoveButton"]);
			builder.CloseElement();

			builder.CloseElement();
		}

		builder.CloseElement();
	}

	private async Task RemoveThoughtsAsync()
	{
		// Every step in the chain is null-conditional. A missing Context, service provider,
		// BrainPageLocator registration or current page yields null and skips removal.
		var brainContext = Context?.ServiceProvider?.GetService<BrainPageLocator>()?.Current?.BrainContext;
		// Context is known to be non-null here because brainContext was reached through it.
		// Removal runs only if the entry is exactly a List<Guid>; another collection type or a
		// missing key skips it.
		if (brainContext != null
			&& Context!.Data.TryGetValue("sampleThoughtIds", out var idsObj)
			&& idsObj is List<Guid> ids)
		{
			// Ids are forgotten one call at a time, and each failure is swallowed so the loop
			// continues. For example, with three ids where the second call throws, the first and
			// third are still sent.
			foreach (var id in ids)
			{
				try { await brainContext.ForgetThoughtsAsync(new List<Guid> { id }); } catch { }
			}
		}
		// This "Removed" message appears even when no ids were found or every call failed.
		_resultMessage = Localizer["PlexMasteryModule.LinkingComplete.Removed"];
		_actionTaken = true;
	}

	/// <summary>
	/// This handler has no awaits and returns a completed task to fit the callback signature. The
	/// EventCallback still triggers the re-render that shows the Kept message.
	/// </summary>
	private Task KeepThoughtsAsync()
	{
		_resultMessage = Localizer["PlexMasteryModule.LinkingComplete.Kept"];
		_actionTaken = true;
		return Task.CompletedTask;
	}
}
