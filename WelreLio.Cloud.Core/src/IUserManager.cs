/*
 * Contract for the user-account service. It covers sign-in, two-factor checks, account creation
 * and deletion, lookups, profile and admin edits, organization and group membership, licensing,
 * outgoing account emails and bulk CSV import. Most operations take the user's Guid. Results come
 * back either as raw entities or as response wrappers such as BasicResponse or GenericResponse.
 * The Endpoint pair and InitializeAsync are setup members, but the contract itself does not fix
 * when they must be called.
 */
using Microsoft.AspNetCore.Http;
using System.Net;
using WelreLio.Cloud.Core.Model;
using WelreLio.Cloud.Core.UserManagement;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;

namespace WelreLio.Cloud.Core
{
    public interface IUserManager
    {
        /// <summary>
        /// Read-only here; the only way the contract offers to change it is SetEndpointAsync.
        /// </summary>
        Guid EndpointId { get; }

        Task SetEndpointAsync(Guid endpointId);

        /// <summary>
        /// The signature and the client IP address are passed with the credentials; signature may
        /// be null.
        /// </summary>
        Task<LoginResponse> AuthenticateAsync(UserSession userSession, string usernameOrEmailAddress, string password, string? signature, IPAddress userHostAddress, AuthenticationSourceType authenticationSource);

        /// <summary>
        /// Sign-in path for external providers: it takes already-resolved account info and a token
        /// id instead of a password.
        /// </summary>
        Task<LoginResponse> AuthenticateExternalLoginAsync(FullAccountInfo accountInfo, Guid authenticationTokenId);

        Task<BasicResponse> VerifyTwoFactorAuthCodeAsync(Guid userId, string code);

        Task<StringResponse> CreateAccountAsync
        (
            string source,
            IPAddress ipAddress, 
            IHeaderDictionary headers,
            string email, 
            string password,
            string firstName,
            string lastName,
            string username,
            bool? newsletter,
            bool? teamBrainInterest,
            Invitation? invitation,
            string? startingGroup,
            Guid? machineSignature);

        /// <summary>
        /// The emailVerified flag defaults to true, so a caller that omits it creates the account
        /// as verified.
        /// </summary>
        Task<StringResponse> CreateExternalAccountAsync
        (
            string email,
            string firstName,
            string lastName,
            bool emailVerified = true);

        void HandleSuccessfulLogin(Guid userId);

        Task<GenericResponse<bool>> DeleteAccountAsync(Guid userId);

        List<CommonUser> GetAllUsers();

        string GenerateLicenseString(Guid userId, string machineSignature);

        Task<BasicResponse> ResendActivationEmailByUserIdAsync(Guid userId, bool useSmtpAlt);

        Task<BasicResponse> ResendActivationEmailByUsernameOrEmailAddressAsync(string usernameOrEmailAddress);

        Task<BasicResponse> SendVerificationLinkForEmailAddressChangeAsync(Guid userId, string newEmailAddress);

        /// <summary>
        /// GetUserById and GetUserByIdAsync are sync and async forms of the same lookup.
        /// </summary>
        CommonUser GetUserById(Guid userId);

        Task<CommonUser> GetUserByIdAsync(Guid userId);

        CommonUser GetUserByEmailAddress(string emailAddress);

        CommonUser GetUserByEmailOrUsername(string emailOrUsername);

        Task<bool> VerifyUserAsync(Model.VerificationCode verificationCode);

        Task<AccountInfoResponse> GetAccountInfoAsync(Guid userId);

        /// <summary>
        /// The result is keyed by both user and machine signature, matching the inputs of
        /// GenerateLicenseString.
        /// </summary>
        GenericResponse<FullAccountInfo> GetFullAccountInfo(Guid userId, string machineSignature);

        Task RefreshAccountInfoFromServerAsync(Guid userId, bool notifyOfLicenseChange);

        void UpdateUser(Guid userId, string firstName, string lastName, string username);

        Task SetUserNotesAsync(Guid userId, string notes);

        Task<BasicResponse> AdminUpdateUserAsync(Guid userId, string firstName, string lastName, string username, string emailAddress, UserType userType, AccountType accountType, bool isNamed, bool isEnabled);

        /// <summary>
        /// A null organizationId is allowed. The role defaults to null when omitted, so callers can
        /// set the organization without setting a role.
        /// </summary>
        void SetUserOrganizationId(Guid userId, Guid? organizationId, OrganizationRole? organizationRole = null);

        void SetUserOrganizationRole(Guid userId, OrganizationRole organizationRole);

        Task<BasicResponse> ProcessNewAccessGrantedAsync(Guid brainId, string brainName, string invitorName, string inviteeEmailAddress);

        Task<BasicResponse> SendPasswordResetEmailAsync(string usernameOrEmailAddress, bool useSmtpAlt);

        BasicResponse SendTwoFactorAuthEnabledEmail(string emailAddress);

        BasicResponse SendTwoFactorAuthDisabledEmail(string emailAddress);

        BasicResponse SendTwoFactorAuthUpdatedEmail(string emailAddress);

        /// <summary>
        /// The parameter is nullable, so callers can ask for users whose organization id is null.
        /// </summary>
        List<CommonUser> GetUsersByOrganizationId(Guid? organizationId);

        void SetUserPassword(Guid userId, string clearTextPassword);

        void SetUserTwoFactorAuthSecret(Guid userId, string clearTextSecret);

        Task SetUserAuthenticatedAsync(Guid userId, bool isAuthenticated);

        Task<GenericResponse<CommonUser>> AdminCreateAccountAsync
        (
            Guid userId, 
            string firstName,
            string lastName,
            string username,
            string emailAddress, 
            UserType userType, 
            AccountType accountType, 
            bool isNamed, 
            bool isEnabled,
            Guid fromUserId);

        /// <summary>
        /// The result pairs a count of processed rows with a list of error messages. The two
        /// callbacks receive progress text, and the second also receives an integer.
        /// </summary>
        Task<(int processed, List<string> errors)> ImportUsersAsync(Guid clientId, Guid userId, Guid jobId, string csvPath, Action<string> updateNotification, Action<string, int> updateNotification2);

        /// <summary>
        /// Filters come straight from the HTTP query-string collection, not from typed parameters.
        /// </summary>
        List<CommonUser> FindUsers(IQueryCollection query);

        Task<GenericResponse<AccountStatus>> UpdateAccountStatusAsync(UserSession userSession);

        Task InitializeAsync();

        List<UserGroup> GetGroupsByOrganizationId(Guid? organizationId);

        /// <summary>
        /// Returns null when no group matches the id.
        /// </summary>
        UserGroup? GetGroupById(Guid groupId);

        List<Guid> GetGroupIdsByUserId(Guid userId);

        bool ShouldSendAccessGrantedEmail(string emailAddress);

        bool UpdateLicenseInfo(Guid userId);

        /// <summary>
        /// Exposed as a read-only flag; setting it lies outside this contract.
        /// </summary>
        bool AutoVerifyUsers { get; }
    }
}
