/*
 * Shows a review prompt, records the prompt time and count through the rating service as soon as
 * it opens, and on request opens an app store page through the platform launcher.
 */
using Microsoft.AspNetCore.Components;
using Venus.Controls.Dialogs;

using WelreLio.Cloud.Core;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Sys;

using VulcanShared.Model;
using VulcanShared.Services;

namespace VulcanShared.Controls.Dialogs;
public partial class RequestReviewDialog
{
	private BaseDialog _baseDialog;

	public void Show()
	{
		_baseDialog.Show();
		// The update task is handed to EnableExceptionLogging with a tag and not awaited, so Show
		// returns at once.
		AppRatingService.UpdateLastPromptedTimeAndCountAsync().EnableExceptionLogging("RequestReviewDialog.Show");
	}

	public void Hide()
	{
		_baseDialog.Hide();
	}

	private Task<bool> RequestReviewAsync()
	{
		// Launch the most common app store link
		Microsoft.Maui.ApplicationModel.Launcher.OpenAsync("https://play.google.com/store/apps/details?id=com.welrelio.android")
			.EnableExceptionLogging("RequestReviewDialog.RequestReview");
		// Returns false without waiting for the launcher task, which is also left unawaited.
		return Task.FromResult(false);
	}

	#region DI

	[Inject]
	private AppRatingService AppRatingService { get; set; }

	[Inject]
	private BrainIconManager BrainIconManager { get; set; }

	[Inject]
	private BrainProvider BrainProvider { get; set; }

	[Inject]
	private IDependencyResolver DependencyResolver { get; set; }

	[Inject]
	private ILocalizer Localizer { get; set; }

	[Inject]
	private NavigationManager NavigationManager { get; set; }

	[Inject]
	private IUserManager UserManager { get; set; }
	[Inject]
	private VulcanClientInfo ClientInfo { get; set; }

	#endregion
}
