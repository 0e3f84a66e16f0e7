using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Venus;
using VulcanShared.Model;
using VulcanShared.Services;
using WelreLio.Sys;

namespace VulcanShared.Controls.Dialogs.Settings;

/// <summary>
/// The settings dialog's account page: the signed-in account and the account dialogs (two-factor
/// authentication, e-mail address, subscriptions and licences, offline activation), which the page
/// container can also open directly.
/// </summary>
public class UserAccountSettingsWidget : VenusComponentBase
{
	[Inject] private VulcanClientInfo ClientInfo { get; set; }
	[Inject] private ILocalizer Localizer { get; set; }
	[Inject] private IServiceProvider DI { get; set; }

	private TwoFactorAuthInfoDialog _twoFactorAuthInfoDialog;
	private ChangeEmailDialog _changeEmailDialog;
	private SubscriptionManagementDialog _subscriptionManagementDialog;

	/// <summary>
	/// The host's offline activation dialog asks for the key itself, so the key is not passed on.
	/// </summary>
	public void ShowOfflineActivationDialog(string offlineActivationKey) =>
		DI.GetService<IOfflineActivationDialogProvider>()?.ShowOfflineActivationDialog();

	public void ShowTwoFactorAuthInfo() => _twoFactorAuthInfoDialog?.Show();

	public void ShowChangeEmailAddressDialog() => _changeEmailDialog?.Show();

	public void ShowSubscriptionManagementDialog() => _subscriptionManagementDialog?.Show();

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "flex flex-col gap-3 items-start");
		builder.OpenComponent<AccountInfoWidget>(2);
		builder.AddComponentParameter(3, "Account", ClientInfo.Account);
		builder.CloseComponent();
		AddButton(builder, 4, "ChangeEmailAddressDialog.Title", ShowChangeEmailAddressDialog);
		AddButton(builder, 9, "TwoFactorAuthInfoDialog.Title", ShowTwoFactorAuthInfo);
		// The subscriptions dialog reads licence groups from the cloud server's own licence store.
		if (DI.GetService<WelreLio.Cloud.UserManagement.Vulcan.LicenseManager>() != null)
			AddButton(builder, 14, "SubscriptionManagementDialog.Title", ShowSubscriptionManagementDialog);
		if (DI.GetService<IOfflineActivationDialogProvider>() != null)
			AddButton(builder, 19, "UserAccountSettingsWidget.OfflineActivation", () => ShowOfflineActivationDialog(null));
		builder.CloseElement();

		builder.OpenComponent<TwoFactorAuthInfoDialog>(30);
		builder.AddComponentReferenceCapture(31, c => _twoFactorAuthInfoDialog = (TwoFactorAuthInfoDialog)c);
		builder.CloseComponent();
		builder.OpenComponent<ChangeEmailDialog>(32);
		builder.AddComponentReferenceCapture(33, c => _changeEmailDialog = (ChangeEmailDialog)c);
		builder.CloseComponent();
		if (ClientInfo.Account != null)
		{
			builder.OpenComponent<SubscriptionManagementDialog>(34);
			builder.AddComponentParameter(35, "Account", ClientInfo.Account);
			builder.AddComponentReferenceCapture(36, c => _subscriptionManagementDialog = (SubscriptionManagementDialog)c);
			builder.CloseComponent();
		}
	}

	private void AddButton(RenderTreeBuilder builder, int sequence, string labelKey, Action onClick)
	{
		builder.OpenElement(sequence, "button");
		builder.AddAttribute(sequence + 1, "type", "button");
		builder.AddAttribute(sequence + 2, "class", "btn-quiet");
		builder.AddAttribute(sequence + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
		builder.AddContent(sequence + 4, Localizer[labelKey]);
		builder.CloseElement();
	}
}
