/*
 * Renders the brain sync part of a settings dialog as a vertical flex container. On a Deku backend
 * it fills the container with a sync widget built from the cascaded brain, followed by two
 * localized descriptions; otherwise the container stays empty.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Client;
using WelreLio.Sys;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Services;

namespace VulcanShared.Controls.Dialogs.Settings
{
	#pragma warning disable CS8618, CS0162
	public class BrainSyncSettingsWidget : ComponentBase
	{
		[CascadingParameter]
		public ExtendedBrainInfo Brain { get; set; }
		
		[Parameter]
		public Func<Task> OnRefreshPage { get; set; }

		[Inject]
		private ILocalizer Localizer { get; set; }

		[Inject]
		private IDekuWidgetProvider DekuWidgetProvider { get; set; }

		[Inject]
		private WelreLio.Core.BackendPlatformInfo BackendPlatformInfo { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// The sequence numbers are fixed literals so that Blazor's diff can match each frame
			// across renders. Keep them unique and stable when editing.
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "flex flex-col gap-4");

			if (BackendPlatformInfo.IsDeku)
			{
				builder.AddContent(2, DekuWidgetProvider.GetBrainSyncWidget(Brain, true));

				builder.OpenElement(3, "div");
				// Wrapping the text in MarkupString renders it as raw HTML rather than encoded
				// text.
				builder.AddContent(4, new MarkupString(Localizer["BrainSyncSettingsWidget.AutoSyncDescription", 0]));
				builder.CloseElement();

				builder.AddMarkupContent(5, "\n        ");

				builder.OpenElement(6, "div");
				builder.AddContent(7, new MarkupString(Localizer["BrainSyncSettingsWidget.LightSyncDescription", 0]));
				builder.CloseElement();
			}

			builder.CloseElement();
		}
	}
	#pragma warning restore CS8618, CS0162
}
