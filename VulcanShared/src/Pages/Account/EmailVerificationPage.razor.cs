/*
 * Verifies an account's email from the verification id in a link. The id is parsed as a GUID, its
 * stored code is looked up, and UserManager.VerifyUserAsync is applied to it. Success raises an
 * account-changed event and shows the verified address. An unparsable id, an unknown code, a
 * failed verification or an exception shows the unsuccessful texts instead.
 */
using Microsoft.AspNetCore.Components;
using WelreLio.Cloud.Core.Data;
using WelreLio.Cloud.Core.Model;
using WelreLio.Cloud.Core;
using WelreLio.Core;
using WelreLio.Sys.Logging;
using WelreLio.Sys;
using Venus;
using VulcanShared.Model;
using VulcanShared.Server;

namespace VulcanShared.Pages.Account;

public partial class EmailVerificationPage : VenusComponentBase
{
    [Parameter]
    public string? VerificationId { get; set; }
    
    [Inject] private EventBus EventBus { get; set; } = null!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] private ILocalizer Localizer { get; set; } = null!;
    [Inject] private HttpContextHelper HttpContextHelper { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private IUserManager UserManager { get; set; } = null!;
    [Inject] private BrainProvider BrainProvider { get; set; } = null!;

    private static readonly WelreLio.Sys.Logging.ILogger logger = WelreLio.Sys.Logging.LogManager.GetLogger("VulcanShared.Pages.Account.EmailVerificationPage");

    private VerificationCode? _verificationCode;

    private string? _bodyText;
    private string? _otherText;

    protected override async Task InitializeAsync()
    {
        // While prerendering, only a loading message is shown, so the lookup and verification
        // happen only in the interactive pass.
        if (HttpContextHelper.IsPrerendering)
        {
            _bodyText = "";
            _otherText = Localizer["UserAlert.PageLoading"];
            return;
        }
        
        _verificationCode = null;
        if (Guid.TryParse(VerificationId, out var verificationId))
        {
            // This lookup sits outside the try, so an error here is not turned into the
            // unsuccessful message.
            _verificationCode = await ((VulcanBrainProvider)BrainProvider).GetVerificationCodeAsync(verificationId);
        }

        try
        {
            var verified = false;
            if (_verificationCode != null)
            {
                verified = await UserManager.VerifyUserAsync(_verificationCode);
                if (verified)
                {
                    // Fired for the current client and user so that other listeners learn the
                    // account has changed.
                    await EventBus.FireAccountChangedAsync(new AccountChangedEventArgs(ClientInfo.ClientId, ClientInfo.UserId, ClientInfo.UserId));
                    _bodyText = Localizer.Format("EmailVerification.EmailVerified", _verificationCode.EmailAddress);
                    _otherText = Localizer["EmailVerification.EmailVerified", 1];
                }
            }

            if (!verified)
            {
                _bodyText = Localizer["UserAlert.VerificationUnsuccessful"];
                _otherText = Localizer["UserAlert.VerificationUnsuccessful", 1];
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error verifying user. \nCaught Exception: {ex}"));
            _bodyText = Localizer["UserAlert.VerificationUnsuccessful"];
            _otherText = Localizer["UserAlert.VerificationUnsuccessful", 1];
        }
    }

    /// <summary>
    /// Signed-in users go on to their brains, and everyone else goes to the login page.
    /// </summary>
    private void Continue()
    {
        if (ClientInfo.Account != null)
        {
            NavigationManager.NavigateTo("/brains");
        }
        else
        {
            NavigationManager.NavigateTo("/login");
        }
    }
}
