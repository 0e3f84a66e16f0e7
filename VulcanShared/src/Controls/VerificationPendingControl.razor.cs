/*
 * Renders a notice that the signed-in account's email is unverified, in one of three states.
 * Before any resend there is a resend button; after a failed send the error is shown with a
 * support link; after a good send the target address is shown with links to change it or contact
 * support. Clicking resend calls the user manager, records the first error or clears it, then sets
 * the shared client-info flag, which picks the branch on the next render. A change-email dialog is
 * rendered in every state; its callback stores the new address and re-renders. Initialization
 * marks the account verified and rebuilds the containing brains list when the stored user is
 * already verified.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Core;
using WelreLio.Sys;
using VulcanShared.Model;
using VulcanShared.Pages;
using WelreLio.Cloud.Core;
using VulcanShared.Controls.Dialogs;
using Venus;
using Microsoft.AspNetCore.Components.Web;

namespace VulcanShared.Controls;

public class VerificationPendingControl : VenusComponentBase
{
    private const string NoReplyAddress = "no-reply@vendor.example";
    private const string SupportAddress = Model.VulcanConstants.WELRELIO_SUPPORT_EMAIL;

    /// <summary>
    /// Address reported by the change-email dialog, which overrides the account address once set.
    /// It stays null until the dialog calls back.
    /// </summary>
    private string _emailAddress;
    /// <summary>
    /// First error from the most recent resend, or null after a success or before any attempt. It
    /// is only shown once the sent flag is true.
    /// </summary>
    private string _mailError;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "h1");
        builder.AddContent(2, Localizer["VerificationPendingControl.AccountVerificationPending", 0]);
        builder.CloseElement();
        builder.AddMarkupContent(3, "\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "mt-4");
        builder.AddContent(6, Localizer["VerificationPendingControl.AccountEmailAddressNotVerified", 0]);
        builder.AddContent(7, " ");
        builder.AddMarkupContent(8, "<b>" + NoReplyAddress + "</b>\n    ");
        builder.AddContent(9, Localizer["VerificationPendingControl.AccountEmailAddressNotVerified", 1]);
        builder.CloseElement();

        // Each branch uses its own fixed sequence numbers, so the renderer can tell the three
        // layouts apart when the flag or error changes.
        if (!ClientInfo.IsVerificationEmailSent)
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "btn mt-4 w-fit");
            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResendVerificationEmailAsync));
            builder.AddContent(48, Localizer["VerificationPendingControl.ResendVerificationEmail", 0]);
            builder.CloseElement();
        }
        else if (_mailError != null)
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "mt-4");
            builder.AddContent(33, Localizer["VerificationPendingControl.ProblemSendingVerificationEmail", 0]);
            builder.AddContent(34, ": ");
            builder.AddContent(35, _mailError);
            builder.CloseElement();
            builder.AddMarkupContent(36, "\n        ");

            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "mt-4");
            builder.AddContent(39, Localizer["VerificationPendingControl.ContactSupport", 0]);
            builder.AddContent(40, " ");
            builder.OpenElement(41, "a");
            builder.AddAttribute(42, "class", "text-link");
            builder.AddAttribute(43, "href", "mailto:" + SupportAddress);
            builder.AddContent(44, SupportAddress);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "mt-4");
            builder.AddContent(12, Localizer["VerificationPendingControl.VerificationEmailSent", 0]);
            builder.AddContent(13, " ");
            builder.OpenElement(14, "b");
            builder.AddContent(15, EmailAddress);
            builder.CloseElement();
            builder.AddContent(16, ". ");
            builder.AddContent(17, Localizer["VerificationPendingControl.VerificationEmailSent", 1]);
            builder.AddMarkupContent(18, "\n            ");

            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "text-link");
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowChangeEmailDialog));
            builder.AddContent(22, Localizer["VerificationPendingControl.VerificationEmailSent", 2]);
            builder.CloseElement();
            builder.AddMarkupContent(23, ".\n            ");

            builder.AddContent(24, Localizer["VerificationPendingControl.VerificationEmailSent", 3]);
            builder.AddContent(25, " ");
            builder.OpenElement(26, "a");
            builder.AddAttribute(27, "class", "text-link");
            builder.AddAttribute(28, "href", "mailto:" + SupportAddress);
            builder.AddContent(29, SupportAddress);
            builder.CloseElement();
            builder.AddMarkupContent(30, ".\n        ");
            builder.CloseElement();
        }

        // This sits outside the branches so the dialog reference is captured before the user can
        // click the change link.
        builder.OpenComponent<ChangeEmailDialog>(49);
        builder.AddComponentParameter(50, "OnEmailSent", new Action<string>(EmailSent));
        builder.AddComponentReferenceCapture(51, dialog => _changeEmailDialog = (ChangeEmailDialog)dialog);
        builder.CloseComponent();
    }

    protected override async Task InitializeAsync()
    {
        // If the stored user is verified, the cached account flag is synced and the brains list is
        // rebuilt so it can reflect the new state.
        if (UserManager.GetUserById(ClientInfo.Account.UserId).IsVerified)
        {
            ClientInfo.Account.IsVerified = true;
            await BrainsListPage.RebuildBrainsListAsync();
        }
    }

    private async Task ResendVerificationEmailAsync()
    {
        var response = await UserManager.ResendActivationEmailByUserIdAsync(ClientInfo.Account.UserId, false);
        if (response.HasErrors())
        {
            // Only the first error is kept, even if the response carries several.
            _mailError = response.Errors[0];
        }
        else
        {
            _mailError = null;
        }

        // This is set after both outcomes. A failure then shows the error branch instead of the
        // button again, and a success shows the confirmation.
        ClientInfo.IsVerificationEmailSent = true;
    }

    [CascadingParameter]
    public IPageContext PageContext { get; set; }

    /// <summary>
    /// This is null when the cascaded context is some other page type.
    /// </summary>
    public BrainsListPage BrainsListPage => PageContext as BrainsListPage;

    [Inject]
    private ILocalizer Localizer { get; set; }

    [Inject]
    private IUserManager UserManager { get; set; }

    [Inject]
    private VulcanClientInfo ClientInfo { get; set; }

    /// <summary>
    /// The dialog's address wins first, then the account's address, then an empty string. For
    /// example, after the dialog reports "b@x", that value is shown even if the account still holds
    /// "a@x".
    /// </summary>
    private string EmailAddress => _emailAddress ?? ClientInfo.Account?.EmailAddress ?? string.Empty;

    private ChangeEmailDialog _changeEmailDialog;

    private void ShowChangeEmailDialog()
    {
        // This relies on the reference captured during rendering.
        _changeEmailDialog.Show();
    }

    private void EmailSent(string emailAddress)
    {
        _emailAddress = emailAddress;
        // The dialog calls back through a plain Action rather than an EventCallback, so no
        // re-render happens on its own; this call shows the new address.
        StateHasChanged();
    }
}
