// Part of the cloud server stand-in (see Program.cs): the accounts, as WelreLio.Cloud.UserManagement.Vulcan's VulcanUser rows in
// SQLite with salted PBKDF2 password hashes. Licences follow the project's own rules for a user
// who holds none: no licence groups are sold here, so every account takes LicenseManager's free
// fallback, and no trial is given. Members no route of the app reaches throw NotSupportedException.
using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Data;
using WelreLio.Cloud.Core.Model;
using WelreLio.Cloud.Core.UserManagement;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;

namespace WelreLio.CloudServer;

public sealed class CloudUserManager : IUserManager
{
    private const int PasswordHashIterations = 100_000;

    private readonly CloudServerDatabase _database;
    private readonly UserManagementUtils _userManagementUtils;
    private readonly IUserSessionCache _userSessionCache;
    private readonly LogMailSender _mailSender;

    public CloudUserManager(CloudServerDatabase database, UserManagementUtils userManagementUtils, IUserSessionCache userSessionCache, LogMailSender mailSender)
    {
        _database = database;
        _userManagementUtils = userManagementUtils;
        _userSessionCache = userSessionCache;
        _mailSender = mailSender;
    }

    /// <summary>New accounts are verified at once: the verification mail only goes to the log.</summary>
    public bool AutoVerifyUsers => true;

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task<LoginResponse> AuthenticateAsync(UserSession userSession, string usernameOrEmailAddress, string password, string? signature,
        IPAddress userHostAddress, AuthenticationSourceType authenticationSource)
    {
        await using var users = _database.GetUsersContext();
        var user = FindUser(users, usernameOrEmailAddress);
        if (user == null || !IsPassword(user, password))
        {
            if (user != null)
            {
                user.FailedAuthenticationAttemptCount++;
                user.LastFailedAuthenticationDateTime = DateTime.UtcNow;
                await users.SaveChangesAsync();
            }
            var failure = Response<LoginResponse>.CreateError(ResponseStatus.InvalidCredentials_InvalidAuthenticationToken, "The username or password is incorrect.");
            failure.FailureReason = LoginFailureReason.InvalidRequest;
            return failure;
        }

        HandleSuccessfulLogin(user.Id);
        return _userManagementUtils.CreateLoginResponse(ToCommonUser(user), GetGroupIdsByUserId(user.Id), "", signature ?? "");
    }

    public void HandleSuccessfulLogin(Guid userId)
    {
        using var users = _database.GetUsersContext();
        var user = users.Users.Single(u => u.Id == userId);
        user.FailedAuthenticationAttemptCount = 0;
        user.LastSuccessfulAuthenticationDateTime = DateTime.UtcNow;
        users.SaveChanges();
    }

    public async Task<StringResponse> CreateAccountAsync(string source, IPAddress ipAddress, IHeaderDictionary headers, string email, string password,
        string firstName, string lastName, string username, bool? newsletter, bool? teamBrainInterest, Invitation? invitation, string? startingGroup,
        Guid? machineSignature)
    {
        email = email?.Trim() ?? "";
        username = username?.Trim() ?? "";
        if (email.Length == 0 || string.IsNullOrEmpty(password))
            return Response<StringResponse>.CreateError("An email address and a password are needed.");

        await using var users = _database.GetUsersContext();
        if (FindUser(users, email) != null || (username.Length > 0 && FindUser(users, username) != null))
            return Response<StringResponse>.CreateError("An account with this email address or username already exists.");

        var salt = RandomNumberGenerator.GetBytes(16);
        var user = VulcanUser.CreateNew(email, username, HashPassword(password, salt), firstName, lastName, AutoVerifyUsers, null, newsletter, teamBrainInterest);
        user.Salt = Convert.ToBase64String(salt);
        user.MachineSignature = machineSignature;
        user.StartingGroup = startingGroup;
        users.Users.Add(user);
        await users.SaveChangesAsync();
        UpdateLicenseInfo(user.Id);
        return StringResponse.CreateSuccess(user.Id.ToString());
    }

