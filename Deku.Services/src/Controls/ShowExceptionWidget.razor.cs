/*
 * Backs an error panel for a given exception. It toggles details, copies the exception text to the
 * clipboard through JavaScript, reloads the root page and sends an error report. Reloading goes
 * through the window tab manager when one exists and otherwise forces a full navigation. The
 * submitting and submitted flags drive what the markup shows while a report is sent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System;
using System.Threading.Tasks;
using Venus;
using WelreLio.Client;

namespace Deku.Services.Controls;

public partial class ShowExceptionWidget : VenusComponentBase
{
	private bool _showDetails;
	private bool _copied;

	[Parameter] public string Title { get; set; } = "Something went wrong.";
	[Parameter] public Exception Exception { get; set; }
	[Parameter] public bool ShowLinkToHome { get; set; } = false;

	[Inject] private IJSRuntime JSRuntime { get; set; } = default!;
	[Inject] private IWindowTabManagerAccessor WindowTabManagerAccessor { get; set; } = default!;
	[Inject] private DekuStateManager DekuStateManager { get; set; } = default!;
	[Inject] private DiagnosticsManager DiagnosticsManager { get; set; } = default!;
	[Inject] private NavigationManager NavigationManager { get; set; } = default!;

	public bool ErrorReportSubmitting { get; set; } = false;
	public bool ErrorReportSubmitted { get; set; } = false;
	public string UserDescription { get; set; } = "";

	private void ToggleDetails()
	{
		_showDetails = !_showDetails;
	}

	private async Task CopyErrorAsync()
	{
		if (Exception is null) return;
		try
		{
			// If the clipboard write throws, the error is ignored and the copied flag is never
			// set. After a successful write the flag shows for two seconds, then resets.
			await JSRuntime.InvokeVoidAsync("navigator.clipboard.writeText", Exception.ToString());
			_copied = true;
			StateHasChanged();
			await Task.Delay(2000);
			_copied = false;
			StateHasChanged();
		}
		catch { }
	}

	private async Task ReloadAsync()
	{
		var tabManager = this.WindowTabManagerAccessor.WindowTabManager;
		if (tabManager is not null)
			await tabManager.NavigateAndUpdateTabsAsync("/", true, true, false);
		else
			NavigationManager.NavigateTo("/", true);
	}

	private async Task SendReportAsync()
	{
		this.ErrorReportSubmitting = true;
		this.StateHasChanged();
		await Task.Delay(100);

		// Passes the last user id from app state and the user's own description. The submitted
		// flag is set only after this send completes.
		await DiagnosticsManager.SendErrorReportAsync(
			Exception,
			this.DekuStateManager.AppStateSettings.LastUserId,
			"ExceptionWidget",
			false,
			this.UserDescription);

		this.ErrorReportSubmitted = true;
		this.StateHasChanged();
	}
}
