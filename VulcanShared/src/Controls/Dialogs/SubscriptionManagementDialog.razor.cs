/*
 * Holds the Account parameter for its markup and opens the underlying base dialog through Show.
 */
using Microsoft.AspNetCore.Components;
using WelreLio.Cloud.Core;
using WelreLio.Client.Model;

namespace VulcanShared.Controls.Dialogs;

public partial class SubscriptionManagementDialog
{
	private Venus.Controls.Dialogs.BaseDialog _baseDialog = null!;

	[Parameter]
	public Account Account { get; set; } = null!;

	public void Show ()
		=> _baseDialog.Show();
}
