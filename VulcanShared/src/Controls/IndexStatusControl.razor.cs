/*
 * Renders a status panel: the background indexer status control, a heading stamped with the
 * current UTC time, a Refresh button and a preformatted index summary. The summary starts as
 * localized text set during initialization, and each click of Refresh asks the searcher for a
 * fresh summary and shows it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus;
using System;
using System.Threading.Tasks;

namespace VulcanShared.Controls
{
	public class IndexStatusControl : VenusComponentBase
	{
		public IndexStatusControl()
		{
		}

		[Inject]
		private WelreLio.Search.ISearcher Searcher { get; set; }

		[Inject]
		private WelreLio.Sys.ILocalizer Localizer { get; set; }

		String _indexSummary = "";

		private static readonly WelreLio.Sys.Logging.ILogger logger = WelreLio.Sys.Logging.LogManager.GetLogger("Vulcan.BackgroundBrainIndexer");

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "mt-6");
			builder.OpenComponent<BackgroundIndexerStatusControl>(2);
			builder.CloseComponent();
			builder.CloseElement();

			builder.AddMarkupContent(3, "\n\n");

			builder.OpenElement(4, "div");
			builder.AddAttribute(5, "class", "mt-6 flex flex-row items-center gap-4");

			builder.OpenElement(6, "div");
			builder.AddAttribute(7, "class", "h2 flex-grow");
			builder.AddContent(8, Localizer["ServerActivityControl.IndexStatus"]);
			builder.AddContent(9, " (");
			// DateTime.UtcNow is read on every render, so the stamp changes whenever the component
			// re-renders, including the pending render during a refresh.
			builder.AddContent(10, DateTime.UtcNow);
			builder.AddContent(11, "):");
			builder.CloseElement();

			builder.AddMarkupContent(12, "\n    ");

			builder.OpenElement(13, "div");
			builder.AddAttribute(14, "class", "flex-shrink-0 btn w-fit");
			builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
			builder.AddMarkupContent(16, "<i class=\"fas fa-fw fa-refresh pr-2\"></i>Refresh");
			builder.CloseElement();

			builder.CloseElement();

			builder.AddMarkupContent(17, "\n\n\n");

			builder.OpenElement(18, "pre");
			builder.AddAttribute(19, "class", "mt-2");
			builder.AddContent(20, _indexSummary);
			builder.CloseElement();
		}

		protected override void Initialize()
		{
			_indexSummary = Localizer["ServerActivityControl.Unknown"];
		}

		async Task RefreshAsync()
		{
			// The first StateHasChanged shows the pending text before the await; the second shows
			// the result. If GetIndexSummaryAsync throws, the pending text stays.
			_indexSummary = Localizer["ServerActivityControl.Pending"];
			StateHasChanged();
			_indexSummary = await Searcher.GetIndexSummaryAsync();
			StateHasChanged();

		}
	}
}
