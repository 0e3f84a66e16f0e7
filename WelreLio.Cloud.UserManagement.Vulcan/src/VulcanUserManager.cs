using WelreLio.Cloud.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Response;

namespace WelreLio.Cloud.UserManagement.Vulcan;

/// <summary>
/// The web server's user manager over the user database. Only the members its callers use are
/// here: look-up by email, accounts created for a licence purchase, licence emails and recounts,
/// and the user counts checked against the TeamBrainLicense.
/// </summary>
public class VulcanUserManager
{
    /// <summary>
    /// A session with real activity (push or pull) within this span counts as a concurrent user.
    /// </summary>
    public static readonly TimeSpan TimeToCountConcurrentUserAsActive = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The licence counts as expiring from this long before its expiry date.
    /// </summary>
    private static readonly TimeSpan LicenseExpiryWarningPeriod = TimeSpan.FromDays(30);

    private readonly VulcanUserDbContextFactory _userDbContextFactory;
    private readonly LicenseManager _licenseManager;
    private readonly MailManager _mailManager;
    private readonly IUserSessionCache _userSessionCache;
    private readonly TeamBrainLicense _teamBrainLicense;

    public VulcanUserManager(VulcanUserDbContextFactory userDbContextFactory, LicenseManager licenseManager, MailManager mailManager,
        IUserSessionCache userSessionCache, TeamBrainLicense teamBrainLicense)
    {
        _userDbContextFactory = userDbContextFactory;
        _licenseManager = licenseManager;
        _mailManager = mailManager;
        _userSessionCache = userSessionCache;
        _teamBrainLicense = teamBrainLicense;
    }

    /// <summary>
    /// Matches the address without regard to case; null when no user has it.
    /// </summary>
    public CommonUser GetUserByEmailAddress(string emailAddress)
    {
        using var dbContext = _userDbContextFactory.GetDbContext();
        string lower = emailAddress.ToLower();
        return dbContext.Users.SingleOrDefault(u => u.EmailAddress.ToLower() == lower)?.ToCommonUser();
    }

    /// <summary>
    /// Creates a passwordless account for someone a licence was given to and mails them the
    /// account-setup message; the response carries the new user id.
    /// </summary>
    public async Task<StringResponse> CreateAccountForSubscriptionAsync(string firstName, string lastName, string emailAddress, bool isVerified,
        string invitorName, bool isForTeamBrainTrial, bool isForTeamBrainPurchase)
    {
        if (GetUserByEmailAddress(emailAddress) != null)
            return Response<StringResponse>.CreateError("An account with this email address already exists.");

        VulcanUser user = VulcanUser.CreateNew(emailAddress, emailAddress, "", firstName, lastName, isVerified, null, null, null);
        using (var dbContext = _userDbContextFactory.GetDbContext())
        {
            dbContext.Users.Add(user);
            await dbContext.SaveChangesAsync();
        }

        MessageTemplateType templateType = isForTeamBrainTrial ? MessageTemplateType.AccountSetupFromTeamBrainTrial
            : isForTeamBrainPurchase ? MessageTemplateType.AccountSetupFromTeamBrainPurchase
            : MessageTemplateType.AccountSetupFromSale;
        BasicResponse mailResponse = _mailManager.SendMessage(emailAddress, templateType,
            new Dictionary<string, string> { { "FromUser", invitorName }, { "EmailAddress", emailAddress } }, false);
        if (mailResponse.HasErrors())
            return Response<StringResponse>.CreateError(mailResponse.Errors);

        return StringResponse.CreateSuccess(user.Id.ToString());
    }

    public BasicResponse SendLicenseAssignedEmail(string emailAddress, string invitorName, string productName, bool isForTeamBrainTrial, bool isForTeamBrainPurchase)
    {
        MessageTemplateType templateType = isForTeamBrainTrial ? MessageTemplateType.TeamBrainTrialAssigned
            : isForTeamBrainPurchase ? MessageTemplateType.AddedToTeamBrainPurchase
            : MessageTemplateType.LicenseAssigned;
        return _mailManager.SendMessage(emailAddress, templateType,
            new Dictionary<string, string> { { "FromUser", invitorName }, { "ProductName", productName } }, false);
    }

    /// <summary>
    /// Recomputes the user's licence fields from the licence groups and saves them when they
    /// changed; false for an unknown user or no change.
    /// </summary>
    public bool UpdateLicenseInfo(Guid userId)
    {
        using var dbContext = _userDbContextFactory.GetDbContext();
        VulcanUser? user = dbContext.Users.SingleOrDefault(u => u.Id == userId);
        if (user == null || !_licenseManager.UpdateLicenseInfo(user))
            return false;

        dbContext.SaveChanges();
        return true;
    }

    /// <summary>
    /// Named users are the enabled users with IsNamed; concurrent users are the other users with a
    /// session active within TimeToCountConcurrentUserAsActive. Each is split by whether the user
    /// only reads brains.
    /// </summary>
    public async Task<UserCounts> GetUserCountsAsync()
    {
        List<CommonUser> users;
        using (var dbContext = _userDbContextFactory.GetDbContext())
        {
            users = dbContext.Users.Where(u => u.IsEnabled).ToList().Select(u => u.ToCommonUser()).ToList();
        }

        DateTime utcNow = DateTime.UtcNow;
        HashSet<Guid> activeUserIds = (await _userSessionCache.GetAllSessionsAsync())
            .Where(s => s.UserId.HasValue && s.LastRealActivity + TimeToCountConcurrentUserAsActive > utcNow)
            .Select(s => s.UserId!.Value)
            .ToHashSet();

        UserCounts counts = new UserCounts();
        foreach (CommonUser user in users)
        {
            bool isReadOnly = user.BrainAccessorUserType == BrainAccessorUserType.ReadOnly;
            if (user.IsNamed)
            {
                if (isReadOnly) counts.NamedReadOnlyUserCount++;
                else counts.NamedReadWriteUserCount++;
            }
            else if (activeUserIds.Contains(user.Id))
            {
                if (isReadOnly) counts.ConcurrentReadOnlyUserCount++;
                else counts.ConcurrentReadWriteUserCount++;
            }
        }

        return counts;
    }

    /// <summary>
    /// True with a message when the TeamBrainLicense has expired, expires within
    /// LicenseExpiryWarningPeriod, or any user count is above what it allows.
    /// </summary>
    public async Task<(bool, string)> IsLicenseExpiringOrExceeded()
    {
        DateTime utcNow = DateTime.UtcNow;
        if (_teamBrainLicense.ExpiryDateTime < utcNow)
            return (true, $"The license expired on {_teamBrainLicense.ExpiryDateTime:d}.");

        UserCounts counts = await GetUserCountsAsync();
        if (counts.NamedReadWriteUserCount > _teamBrainLicense.NamedReadWriteUserCount ||
            counts.ConcurrentReadWriteUserCount > _teamBrainLicense.ConcurrentReadWriteUserCount ||
            counts.NamedReadOnlyUserCount > _teamBrainLicense.NamedReadOnlyUserCount ||
            counts.ConcurrentReadOnlyUserCount > _teamBrainLicense.ConcurrentReadOnlyUserCount)
            return (true, "The number of users exceeds the license.");

        if (_teamBrainLicense.ExpiryDateTime - utcNow < LicenseExpiryWarningPeriod)
            return (true, $"The license expires on {_teamBrainLicense.ExpiryDateTime:d}.");

        return (false, "");
    }
}