    /// <summary>
    /// LicenseManager's rule for a user in no licence group: its free mock group, whose SKU gives the
    /// account type, and no services expiry (the date's last second, as UpdateLicenseInfo stores it).
    /// </summary>
    public bool UpdateLicenseInfo(Guid userId)
    {
        using var users = _database.GetUsersContext();
        var user = users.Users.SingleOrDefault(u => u.Id == userId);
        if (user == null)
            return false;

        var freeGroup = LicenseGroup.CreateMock(AccountType.Free, user.Id, user.TrialExpiryDateTime);
        user.AccountType = LicenseManager.GetAccountTypeFromSku(freeGroup.Sku);
        user.HasPerpetualLicense = false;
        user.ServicesExpiry = new DateTime(DateTime.MinValue.Year, DateTime.MinValue.Month, DateTime.MinValue.Day, 23, 59, 59);
        return users.SaveChanges() > 0;
    }

    public GenericResponse<FullAccountInfo> GetFullAccountInfo(Guid userId, string machineSignature)
    {
        var user = GetUserById(userId);
        if (user == null)
            return GenericResponse<FullAccountInfo>.CreateError("Account not found");
        var loginResponse = _userManagementUtils.CreateLoginResponse(user, GetGroupIdsByUserId(userId), "", machineSignature ?? "");
        return GenericResponse<FullAccountInfo>.CreateSuccess(FullAccountInfo.FromLoginResponse(loginResponse));
    }

    public Task<AccountInfoResponse> GetAccountInfoAsync(Guid userId)
    {
        var user = GetUserById(userId);
        if (user == null)
            return Task.FromResult(Response<AccountInfoResponse>.CreateError("Account not found"));
        return Task.FromResult(AccountInfoResponse.CreateSuccess(new AccountInfo
        {
            Email = user.EmailAddress,
            FullName = $"{user.FirstName} {user.LastName}".Trim(),
            AccountType = user.AccountType.ToString(),
            ExpirationInfo = user.ServicesInfoText
        }));
    }

    /// <summary>A non-enterprise server counts no concurrent users against a licence.</summary>
    public Task<GenericResponse<AccountStatus>> UpdateAccountStatusAsync(UserSession userSession)
    {
        userSession.LastRealActivity = DateTime.UtcNow;
        return Task.FromResult(GenericResponse<AccountStatus>.CreateSuccess(new AccountStatus { IsExceedingLicense = false }));
    }

    public async Task<GenericResponse<bool>> DeleteAccountAsync(Guid userId)
    {
        await using (var users = _database.GetUsersContext())
        {
            var user = await users.Users.SingleOrDefaultAsync(u => u.Id == userId);
            if (user == null)
                return GenericResponse<bool>.CreateError("Account not found");
            users.Users.Remove(user);
            users.GroupMemberships.RemoveRange(users.GroupMemberships.Where(m => m.MemberId == userId));
            await users.SaveChangesAsync();
        }

        await using (ServerDataConnection conn = _database.GetConnection())
        {
            foreach (var token in await conn.GetAuthenticationTokensByUserIdAsync(userId))
                conn.Delete(token);
            foreach (var entry in await conn.GetBrainAccessEntriesForAccessorAsync(userId))
                conn.Delete(entry);
            await conn.SaveChangesAsync();
        }
        await _userSessionCache.RemoveAllSessionsForUserAsync(userId);
        return GenericResponse<bool>.CreateSuccess(true);
    }

    public void SetUserPassword(Guid userId, string clearTextPassword)
    {
        using var users = _database.GetUsersContext();
        var user = users.Users.Single(u => u.Id == userId);
        var salt = RandomNumberGenerator.GetBytes(16);
        user.Salt = Convert.ToBase64String(salt);
        user.HashedPassword = HashPassword(clearTextPassword, salt);
        users.SaveChanges();
    }

