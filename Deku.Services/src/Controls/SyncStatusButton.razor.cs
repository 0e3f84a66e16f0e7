/*
 * Toolbar button that reloads the sync-status widget when its menu opens and rerenders when the
 * language changes. The language subscription is added in OnInitialized and removed in Dispose.
 */
using Microsoft.AspNetCore.Components;
using WelreLio.Client;
using WelreLio.Sys;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages.BrainView;

namespace Deku.Services.Controls;

public partial class SyncStatusButton : ComponentBase, IDisposable
{
	[CascadingParameter]
	public BrainPage? CascadedBrainPage { get; set; }
	[Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
	[Inject] private BrainPageLocator BrainPageLocator { get; set; } = null!;
	[Inject] private ILocalizer Localizer { get; set; } = null!;

	private Venus.Controls.MenuControl? _syncStatusMenuControl;
	private BrainSyncStatusWidget? _brainSyncStatusWidget;


	/// <summary>
	/// Prefers the cascaded page's brain, falls back to the locator's current page, and is null
	/// when neither has one.
	/// </summary>
	private ExtendedBrainInfo? Brain => CascadedBrainPage?.Brain ?? BrainPageLocator.Current?.Brain;

	private void SyncMenuOpenedHandler()
	{
		// The load runs on a background task and is not awaited, so opening the menu is not held
		// up; the task goes to EnableExceptionLogging instead.
		Task.Run(async () =>
		{
			if (_brainSyncStatusWidget != null)
			{
				await _brainSyncStatusWidget.LoadSyncStatusAsync();
			}
		}).EnableExceptionLogging();
	}

	protected override void OnInitialized()
	{
		ClientInfo.LanguageChanged += OnLanguageChanged;
	}

	private void OnLanguageChanged(object? sender, EventArgs e)
	{
		// The rerender is routed through InvokeAsync so it runs on the component's dispatcher.
		InvokeAsync(StateHasChanged);
	}

	public void Dispose()
	{
		ClientInfo.LanguageChanged -= OnLanguageChanged;
	}
}
