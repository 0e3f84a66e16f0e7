/*
 * Lists the user sessions with recent real activity, newest activity first, reloading them on each
 * open and setting a loading flag, with a re-render, around each fetch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelreLio.Cloud.Core;
using Venus.Controls.Dialogs;

namespace VulcanShared.Controls.Dialogs;

public partial class SessionsDialog
{
	private BaseDialog _baseDialog = null!;
	private bool _isLoading = true;
	private List<WelreLio.Cloud.Core.Model.UserSession> _userSessions = [];

	public async Task ShowAsync ()
	{
		_baseDialog.Show();
		await RefreshAsync();
	}

	private async Task RefreshAsync ()
	{
		_isLoading = true;
		await InvokeAsync (StateHasChanged);

		// The delay starts before the fetch, so the loading state stays up for at least 0.125
		// seconds even when the cache answers at once.
		var delayTask = Task.Delay (TimeSpan.FromSeconds (0.125));

		var sessions = await UserSessionCache.GetAllSessionsAsync();

		_userSessions = sessions.Where (s => s.LastRealActivity + WelreLio.Cloud.UserManagement.Vulcan.VulcanUserManager.TimeToCountConcurrentUserAsActive > DateTime.UtcNow).OrderByDescending (s => s.LastActivity).ToList();

		if (!delayTask.IsCompleted)
			await delayTask;

		_isLoading = false;
		await InvokeAsync (StateHasChanged);
	}
}