    public async Task<BasicResponse> SendPasswordResetEmailAsync(string usernameOrEmailAddress, bool useSmtpAlt)
    {
        var user = GetUserByEmailOrUsername(usernameOrEmailAddress);
        if (user == null)
            return Response<BasicResponse>.CreateError("No account has this username or email address.");
        var code = await CreateVerificationCodeAsync(user);
        return _mailSender.Send(user.EmailAddress, "Password Reset", $"Use this code to set a new password: {code.Id}");
    }

    public async Task<BasicResponse> ResendActivationEmailByUserIdAsync(Guid userId, bool useSmtpAlt)
    {
        var user = GetUserById(userId);
        if (user == null)
            return Response<BasicResponse>.CreateError("Account not found");
        var code = await CreateVerificationCodeAsync(user);
        return _mailSender.Send(user.EmailAddress, "WelreLio Email Address Verification", $"Use this code to verify your email address: {code.Id}");
    }

    private async Task<VerificationCode> CreateVerificationCodeAsync(CommonUser user)
    {
        var code = VerificationCode.Create(user.Id, user.EmailAddress);
        await using ServerDataConnection conn = _database.GetConnection();
        await conn.InsertAsync(code);
        await conn.SaveChangesAsync();
        return code;
    }

    public CommonUser GetUserById(Guid userId)
    {
        using var users = _database.GetUsersContext();
        var user = users.Users.SingleOrDefault(u => u.Id == userId);
        return user == null ? null! : ToCommonUser(user);
    }

    public Task<CommonUser> GetUserByIdAsync(Guid userId) => Task.FromResult(GetUserById(userId));

    public CommonUser GetUserByEmailAddress(string emailAddress)
    {
        using var users = _database.GetUsersContext();
        var lower = emailAddress.ToLower();
        var user = users.Users.SingleOrDefault(u => u.EmailAddress.ToLower() == lower);
        return user == null ? null! : ToCommonUser(user);
    }

    public CommonUser GetUserByEmailOrUsername(string emailOrUsername)
    {
        using var users = _database.GetUsersContext();
        var user = FindUser(users, emailOrUsername);
        return user == null ? null! : ToCommonUser(user);
    }

    public UserGroup? GetGroupById(Guid groupId)
    {
        using var users = _database.GetUsersContext();
        return users.Groups.SingleOrDefault(g => g.Id == groupId);
    }

    public List<Guid> GetGroupIdsByUserId(Guid userId)
    {
        using var users = _database.GetUsersContext();
        return users.GroupMemberships.Where(m => m.MemberId == userId).Select(m => m.GroupId).ToList();
    }

    /// <summary>Matches the email address or the username, without regard to case.</summary>
    private static VulcanUser? FindUser(CloudServerDatabase.UsersContext users, string usernameOrEmailAddress)
    {
        var lower = (usernameOrEmailAddress ?? "").Trim().ToLower();
        return users.Users.FirstOrDefault(u => u.EmailAddress.ToLower() == lower || u.Username.ToLower() == lower);
    }

    /// <summary>The user as WelreLio.Cloud.UserManagement.Vulcan gives it, with no trial: the stand-in grants none.</summary>
    private static CommonUser ToCommonUser(VulcanUser vulcanUser)
    {
        var user = vulcanUser.ToCommonUser();
        user.TrialExpiryDateTime = DateTime.MinValue;
        return user;
    }

