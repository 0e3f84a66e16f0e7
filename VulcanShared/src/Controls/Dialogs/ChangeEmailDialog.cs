/*
 * Blazor component that asks the signed-in user for a new email address through a
 * SimpleTextInputDialog. The input must pass Utils.IsEmail before it can be submitted. On submit,
 * the trimmed address goes to the user manager to request a verification link. The dialog is then
 * hidden and the outcome is reported by an alert, and on success also through OnEmailSent.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Client;
using WelreLio.Core.Response;
using WelreLio.Sys;
using Venus;
using Venus.Controls.Dialogs;
using WelreLio.Cloud.Core;
using VulcanShared.Model;

namespace VulcanShared.Controls.Dialogs
{
	public class ChangeEmailDialog : ComponentBase
	{
		#region Injected Properties

		[Inject]
		private ILocalizer Localizer { get; set; }
		[Inject]
		private VenusSession VenusSession { get; set; }
		[Inject]
		private IUserManager UserManager { get; set; }
		[Inject]
		private VulcanClientInfo ClientInfo { get; set; }

		#endregion
		#region UI Components

		private SimpleTextInputDialog dialog;

		#endregion

		#region UI Builders

		protected override void BuildRenderTree(RenderTreeBuilder __builder)
		{
			__builder.OpenComponent<SimpleTextInputDialog>(0);
			__builder.AddComponentParameter(1, "Title", Localizer["ChangeEmailAddressDialog.Title"]);
			__builder.AddComponentParameter(2, "Placeholder", Localizer["ChangeEmailAddressDialog.Placeholder"]);
			__builder.AddComponentParameter(3, "AutoCapitalizeValue", "off");
			__builder.AddComponentParameter(4, "AutoCorrectValue", "off");
			__builder.AddComponentParameter(5, "InputMode", "email");
			__builder.AddComponentParameter(6, "OnSubmitAsync", new System.Func<string, System.Threading.Tasks.Task>(ChangeEmailAddressAsync));
			// Checks the raw text as typed; trimming happens only later, in
			// ChangeEmailAddressAsync.
			__builder.AddComponentParameter(7, "CheckForValidInputCallback", new System.Func<string, bool>(
				(address) =>
				{
					return WelreLio.Sys.Utils.IsEmail(address);
				}
			));
			__builder.AddComponentParameter(8, "Description", Localizer["ChangeEmailAddressDialog.Description"]);
			__builder.AddComponentReferenceCapture(9, (__value) => dialog = (SimpleTextInputDialog)__value);
			__builder.CloseComponent();
		}

		#endregion
		
		#region Callbacks

		[Parameter]
		public System.Action<string> OnEmailSent { get; set; }

		#endregion

		#region Show Method

		public void Show()
		{
			// Guid.Empty means ClientInfo holds no user id, so the dialog is not opened and no
			// request can be sent for an empty id.
			if (ClientInfo.UserId == Guid.Empty)
			{
				return;
			}
			else
			{
				dialog.Show();
			}
		}

		#endregion

		#region Dialog

		private async Task ChangeEmailAddressAsync(string emailAddress)
		{
			emailAddress = emailAddress.Trim();

			var resp = await UserManager.SendVerificationLinkForEmailAddressChangeAsync(ClientInfo.UserId, emailAddress);

			// Hidden whatever the response, before any alert is shown.
			dialog.Hide();

			if (resp.IsSuccess())
			{
				// Runs only on success, with the trimmed address, and before the confirmation
				// alert.
				OnEmailSent?.Invoke(emailAddress);
				VenusSession.DisplayAlert(Localizer.Format("UserAlert.EmailSentConfirmation", emailAddress));
			}
			else
			{
				// Only the first entry of resp.Errors goes into the failure message.
				VenusSession.DisplayAlert(Localizer.Format("UserAlert.EmailSendUnsuccessful", emailAddress, resp.Errors[0]));
			}
		}

		#endregion
	}
}
