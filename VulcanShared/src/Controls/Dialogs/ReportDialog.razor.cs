/*
 * Shows a base dialog and, from the first Show on, hides it whenever the app navigates. The flag
 * keeps the LocationChanged handler attached at most once and lets Dispose detach it only if
 * attached.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using WelreLio.Client;
using WelreLio.Sys;
using Venus.Controls.Dialogs;

namespace VulcanShared.Controls.Dialogs;
public partial class ReportDialog : IDisposable
{
	private BaseDialog _baseDialog;
	private bool _isSubscribed = false;

	[CascadingParameter]
	public IInteractionContext InteractionContext { get; set; }

	public bool IsShowing => _baseDialog?.IsShowing ?? false;

	public void Show()
	{
		if(!_isSubscribed)
		{
			NavigationManager.LocationChanged += OnLocationChanged;
			_isSubscribed = true;
		}

		_baseDialog?.Show();
	}

	public void Hide()
	{
		_baseDialog?.Hide();
	}

	/// <summary>
	/// Hide is routed through InvokeAsync so it runs on the component's dispatcher, whatever thread
	/// raises the event.
	/// </summary>
	private void OnLocationChanged(object sender, LocationChangedEventArgs e)
	{
		// Hide dialog when navigation occurs (e.g., back button)
		InvokeAsync(Hide);
	}

	public void Dispose()
	{
		if(_isSubscribed)
		{
			NavigationManager.LocationChanged -= OnLocationChanged;
			_isSubscribed = false;
		}
	}

	#region DI

	[Inject]
	private NavigationManager NavigationManager { get; set; }

	[Inject]
	private ILocalizer Localizer { get; set; }

	#endregion
}