    private static bool IsPassword(VulcanUser user, string password)
    {
        if (string.IsNullOrEmpty(user.Salt) || string.IsNullOrEmpty(password))
            return false;
        var hash = Convert.FromBase64String(HashPassword(password, Convert.FromBase64String(user.Salt)));
        return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(user.HashedPassword));
    }

    private static string HashPassword(string password, byte[] salt)
    {
        return Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, PasswordHashIterations, HashAlgorithmName.SHA256, 32));
    }

    public Guid EndpointId => throw new NotSupportedException();
    public Task SetEndpointAsync(Guid endpointId) => throw new NotSupportedException();
    public Task<LoginResponse> AuthenticateExternalLoginAsync(FullAccountInfo accountInfo, Guid authenticationTokenId) => throw new NotSupportedException();
    public Task<BasicResponse> VerifyTwoFactorAuthCodeAsync(Guid userId, string code) => throw new NotSupportedException();
    public Task<StringResponse> CreateExternalAccountAsync(string email, string firstName, string lastName, bool emailVerified = true) => throw new NotSupportedException();
    public List<CommonUser> GetAllUsers() => throw new NotSupportedException();
    public string GenerateLicenseString(Guid userId, string machineSignature) => throw new NotSupportedException();
    public Task<BasicResponse> ResendActivationEmailByUsernameOrEmailAddressAsync(string usernameOrEmailAddress) => throw new NotSupportedException();
    public Task<BasicResponse> SendVerificationLinkForEmailAddressChangeAsync(Guid userId, string newEmailAddress) => throw new NotSupportedException();
    public Task<bool> VerifyUserAsync(VerificationCode verificationCode) => throw new NotSupportedException();
    public Task RefreshAccountInfoFromServerAsync(Guid userId, bool notifyOfLicenseChange) => throw new NotSupportedException();
    public void UpdateUser(Guid userId, string firstName, string lastName, string username) => throw new NotSupportedException();
    public Task SetUserNotesAsync(Guid userId, string notes) => throw new NotSupportedException();
    public Task<BasicResponse> AdminUpdateUserAsync(Guid userId, string firstName, string lastName, string username, string emailAddress, UserType userType,
        AccountType accountType, bool isNamed, bool isEnabled) => throw new NotSupportedException();
    public void SetUserOrganizationId(Guid userId, Guid? organizationId, OrganizationRole? organizationRole = null) => throw new NotSupportedException();
    public void SetUserOrganizationRole(Guid userId, OrganizationRole organizationRole) => throw new NotSupportedException();
    public Task<BasicResponse> ProcessNewAccessGrantedAsync(Guid brainId, string brainName, string invitorName, string inviteeEmailAddress) =>
        Task.FromResult(_mailSender.Send(inviteeEmailAddress, "A brain was shared with you", $"{invitorName} shared the brain \"{brainName}\" with you."));
    public BasicResponse SendTwoFactorAuthEnabledEmail(string emailAddress) => throw new NotSupportedException();
    public BasicResponse SendTwoFactorAuthDisabledEmail(string emailAddress) => throw new NotSupportedException();
    public BasicResponse SendTwoFactorAuthUpdatedEmail(string emailAddress) => throw new NotSupportedException();
    /// <summary>The stand-in has no organizations.</summary>
    public List<CommonUser> GetUsersByOrganizationId(Guid? organizationId) => [];
    public void SetUserTwoFactorAuthSecret(Guid userId, string clearTextSecret) => throw new NotSupportedException();
    public Task SetUserAuthenticatedAsync(Guid userId, bool isAuthenticated) => throw new NotSupportedException();
    public Task<GenericResponse<CommonUser>> AdminCreateAccountAsync(Guid userId, string firstName, string lastName, string username, string emailAddress,
        UserType userType, AccountType accountType, bool isNamed, bool isEnabled, Guid fromUserId) => throw new NotSupportedException();
    public Task<(int processed, List<string> errors)> ImportUsersAsync(Guid clientId, Guid userId, Guid jobId, string csvPath, Action<string> updateNotification,
        Action<string, int> updateNotification2) => throw new NotSupportedException();
    public List<CommonUser> FindUsers(IQueryCollection query) => throw new NotSupportedException();
    public List<UserGroup> GetGroupsByOrganizationId(Guid? organizationId) => [];
    public bool ShouldSendAccessGrantedEmail(string emailAddress) => throw new NotSupportedException();
}
