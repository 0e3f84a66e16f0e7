using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus.Controls;
using WelreLio.Client;
using WelreLio.Core;

namespace VulcanShared.Controls.Dialogs.Settings
{
	#pragma warning disable CS8618
	/// <summary>
	/// The brain statistics page: what the brain holds (thoughts, links, attachments) and the size
	/// of its files, as the brain's connector counts them, one StatisticsLine each.
	/// </summary>
	public class BrainStatisticsSettingsWidget : ComponentBase
	{
		[CascadingParameter]
		public ExtendedBrainInfo Brain { get; set; }

		private List<(string LocalizationId, string Value)>? _lines;

		protected override async Task OnParametersSetAsync()
		{
			var connector = Brain.BrainLogicConnector;
			var id = Brain.Id;
			_lines = new()
			{
				("BrainStatisticsSettingsWidget.Thoughts", (await connector.CountThoughtsAsync(id)).Item.ToString("N0")),
				("BrainStatisticsSettingsWidget.ForgottenThoughts", (await connector.CountForgottenThoughtsAsync(id)).Item.ToString("N0")),
				("BrainStatisticsSettingsWidget.Links", (await connector.CountLinksAsync(id)).Item.ToString("N0")),
				("BrainStatisticsSettingsWidget.Attachments", (await connector.CountAttachmentsAsync(id)).Item.ToString("N0")),
				("BrainStatisticsSettingsWidget.Notes", (await connector.CountNotesAttachmentsAsync(id)).Item.ToString("N0")),
				("BrainStatisticsSettingsWidget.Files", (await connector.CountInternalFileAttachmentsAsync(id)).Item.ToString("N0")),
				("BrainStatisticsSettingsWidget.FilesSize", CoreUtilities.GetByteSizeString1000((await connector.GetInternalFilesSizeAsync(id)).Item)),
				("BrainStatisticsSettingsWidget.IconsSize", CoreUtilities.GetByteSizeString1000((await connector.GetIconFilesSizeAsync(id)).Item)),
			};
		}

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			if (_lines == null)
			{
				builder.OpenComponent<Spinner>(0);
				builder.CloseComponent();
				return;
			}

			builder.OpenElement(1, "div");
			builder.AddAttribute(2, "class", "flex flex-col");
			foreach (var line in _lines)
			{
				builder.OpenComponent<StatisticsLine>(3);
				builder.SetKey(line.LocalizationId);
				builder.AddComponentParameter(4, "LocalizedLabel", line.LocalizationId);
				builder.AddComponentParameter(5, "Value", line.Value);
				builder.CloseComponent();
			}
			builder.CloseElement();
		}
	}
	#pragma warning restore CS8618
}
