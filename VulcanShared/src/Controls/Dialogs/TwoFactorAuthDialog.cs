/*
 * Runs the setup of time-based one-time-password two-factor authentication for the signed-in
 * account. Show calls Reset to make a fresh 160-bit secret and a PNG QR code as a data URI, then
 * opens the dialog. The user can reveal the secret as text and types a six-character code.
 * VerifyCodeAndSave checks the code against the secret, stores the secret through IUserManager and
 * refreshes the account. It then passes the secret and QR image to TwoFactorAuthVerifiedDialog,
 * hides itself and sends either an enabled or an updated email.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Cloud.Core;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using TwoFactorAuthNet;
using Venus;
using Venus.Controls.Dialogs;
using Venus.Controls;
using QRCoder;
using VulcanShared.Model;
using VulcanShared.Pages;
using Venus.Services;

namespace VulcanShared.Controls.Dialogs
{
	public class TwoFactorAuthDialog : ComponentBase
	{
		[Inject] VulcanInteractionManager InteractionManager { get; set; }
		[Inject] TwoFactorAuth TwoFactorAuth { get; set; }
		[Inject] private ILocalizer Localizer { get; set; }
		[Inject] private VenusSession VenusSession { get; set; }
		[Inject] private IUserManager UserManager { get; set; }
		[Inject] private VulcanClientInfo ClientInfo { get; set; }

		private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.Dialogs.TwoFactorAuthDialog");

		private BaseDialog _baseDialog;
		private TwoFactorAuthVerifiedDialog _twoFactorAuthVerifiedDialog;

		/// <summary>
		/// Backing field for TotpCode; writing through the property keeps IsTotpCodeValid in step,
		/// and that flag drives both the disabled button style and the early return in
		/// VerifyCodeAndSave.
		/// </summary>
		private string _totpCode;
		private string TotpCode
		{
			get { return _totpCode; }
			set
			{
				_totpCode = value;
				// Only the length is checked: "123456" passes while "12345" and "1234567" fail,
				// and six letters also pass here, leaving VerifyCode to reject them.
				IsTotpCodeValid = !string.IsNullOrEmpty(_totpCode) && _totpCode.Length == 6;
			}
		}

		private string _secretKey;
		private string _qrCodeImageSrc;
		private bool _isShowingSecret;
		private string ShowSecretButtonLabel => !_isShowingSecret ? Localizer["Button.Show"] : Localizer["Button.Hide"];

		/// <summary>
		/// Null before any attempt (Reset sets it so), false after a failed attempt, which renders
		/// the error line, and true after success.
		/// </summary>
		private bool? _isTotpCodeVerified;

		/// <summary>
		/// A missing account counts as not enabled.
		/// </summary>
		private bool Is2faEnabled => ClientInfo.Account?.UseTwoFactorAuthentication ?? false;

		private bool IsTotpCodeValid { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<BaseDialog>(0);
			builder.AddComponentParameter(1, "Title", Localizer["TwoFactorAuthDialog.Title"]);
			builder.AddComponentParameter(2, "ShowCloseDialogButton", true);
			builder.AddComponentParameter(3, "Settings", new BaseDialog.DialogSettings { IsFullPageWidthWhenNarrow = true, IsDraggable = true, PersistDialog = true });
			builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
			{
				content.OpenElement(5, "div");
				content.AddAttribute(6, "class", "flex flex-col gap-4 place-items-center max-w-[400px] mx-auto");
				// The QR code, secret text and reveal button appear only when Reset produced a
				// secret; the code entry field is rendered either way.
				if (!string.IsNullOrEmpty(_secretKey))
				{
					content.OpenElement(7, "p");
					content.AddContent(8, Localizer["TwoFactorAuthDialog.ScanQrCode"]);
					content.CloseElement();
					content.OpenElement(9, "p");
					content.OpenElement(10, "img");
					content.AddAttribute(11, "style", "background: #ffffff; padding: 5px;");
					content.AddAttribute(12, "src", _qrCodeImageSrc);
					content.CloseElement();
					content.CloseElement();
					content.OpenElement(13, "p");
					content.AddAttribute(14, "class", "text-sm");
					content.AddContent(15, Localizer["TwoFactorAuthDialog.UnableToScanQrCode"]);
					content.CloseElement();
					content.OpenElement(16, "div");
					content.AddAttribute(17, "class", "flex flex-row place-items-center gap-2");
					content.OpenElement(18, "div");
					content.AddAttribute(19, "class", "text-sm");
					content.AddContent(20, Localizer["TwoFactorAuthDialog.SecretKey"]);
					content.AddContent(21, " ");
					// The label stays visible but the secret itself is blank until the user
					// toggles it.
					content.AddContent(22, _isShowingSecret ? _secretKey : "");
					content.CloseElement();
					content.AddMarkupContent(23, "\n\t\t\t\t");
					content.OpenComponent<CompactButton>(24);
					content.AddComponentParameter(25, "Label", ShowSecretButtonLabel);
					content.AddComponentParameter(26, "ShowLabel", true);
					content.AddComponentParameter(27, "ShowOutline", true);
					content.AddComponentParameter(28, "OnClickCallback", EventCallback.Factory.Create(this, ToggleShowSecret));
					content.CloseComponent();
					content.CloseElement();
				}
				content.OpenElement(29, "div");
				content.AddAttribute(30, "class", "flex flex-col gap-2 mt-4");
				content.OpenElement(31, "div");
				content.AddContent(32, Localizer["TwoFactorAuthDialog.EnterTheCode"]);
				content.CloseElement();
				content.AddMarkupContent(33, "\n\t\t\t");
				content.OpenElement(34, "input");
				content.AddAttribute(35, "class", "text-input");
				content.AddAttribute(36, "type", "text");
				content.AddAttribute(37, "placeholder", "XXXXXX");
				content.AddAttribute(38, "spellcheck", "false");
				content.AddAttribute(39, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleOnKeyDown));
				content.AddAttribute(40, "value", BindConverter.FormatValue(TotpCode));
				// Binding on oninput updates TotpCode, and with it IsTotpCodeValid, on every
				// keystroke, so the button loses its disabled style as soon as the sixth character
				// is typed; SetUpdatesAttributeName tells the renderer the browser changes the
				// value attribute.
				content.AddAttribute(41, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => TotpCode = value, TotpCode));
				content.SetUpdatesAttributeName("value");
				content.CloseElement();
				if (_isTotpCodeVerified == false)
				{
					content.OpenElement(42, "div");
					content.AddAttribute(43, "class", "text-sm text-vapp-accent-danger");
					content.AddContent(44, Localizer["TwoFactorAuthDialog.CodeVerificationFailed"]);
					content.CloseElement();
				}
				content.OpenElement(45, "div");
				// The disabled class is only styling and the click handler stays attached, so
				// VerifyCodeAndSave repeats the validity check.
				content.AddAttribute(46, "class", "btn " + (!IsTotpCodeValid ? "disabled" : "") + " mt-2");
				content.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => VerifyCodeAndSave()));
				content.AddContent(48, Localizer["TwoFactorAuthDialog.VerifyAndSave"]);
				content.CloseElement();
				content.CloseElement();
				content.CloseElement();
			}));
			builder.AddComponentReferenceCapture(49, value => _baseDialog = (BaseDialog)value);
			builder.CloseComponent();
			// The verified dialog is rendered as a sibling of BaseDialog rather than inside its
			// child content.
			builder.AddMarkupContent(50, "\n\n");
			builder.OpenComponent<TwoFactorAuthVerifiedDialog>(51);
			builder.AddComponentReferenceCapture(52, value => _twoFactorAuthVerifiedDialog = (TwoFactorAuthVerifiedDialog)value);
			builder.CloseComponent();
		}

		/// <summary>
		/// On any exception from secret or QR generation, clears both values, logs the error and
		/// returns false, and Show then shows an alert instead of the dialog.
		/// </summary>
		private bool Reset()
		{
			TotpCode = "";
			_isTotpCodeVerified = null;
			_isShowingSecret = false;

			try
			{
				// A new secret is made on every Show, so a QR code scanned during an earlier
				// opening that was never verified no longer matches.
				_secretKey = TwoFactorAuth.CreateSecret(160);
				if (ClientInfo.Account is not null && !string.IsNullOrEmpty(_secretKey))
				{
					// The account username becomes the label in the QR text, and the image is
					// drawn at 4 pixels per module.
					_qrCodeImageSrc = GetQrCodeImageAsDataUri(ClientInfo.Account.Username, _secretKey, 4);
				}
			}
			catch (Exception ex)
			{
				_secretKey = null;
				_qrCodeImageSrc = null;
				logger.Error($"Failed to create secret key and/or QR code for two-factor authentication. \nException:{ex}");
				return false;
			}

			return true;
		}

		public string GetQrCodeImageAsDataUri(string label, string secret, int pixelsPerModule)
		{
			string dataUri = TwoFactorAuth.GetQrText(label, secret);
			// pixelsPerModule sets the PNG scale: with 4, each QR module is drawn as a 4 by 4
			// pixel square.
			byte[] qrCodeImage = GetQrCodeImage(dataUri, pixelsPerModule);
			return "data:image/png;base64," + Convert.ToBase64String(qrCodeImage);
		}

		private byte[] GetQrCodeImage(string getQrText, int pixelsPerModule)
		{
			using (var qrGenerator = new QRCodeGenerator())
			using (var qrCodeData = qrGenerator.CreateQrCode(getQrText, QRCodeGenerator.ECCLevel.Q))
			using (var qrCode = new PngByteQRCode(qrCodeData))
			return qrCode.GetGraphic(pixelsPerModule);
		}

		private Task ToggleShowSecret()
		{
			_isShowingSecret = !_isShowingSecret;
			StateHasChanged();
			return Task.CompletedTask;
		}

		private async Task HandleOnKeyDown(KeyboardEventArgs e)
		{
			if (e.Key == "Enter")
			{
				VerifyCodeAndSave();
			}
		}

		private void VerifyCodeAndSave()
		{
			// Both the button click and the Enter key reach this method, and neither is blocked by
			// the disabled styling.
			if (IsTotpCodeValid is false)
				return;

			// Remember if 2fa was previously enabled
			bool was2faAlreadyEnabled = Is2faEnabled;

			// A failed check keeps the same secret, so the user can retry with a fresh code from
			// the authenticator entry already scanned.
			_isTotpCodeVerified = TwoFactorAuth.VerifyCode(_secretKey, TotpCode);
			if (_isTotpCodeVerified.HasValue && _isTotpCodeVerified.Value)
			{
				UserManager.SetUserTwoFactorAuthSecret(ClientInfo.UserId, _secretKey);
				// Refreshes the cached account so its data reflects the newly stored secret.
				ClientInfo.RefreshAccount();
				
				_twoFactorAuthVerifiedDialog.SetSecretKey(_secretKey, _qrCodeImageSrc);
				_twoFactorAuthVerifiedDialog.Show();
				Hide();

				// Uses the flag captured before saving, because after the refresh Is2faEnabled
				// could already report the new state and hide whether this was a first setup or a
				// replacement.
				if (was2faAlreadyEnabled)
				{
					UserManager.SendTwoFactorAuthUpdatedEmail(ClientInfo.Account.EmailAddress);
				}
				else
				{
					UserManager.SendTwoFactorAuthEnabledEmail(ClientInfo.Account.EmailAddress);
				}
			}
		}

		////////////////////////////////////////////////////////////////////////////
		// Public methods
		////////////////////////////////////////////////////////////////////////////
		#region Public methods
		public void Show()
		{
			if (Reset())
				_baseDialog.Show();
			else
				InteractionManager.VenusSession.DisplayAlert(Localizer["TwoFactorAuthDialog.ErrorDisplayingTwoFactorAuthDialog"]);
		}

		public void Hide()
		{
			_baseDialog.Hide();
		}
		#endregion
	}
}
