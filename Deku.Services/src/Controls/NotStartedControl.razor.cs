/*
 * Lets the user retry app startup, with a busy flag shown while the attempt runs, or open a
 * download page through an optional URL opener service.
 */
namespace Deku.Services.Controls;

using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Sys;
using VulcanShared.Services;

public partial class NotStartedControl
{
	private bool IsStartingAfterFix { get; set; }

	[Inject] private ILocalizer Localizer { get; set; } = null!;
	[Inject] private IServiceProvider ServiceProvider { get; set; } = null!;
	[Inject] private CoreConfiguration CoreConfiguration { get; set; } = null!;
	[Inject] private IAppStartup Startup { get; set; } = null!;

	/// <summary>
	/// Sets the flag and re-renders, then yields briefly so that render can happen before starting.
	/// The flag is cleared only when StartAsync reports failure, so after a successful start it
	/// stays set.
	/// </summary>
	private async Task TryStarting()
	{
		IsStartingAfterFix = true;
		StateHasChanged();

		await Task.Delay(100);

		if (!await this.Startup.StartAsync())
		{
			IsStartingAfterFix = false;
			StateHasChanged();
		}
	}

	private async Task UpdateNow()
	{
		// GetService returns null when no opener is registered, and then nothing happens.
		var urlOpener = this.ServiceProvider.GetService<IUrlOpener>();
		if (urlOpener is not null)
			await urlOpener.OpenUrlAsync("https://www.vendor.example/download", false);
	}
}
