/*
 * Runs the sign-up page. On load it reads an invitation code, email address, brain id and names
 * from the query string, prefills the form and fetches the invitations for that address. A
 * submission passes a captcha gate, then GetAccountModelError validation, then
 * UserManager.CreateAccountAsync. The captcha gate is skipped off the Vulcan platform and on
 * enterprise servers. On the Vulcan platform a success deletes the matched invitations, grants
 * write access to their brains and signs the new user straight in; elsewhere an alert sends the
 * user to the login page. A returnUrl parameter is carried to the login page, or used after
 * sign-in when it is a local path.
 */
using CSharpMath;
using WelreLio.Client.Model.ActivityLogging;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Data;
using WelreLio.Cloud.Core.Model;
using WelreLio.Core;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Controls;
using VulcanShared.Control;
using VulcanShared.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.WebUtilities;

namespace VulcanShared.Pages.Account;

public partial class CreateAccountPage : VenusComponentBase
{
    /// <summary>
    /// Process-wide switch shared by every page instance; when set, the first render skips focusing
    /// the form's autofocus input.
    /// </summary>
    public static bool DisableCreateAccount = false;
    
    [Inject] private WelreLio.Client.IClientLogic ClientLogic { get; set; } = null!;
    [Inject] private CloudConfiguration CloudConfiguration { get; set; } = null!;
    [Inject] private VenusSession VenusSession { get; set; } = null!;
    [Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;
    [Inject] private VulcanJS VulcanJS { get; set; } = null!;
    [Inject] private IActivityLogger ActivityLogger { get; set; } = null!;
    [Inject] private ILocalizer Localizer { get; set; } = null!;
    [Inject] private IDependencyResolver DependencyResolver { get; set; } = null!;
    [Inject] private IUserManager UserManager { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private HttpContextHelper HttpContextHelper { get; set; } = null!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
    
    private static readonly WelreLio.Sys.Logging.ILogger logger = WelreLio.Sys.Logging.LogManager.GetLogger("VulcanShared.Pages.CreateAccountPage");

    private string _errorMessage = "";
    /// <summary>
    /// True once the captcha widget reports success, or from the start when no captcha is needed;
    /// OnCaptchaExpired clears it again.
    /// </summary>
    private bool _enableCreateButton;
    /// <summary>
    /// Set after the server-side captcha check passes, or at load when no captcha is needed, so
    /// later submissions skip another VerifyCaptchaAsync call.
    /// </summary>
    private bool _captchaCompleted;
    private bool _isCreating;
    private bool _isNavigating;
    private CreateAccountModel _createAccountModel = new CreateAccountModel();
    private Guid _invitationCode;
    private string? _emailAddress;
    private Guid _brainId;
    /// <summary>
    /// Stays null unless the query string's invitation code matches one of the address's
    /// invitations.
    /// </summary>
    private List<Invitation>? _invitations;
    private ReCaptchaControl? _reCaptchaControl;
    private bool? _isServerAvailable;
    private AccountFormFields? _accountFormFields;
    
    /// <summary>
    /// Builds the query for the login link, e.g. returnUrl "/brains/x" gives
    /// "?returnUrl=/brains/x"; an empty or absent value gives null, so the link is plain "/login".
    /// </summary>
    private string? ReturnUrlQueryText => ReturnUrl is { Length: > 0} ? $"?returnUrl={ReturnUrl}" : null;
    // Invitations hold only for the address they were sent to, not for one typed over it.
    private bool InvitationsHoldForTypedAddress => _invitations != null && _invitations.IsNonEmpty()
        && _invitations[0].EmailAddress.Equals(_createAccountModel.EmailAddress, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Read afresh from the current URI on each access; null when the query has no returnUrl.
    /// </summary>
    private string? ReturnUrl
    {
        get
        {
            string? returnUrl = null;
            Uri uri = NavigationManager.ToAbsoluteUri(NavigationManager.Uri);
            if (uri.Query.Length > 0 && QueryHelpers.ParseQuery(uri.Query).TryGetValue("returnUrl", out var returnUrlSv))
            {
                returnUrl = returnUrlSv.ToString();
            }

            return returnUrl;
        }
    }
    
    protected override async Task InitializeAsync()
    {
        _isServerAvailable = await ClientLogic.IsServerAvailableAsync(ClientInfo.UserId);
        // Off the Vulcan platform or on an enterprise server no captcha is shown, so submission is
        // unlocked at once.
        if (!BackendPlatformInfo.IsVulcan || CloudConfiguration.IsEnterpriseServer)
        {
            _enableCreateButton = true;
            _captchaCompleted = true;
        }
        
        if (BackendPlatformInfo.IsVulcan)
        {
            Uri uri = NavigationManager.ToAbsoluteUri(NavigationManager.Uri);
            if (QueryHelpers.ParseQuery(uri.Query).TryGetValue("invitationCode", out var invitationCodeSv))
            {
                // Guid.Parse throws on a value that is not a GUID, which ends initialization
                // before the later parameters are read.
                _invitationCode = Guid.Parse(invitationCodeSv!);
            }

            if (QueryHelpers.ParseQuery(uri.Query).TryGetValue("emailAddress", out var emailAddressSv))
            {
                _emailAddress = emailAddressSv.ToString().Replace(" ", "+");
            }

            if (QueryHelpers.ParseQuery(uri.Query).TryGetValue("brainId", out var brainIdSv))
            {
                _brainId = Guid.Parse(brainIdSv!);
            }

            if (!String.IsNullOrEmpty(_emailAddress))
            {
                // The address's invitations are taken only with the code of one of them, as the
                // invitation link carries it; an address alone brings none.
                var invitations = await GetInvitationsByEmailAddress(_emailAddress);
                _invitations = invitations.Any(i => i.Id == _invitationCode) ? invitations : null;
            }

            if (QueryHelpers.ParseQuery(uri.Query).TryGetValue("firstName", out var firstNameSv))
            {
                _createAccountModel.FirstName = firstNameSv!;
            }

            if (QueryHelpers.ParseQuery(uri.Query).TryGetValue("lastName", out var lastNameSv))
            {
                _createAccountModel.LastName = lastNameSv!;
            }
            
            // An invitation's own address takes precedence over the emailAddress parameter when
            // prefilling the form.
            if (_invitations != null && _invitations.IsNonEmpty())
            {
                _createAccountModel.EmailAddress = _invitations[0].EmailAddress;
            }
            else if (_emailAddress != null)
            {
                _createAccountModel.EmailAddress = _emailAddress;
            }
        }

        StateHasChanged();
    }

    /// <summary>
    /// Queries over a server data connection that is disposed when the method returns; off the
    /// Vulcan platform the list is empty.
    /// </summary>
    private async Task<List<Invitation>> GetInvitationsByEmailAddress(string emailAddress)
    {
        if (BackendPlatformInfo.IsVulcan)
        {
            var connectionManager = DependencyResolver.Resolve<IServerDataConnectionManager>();
            using var conn = connectionManager.GetConnection(nameof(GetInvitationsByEmailAddress));
            return await conn.GetInvitationsByEmailAddressAsync(emailAddress);
        }

        return new List<Invitation>();
    }

    /// <summary>
    /// Focus moves into the form only on the first render, once the form component reference has
    /// been captured.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!DisableCreateAccount && firstRender && _accountFormFields?.AutofocusInputText?.Element != null)
        {
            await _accountFormFields.AutofocusInputText.Element.Value.FocusAsync();
        }
    }

    private void OnCaptchaSuccess()
    {
        _enableCreateButton = true;
        StateHasChanged();
    }

    private void OnCaptchaExpired()
    {
        _enableCreateButton = false;
        StateHasChanged();
    }

    private async Task OnSubmitAsync()
    {
        // The widget callback must have fired first; otherwise the user is told to complete the
        // captcha.
        if (!_enableCreateButton)
        {
            _errorMessage = Localizer["PasswordResetDialog.CompleteTheCaptcha"];
            return;
        }
        
        // Server-side verification runs only until it first succeeds; after that a resubmission,
        // e.g. following a validation error, goes straight to creation.
        if (BackendPlatformInfo.IsVulcan && !_captchaCompleted)
        {
            var (captchaCompleted, errorCodes) = await _reCaptchaControl!.VerifyCaptchaAsync();
            _captchaCompleted = captchaCompleted;

            if (!_captchaCompleted)
            {
                // The message lists the returned error codes, e.g. "CAPTCHA failed. a, b", or ends
                // in "Unknown error." when none come back.
                _errorMessage = "CAPTCHA failed.";
                if (errorCodes != null)
                {
                    _errorMessage += " " + String.Join(", ", errorCodes);
                }
                else
                {
                    _errorMessage += " Unknown error.";
                }

                StateHasChanged();
                return;
            }
        }

        await CreateAccountAsync();
        
        StateHasChanged();
    }

    /// <summary>
    /// Trims username, email and names in place on the caller's model, leaving the password as
    /// typed. It then checks rules in a fixed order and returns the localization key of the first
    /// that fails, or null when all pass. For example, username "  ab " becomes "ab" and yields
    /// UsernameTooShort before any other check runs. With allowDeactivate, an address ending in
    /// "-deactivate" skips the email format check; ignorePassword skips the length-8 and
    /// confirmation checks.
    /// </summary>
    public static string? GetAccountModelError(CreateAccountModel createAccountModel, bool ignorePassword, bool allowDeactivate)
    {
        createAccountModel.Username = createAccountModel.Username.Trim();
        createAccountModel.EmailAddress = createAccountModel.EmailAddress.Trim();
        createAccountModel.FirstName = createAccountModel.FirstName.Trim();
        createAccountModel.LastName = createAccountModel.LastName.Trim();

        if (createAccountModel.Username.Length < 3)
        {
            return "PasswordResetDialog.UsernameTooShort";
        }

        if (createAccountModel.Username.Contains(' '))
        {
            return "PasswordResetDialog.UsernameContainsSpace";
        }

        if (String.IsNullOrEmpty(createAccountModel.FirstName))
        {
            return "PasswordResetDialog.FirstNameIsRequired";
        }

        if (String.IsNullOrEmpty(createAccountModel.LastName))
        {
            return "PasswordResetDialog.LastNameIsRequired";
        }

        if (!allowDeactivate || !createAccountModel.EmailAddress.EndsWith("-deactivate"))
        {
            if (!WelreLio.Sys.Utils.IsEmail(createAccountModel.EmailAddress))
            {
                return "PasswordResetDialog.InvalidEmailAddress";
            }
        }
        
        if (!ignorePassword)
        {
            if (createAccountModel.Password.Length < 8)
            {
                return "PasswordResetDialog.PasswordTooShort";
            }

            if (createAccountModel.Password != createAccountModel.ConfirmPassword)
            {
                return "PasswordResetDialog.PasswordsDoNotMatch";
            }
        }

        return null;
    }
    
    /// <summary>
    /// Validates with the password checks on and no deactivate exception, shows the busy state with
    /// the password hidden, creates the account, then branches on platform.
    /// </summary>
    private async Task CreateAccountAsync()
    {
        var createAccountModelError = GetAccountModelError(_createAccountModel, false, false);
        if (createAccountModelError != null)
        {
            _errorMessage = Localizer[createAccountModelError];
            return;
        }

        _isCreating = true;
        _errorMessage = "";
        _accountFormFields!.HidePassword();
        StateHasChanged();

        // Give the UI element a chance to change before the backend processes the account creation
        await Task.Delay(50);

        // The first invitation is passed only while the form still holds the invited address; if
        // it was edited to another address, the account is created without one.
        var invitation = InvitationsHoldForTypedAddress ? _invitations![0] : null;
        
        StringResponse? response = await UserManager.CreateAccountAsync("Vulcan",
            HttpContextHelper.RemoteIpAddress, HttpContextHelper.Headers, _createAccountModel.EmailAddress, _createAccountModel.Password,
            _createAccountModel.FirstName, _createAccountModel.LastName, _createAccountModel.Username, _createAccountModel.Newsletter,
            _createAccountModel.InterestedInTeamBrain, invitation, null, null);
        
        _isCreating = false;

        if (response!.IsSuccess())
        {
            ActivityLogger.AccountCreatedAsync();
            
            if (BackendPlatformInfo.IsVulcan)
            {
                VulcanJS.SalesApiInvokeVoidAsync("didSignUp");
                // The new user's id is looked up by address to attach invitation grants; if the
                // lookup fails an error is shown, but the sign-in attempt still goes ahead.
                CommonUser? user = UserManager.GetUserByEmailAddress(_createAccountModel.EmailAddress);
                if (user != null)
                {
                    await DeleteInvitationsAndAddBrainAccessor(user.Id);
                }
                else
                {
                    logger.Error(LogMessage.Create("There was an error retrieving the user."));
                    _errorMessage = Localizer["PasswordResetDialog.ErrorRetrievingUser"];
                }
                
                await AttemptLoginAsync();
            }
            else
            {
                // The alert's single OK action navigates to login, carrying any returnUrl along.
                VenusSession.DisplayAlert(Localizer.Format("CreateAccountPage.AccountCreated", _createAccountModel.EmailAddress), null, new[] { Localizer["Button.OK"] },
                    new Func<Task>[] { async () =>
                    {
                        _isNavigating = true;
                        NavigationManager.NavigateTo($"/login{ReturnUrlQueryText}");
                        await Task.CompletedTask;
                    }});
            }
        }
        else
        {
            // Only the first reported error is shown; with no errors the message becomes null.
            _errorMessage = response.Errors.FirstOrDefault();
        }
    }

    private async Task DeleteInvitationsAndAddBrainAccessor(Guid userId)
    {
        // Checked again here because the address could have been edited after load; with no
        // matching invitations nothing is deleted or granted.
        if (!InvitationsHoldForTypedAddress)
        {
            return;
        }

        if (BackendPlatformInfo.IsVulcan)
        {
            var connectionManager = DependencyResolver.Resolve<IServerDataConnectionManager>();
            await using var conn = connectionManager.GetConnection(nameof(DeleteInvitationsAndAddBrainAccessor));
            // Every invitation for the address is removed, not only the one whose code was in the
            // link, and each invitation's brain gets a Writer entry for the new user. Both kinds
            // of change are saved by the one SaveChangesAsync call.
            foreach (Invitation invitation in _invitations)
            {
                conn.Delete(invitation);
            }

            foreach (Invitation invitation in _invitations)
            {
                await conn.InsertAsync(new ServerBrainAccessEntry(invitation.BrainId, userId, WelreLio.Core.Model.AccessType.Writer));
            }

            await conn.SaveChangesAsync();
        }
    }

    private async Task AttemptLoginAsync()
    {
        // Signs in with the username and password just entered, so the user needs no separate
        // login step.
        var loginResponse = await UserManager.AuthenticateAsync(UserSession.NewVulcanSession(ClientInfo.IpAddress, ClientInfo.ClientId), _createAccountModel.Username,
            _createAccountModel.Password, "", HttpContextHelper.RemoteIpAddress, BackendPlatformInfo.IsVulcan ? AuthenticationSourceType.Vulcan : AuthenticationSourceType.MobileApp);
        if (loginResponse.IsSuccess())
        {
            // On success the client is marked as holding an unverified account with the
            // verification email already sent. The user is then sent to returnUrl if it is a local
            // path, else to /brains.
            ClientInfo.CreateUnverifiedAccount(loginResponse);
            ClientInfo.IsVerificationEmailSent = true;
            _isNavigating = true;
            string? returnUrl = ReturnUrl;
            NavigationManager.NavigateTo(IsLocalUrl(returnUrl) ? returnUrl! : "/brains");
        }
        else
        {
            _errorMessage = loginResponse.Errors.FirstOrDefault();
        }
    }

    private static bool IsLocalUrl(string? url)
    {
        return url is { Length: > 0 } && url[0] == '/' && (url.Length == 1 || (url[1] != '/' && url[1] != '\\'));
    }

    /// <summary>
    /// Backs the page's link to login, keeping any returnUrl.
    /// </summary>
    private void NavigateToLoginAsync()
    {
        string navigateToLoginUrl = $"/login{ReturnUrlQueryText}"; 
        NavigationManager.NavigateTo(navigateToLoginUrl);
    }
}
