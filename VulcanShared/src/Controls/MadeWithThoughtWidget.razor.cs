/*
 * Renders the about-page credit, a version or build line, and an optional uptime line.
 * BackendPlatformInfo flags pick each variant. HideLinksForPurchasing chooses plain text over a
 * linked credit, and IsDeku chooses a clickable version line over a build-time and environment
 * line. The uptime line needs IsVulcan and _showDetails, and only the version line's click handler
 * flips _showDetails.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Core;
using WelreLio.Sys;

namespace VulcanShared.Controls
{
	public class MadeWithThoughtWidget : ComponentBase
	{
		[Inject]
		private BackendPlatformInfo BackendPlatformInfo { get; set; }

		[Inject]
		private CoreConfiguration CoreConfiguration { get; set; }

		[Inject]
		private ILocalizer Localizer { get; set; }

		/// <summary>
		/// Starts false, so the uptime line is hidden until the version line is clicked. Each click
		/// inverts it.
		/// </summary>
		private bool _showDetails;

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			if (BackendPlatformInfo.HideLinksForPurchasing)
			{
				builder.OpenElement(0, "div");
				builder.AddAttribute(1, "class", "text-sm text-vapp-text-secondary");
				builder.AddContent(2, Localizer["AboutPage.MadeWithThoughtBy"]);
				builder.AddContent(3, " Northwind Mindworks.");
				builder.CloseElement();
			}
			else
			{
				builder.OpenElement(4, "div");
				builder.AddAttribute(5, "class", "text-sm text-vapp-text-secondary");
				builder.AddContent(6, Localizer["AboutPage.MadeWithThoughtBy"]);
				builder.AddContent(7, " ");
				builder.AddMarkupContent(8, "<a href=\"https://northwind-mindworks.example\" target=\"_blank\" class=\"text-link\">Northwind Mindworks</a>.");
				builder.CloseElement();
			}

			if (BackendPlatformInfo.IsDeku)
			{
				builder.OpenElement(9, "div");
				builder.AddAttribute(10, "class", "text-xs text-vapp-text-secondary");
				// The callback is created with this as receiver, so Blazor re-renders the
				// component after the click and the flipped _showDetails shows without an explicit
				// StateHasChanged.
				builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDetails));
				builder.AddContent(12, Localizer["AboutPage.Version"]);
				builder.AddContent(13, " ");
				builder.AddContent(14, BackendPlatformInfo.ApplicationVersion);
				builder.CloseElement();
			}
			else
			{
				builder.OpenElement(15, "div");
				builder.AddAttribute(16, "class", "text-xs text-vapp-text-secondary");
				builder.AddContent(17, Localizer["AboutPage.BuildTime"]);
				builder.AddContent(18, ": ");
				builder.AddContent(19, BuildDate);
				builder.AddContent(20, ". (");
				builder.AddContent(21, Environment);
				builder.AddContent(22, ")");
				builder.CloseElement();
			}

			if (BackendPlatformInfo.IsVulcan && _showDetails)
			{
				builder.OpenElement(23, "div");
				builder.AddAttribute(24, "class", "mt-1 text-xs text-vapp-text-secondary");
				builder.AddContent(25, Localizer["AboutPage.Started"]);
				builder.AddContent(26, ": ");
				builder.AddContent(27, StartDateTime);
				builder.AddContent(28, ". ");
				builder.AddContent(29, SinceStartup);
				builder.CloseElement();
			}
		}

		private void ToggleDetails()
		{
			_showDetails = !_showDetails;
		}

		private string BuildDate => $"{BackendPlatformInfo.BuildDate}";
		private string StartDateTime => $"{CoreConfiguration.StartTime}";
		private string SinceStartup
		{
			get
			{
				// Elapsed time is taken from DateTime.UtcNow, so the result is meaningful only if
				// StartTime is also UTC.
				var Duration = DateTime.UtcNow - CoreConfiguration.StartTime;
				// TotalDays is truncated by the int cast, and the remaining hours, minutes and
				// seconds are zero-padded. For example, 2 days, 3 h, 4 min and 5 s elapsed gives
				// "(2 <Days> 03:04:05)", while 1 day 23:59:59 still shows 1 day.
				return $"({(int)Duration.TotalDays:N0} {Localizer["AboutPage.Days"]} {Duration.Hours:00}:{Duration.Minutes:00}:{Duration.Seconds:00})";
			}
		}
		private string Environment
		{
			get
			{
				var Environment = System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
				// A missing or empty ASPNETCORE_ENVIRONMENT shows as "production". Any other value
				// is lowercased, so "Development" becomes "development".
				return !string.IsNullOrEmpty(Environment) ? Environment.ToLower() : "production";
			}
		}
	}
}
