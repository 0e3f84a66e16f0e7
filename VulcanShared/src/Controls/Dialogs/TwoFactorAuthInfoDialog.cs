/*
 * Renders, through hand-built render-tree calls, a dialog that reports whether the signed-in
 * account has authenticator sign-in on and offers buttons to set it up, renew its key or turn it
 * off. The on/off state is not stored here but read from ClientInfo.Account on each render.
 * Enabling and renewing both hand off to a TwoFactorAuthDialog rendered beside the base dialog.
 * Disabling goes through a confirmation alert to DisableTwoFactorAuthAsync, which clears the
 * secret, hides the dialog, reloads the account and sends a notice email. Show and Hide need a
 * prior render, because both dialog references are captured during rendering.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Cloud.Core;
using WelreLio.Sys;
using TwoFactorAuthNet;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;
using VulcanShared.Model;
using VulcanShared.Pages;

namespace VulcanShared.Controls.Dialogs
{
	/// <summary>
	/// Shows whether authenticator sign-in is on and offers to enable, renew or disable it.
	/// </summary>
	public class TwoFactorAuthInfoDialog : ComponentBase
	{
		/// <summary>
		/// Used here only for its VenusSession, through which the confirmation and result alerts
		/// are shown.
		/// </summary>
		[Inject] VulcanInteractionManager InteractionManager { get; set; }
		[Inject] TwoFactorAuth TwoFactorAuth { get; set; }
		[Inject] private ILocalizer Localizer { get; set; }
		[Inject] private VenusSession VenusSession { get; set; }
		[Inject] private IUserManager UserManager { get; set; }
		[Inject] private VulcanClientInfo ClientInfo { get; set; }

		/// <summary>
		/// Both fields are set by the reference captures in BuildRenderTree and stay null until the
		/// first render, so Show, Hide and the button handlers assume the component has rendered
		/// once.
		/// </summary>
		private BaseDialog _baseDialog;
		private TwoFactorAuthDialog _twoFactorAuthDialog;

		/// <summary>
		/// An account that is not loaded counts as off: a null Account yields false, so the enable
		/// path is shown.
		/// </summary>
		private bool Is2faEnabled => ClientInfo.Account?.UseTwoFactorAuthentication ?? false;

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// Sequence numbers are fixed literals, one per source position, which render diffing
			// relies on; each branch has its own range so enabled and disabled markup never share
			// numbers. New elements need new unique literals, not computed ones.
			builder.OpenComponent<BaseDialog>(0);
			builder.AddComponentParameter(1, "Title", Localizer["TwoFactorAuthInfoDialog.Title"]);
			builder.AddComponentParameter(2, "ShowCloseDialogButton", true);
			builder.AddComponentParameter(3, "Settings", new BaseDialog.DialogSettings { IsFullPageWidthWhenNarrow = true, IsDraggable = true, PersistDialog = true });
			builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
			{
				content.OpenElement(5, "div");
				content.AddAttribute(6, "class", "flex flex-col gap-4 place-items-center max-w-[400px] mx-auto");
				// Is2faEnabled reads the cached account on each render, so the text and buttons
				// reflect whatever the last RefreshAccount loaded.
				if (Is2faEnabled)
				{
					content.OpenElement(7, "div");
					content.AddAttribute(8, "class", "text-vapp-accent-success");
					content.AddMarkupContent(9, "<i class=\"fas fa-check-circle\"></i> ");
					content.AddContent(10, Localizer["TwoFactorAuthInfoDialog.EnabledMessage"]);
					content.CloseElement();
				}
				else
				{
					content.OpenElement(11, "div");
					content.AddMarkupContent(12, "<i class=\"fas fa-xmark-circle\"></i> ");
					content.AddContent(13, Localizer["TwoFactorAuthInfoDialog.DisabledMessage"]);
					content.CloseElement();
				}
				// Bordered info box: the warning and app hint (off only), the description, the
				// mobile notice and the learn-more link, all closed together at the third
				// CloseElement below.
				content.OpenElement(14, "div");
				content.AddAttribute(15, "class", "flex flex-col gap-4 border p-2 rounded-md border-vapp-border");
				if (!Is2faEnabled)
				{
					content.OpenElement(16, "div");
					content.AddAttribute(17, "class", "text-vapp-accent-danger");
					content.AddContent(18, Localizer["TwoFactorAuthInfoDialog.Warning"]);
					content.CloseElement();
					content.AddMarkupContent(19, "\n\t\t\t\t");
					content.OpenElement(20, "div");
					content.AddContent(21, Localizer["TwoFactorAuthInfoDialog.AuthenticatorApp"]);
					content.CloseElement();
				}
				content.OpenElement(22, "div");
				content.AddContent(23, Localizer["TwoFactorAuthInfoDialog.Description"]);
				content.CloseElement();
				content.AddMarkupContent(24, "\n\n\t\t\t");
				content.OpenElement(25, "div");
				content.AddAttribute(26, "class", "border p-4 rounded-md border-vapp-border text-sm");
				content.AddContent(27, Localizer["TwoFactorAuthInfoDialog.MobileNotice"]);
				content.CloseElement();
				content.AddMarkupContent(28, "\n\n\t\t\t");
				content.OpenElement(29, "div");
				content.AddAttribute(30, "class", "btn w-fit mx-auto");
				content.OpenElement(31, "a");
				content.AddAttribute(32, "href", "https://vendor.example/docs/two-factor-auth");
				content.AddAttribute(33, "target", "_blank");
				content.AddContent(34, Localizer["TwoFactorAuthInfoDialog.LearnMore"]);
				content.CloseElement();
				content.CloseElement();
				content.CloseElement();
				// With sign-in on, two buttons appear (renew and disable); with it off, only
				// enable. Renew and enable call the same handler.
				if (Is2faEnabled)
				{
					content.OpenElement(35, "div");
					content.AddAttribute(36, "class", "btn mt-2");
					// Renewing and enabling open the same setup dialog; it tells the two apart by
					// the account state when the code is verified.
					content.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => ShowConfigureTwoFactorAutoDialog()));
					content.AddContent(38, Localizer["TwoFactorAuthInfoDialog.SetNewSecretKey"]);
					content.CloseElement();
					content.AddMarkupContent(39, "\n\t\t\t");
					content.OpenElement(40, "div");
					content.AddAttribute(41, "class", "btn-quiet mt-2");
					content.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => ConfirmDisableTwoFactorAuth()));
					content.AddContent(43, Localizer["TwoFactorAuthInfoDialog.DisableTwoFactorAuth"]);
					content.CloseElement();
				}
				else
				{
					content.OpenElement(44, "div");
					content.AddAttribute(45, "class", "btn mt-2");
					content.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => ShowConfigureTwoFactorAutoDialog()));
					content.AddContent(47, Localizer["TwoFactorAuthInfoDialog.EnableTwoFactorAuth"]);
					content.CloseElement();
				}
				content.CloseElement();
			}));
			// The capture is attached to the BaseDialog component itself, so _baseDialog is the
			// instance Show and Hide act on.
			builder.AddComponentReferenceCapture(48, value => _baseDialog = (BaseDialog)value);
			builder.CloseComponent();
			builder.AddMarkupContent(49, "\n\n");
			// Rendered as a sibling of the base dialog rather than inside its content, so it is
			// present whatever Is2faEnabled says and is not tied to this dialog's content.
			builder.OpenComponent<TwoFactorAuthDialog>(50);
			builder.AddComponentReferenceCapture(51, value => _twoFactorAuthDialog = (TwoFactorAuthDialog)value);
			builder.CloseComponent();
		}

		/// <summary>
		/// The setup dialog is opened before this one hides, so its Reset runs while the account
		/// state is still current.
		/// </summary>
		private void ShowConfigureTwoFactorAutoDialog()
		{
			_twoFactorAuthDialog.Show();
			Hide();
		}

		/// <summary>
		/// Nothing is changed until the user picks Disable in the alert.
		/// </summary>
		private void ConfirmDisableTwoFactorAuth()
		{
			// The callbacks pair with the actions by index: Disable runs
			// DisableTwoFactorAuthAsync, and the null leaves Cancel to just dismiss.
			InteractionManager.VenusSession.DisplayAlert(Localizer["TwoFactorAuthInfoDialog.ConfirmDisable"],
			                                             buttons: new string[2] { Localizer["Button.Disable"], Localizer["Button.Cancel"] },
			                                             actions: new Func<Task>[2] { DisableTwoFactorAuthAsync, null });
		}

		/// <summary>
		/// Has no await, so every step runs synchronously when the alert invokes it and the
		/// returned task is already complete.
		/// </summary>
		private async Task DisableTwoFactorAuthAsync()
		{
			// A null secret is what turns two-factor sign-in off.
			UserManager.SetUserTwoFactorAuthSecret(ClientInfo.UserId, null);
			Hide();
			// The alert is shown right after hiding, so the result message replaces the dialog on
			// screen.
			InteractionManager.VenusSession.DisplayAlert(Localizer["TwoFactorAuthInfoDialog.TwoFactorAuthDisabled"]);
			// The refresh must run before the email so the account, and Is2faEnabled on the next
			// render, reflect the change.
			ClientInfo.RefreshAccount();
			// The address is taken from the account just reloaded, not from an earlier copy.
			UserManager.SendTwoFactorAuthDisabledEmail(ClientInfo.Account.EmailAddress);
		}

		////////////////////////////////////////////////////////////////////////////
		// Public methods
		////////////////////////////////////////////////////////////////////////////
		#region Public methods
		public void Show()
		{
			// Forwards to the captured BaseDialog; calling it before the first render finds
			// _baseDialog still null.
			_baseDialog.Show();
		}

		public void Hide()
		{
			// Used by both action handlers as well as by callers outside the component.
			_baseDialog.Hide();
		}
		#endregion
	}
}
