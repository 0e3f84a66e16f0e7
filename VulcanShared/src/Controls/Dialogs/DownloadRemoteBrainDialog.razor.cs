/*
 * Backs a brain-download confirmation dialog: Show stores the brain and callback, re-renders and
 * opens the base dialog; Cancel only closes it, and SubmitAsync closes it and then awaits the
 * callback.
 */
using Microsoft.AspNetCore.Components;
using WelreLio.Client;
using WelreLio.Sys;
using Venus.Controls.Dialogs;
using VulcanShared.Model;

// ReSharper disable once CheckNamespace
namespace VulcanShared.Controls.Dialogs
{
	public partial class DownloadRemoteBrainDialog : ComponentBase
	{
		private BaseDialog _baseDialog;

		private ExtendedBrainInfo _brain;

		#region Injected Services

		[Inject]
		private BrainIconManager BrainIconManager { get; set; }

		[Inject]
		private ILocalizer Localizer { get; set; }

		#endregion

		private Func<Task> _onDownloadAsync;

		public void Show(ExtendedBrainInfo brain, Func<Task> onDownloadAsync)
		{
			_brain = brain;
			_onDownloadAsync = onDownloadAsync;

			InvokeAsync(StateHasChanged);
			_baseDialog.Show();
		}

		public void Hide()
		{
			_baseDialog.Hide();
		}

		private void Cancel()
		{
			Hide();
		}

		private async Task<bool> SubmitAsync()
		{
			// The dialog closes first, so it is gone while the callback runs; the result is true
			// even when no callback was set.
			Hide();
			if (_onDownloadAsync != null)
			{
				await _onDownloadAsync.Invoke();
			}
			return true;
		}
	}
}
