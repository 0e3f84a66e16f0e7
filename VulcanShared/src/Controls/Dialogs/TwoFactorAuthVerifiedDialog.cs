/*
 * Confirms that two-factor setup succeeded and shows the QR code and the secret key in plain text
 * so the user can keep them for recovery. The caller passes both values through SetSecretKey and
 * then calls Show. The dialog reference used by Show is captured during render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus.Controls.Dialogs;
using WelreLio.Sys;

namespace VulcanShared.Controls.Dialogs
{
	public class TwoFactorAuthVerifiedDialog : ComponentBase
	{
		[Inject] private ILocalizer Localizer { get; set; }
		
		private BaseDialog _baseDialog;

		private string _secretKey;
		private string _qrCodeImageSrc;

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<BaseDialog>(0);
			builder.AddComponentParameter(1, "Title", Localizer["TwoFactorAuthVerifiedDialog.Title"]);
			builder.AddComponentParameter(2, "ShowCloseDialogButton", true);
			builder.AddComponentParameter(3, "Settings", new BaseDialog.DialogSettings { IsFullPageWidthWhenNarrow = true, IsDraggable = true, PersistDialog = true });
			builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
			{
				content.OpenElement(5, "div");
				content.AddAttribute(6, "class", "flex flex-col gap-4 place-items-center max-w-[400px] mx-auto");
				content.OpenElement(7, "p");
				content.AddContent(8, Localizer["TwoFactorAuthVerifiedDialog.CodeVerified"]);
				content.CloseElement();
				content.AddMarkupContent(9, "\n\n\t\t");
				content.OpenElement(10, "p");
				content.AddContent(11, Localizer["TwoFactorAuthVerifiedDialog.SaveSecretKeyForRecovery"]);
				content.CloseElement();
				// With no secret set, only the confirmation and the recovery-advice paragraphs are
				// rendered.
				if (!string.IsNullOrEmpty(_secretKey))
				{
					content.OpenElement(12, "p");
					content.OpenElement(13, "img");
					content.AddAttribute(14, "style", "background: #ffffff; padding: 5px;");
					content.AddAttribute(15, "src", _qrCodeImageSrc);
					content.CloseElement();
					content.CloseElement();
					content.OpenElement(16, "div");
					// Reuses the setup dialog's SecretKey label resource.
					content.AddContent(17, Localizer["TwoFactorAuthDialog.SecretKey"]);
					content.AddContent(18, " ");
					content.AddContent(19, _secretKey);
					content.CloseElement();
				}
				content.CloseElement();
			}));
			builder.AddComponentReferenceCapture(20, value => _baseDialog = (BaseDialog)value);
			builder.CloseComponent();
		}

		////////////////////////////////////////////////////////////////////////////
		// Public methods
		////////////////////////////////////////////////////////////////////////////
		#region Public methods
		public void SetSecretKey(string secretKey, string qrCodeImageSrc)
		{
			// No StateHasChanged is called here, so the new values reach the screen only when the
			// child content is next rendered.
			_secretKey = secretKey;
			_qrCodeImageSrc = qrCodeImageSrc;
		}

		public void Show()
		{
			// _baseDialog is null until this component has first rendered, so calling Show earlier
			// throws.
			_baseDialog.Show();
		}
		#endregion
	}
}
