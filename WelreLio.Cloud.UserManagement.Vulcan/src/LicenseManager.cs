using Microsoft.EntityFrameworkCore;
using System.Net.Mail;
using WelreLio.Cloud.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;

namespace WelreLio.Cloud.UserManagement.Vulcan;

/// <summary>
/// Works out each user's effective license from group memberships and manages membership rows;
/// every call opens and disposes its own context.
/// </summary>
public class LicenseManager
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Cloud.UserManagement.Vulcan.LicenseManager");
    
    /// <summary>
    /// Used only for notification product names; a SKU missing here makes GetProductNameFromSku
    /// throw.
    /// </summary>
    private static readonly Dictionary<string, string> _skuToProductName = new Dictionary<string, string>
    {
        // Team Brain
        { "TBYRSUB", "TeamBrain" }, // Roadmap SKU
        { "TBMOSUB", "TeamBrain" }, // Roadmap SKU
        // Professional Common
        { "BrCYr", "Pro Combo" },
        { "BrSMo", "Pro Service" }, // Roadmap SKU
        { "BrLNa", "Pro License" },
        { "BrSYr", "Pro Service" }, // Pro 3 years service
        // Professional Special    
        { "BrLEx", "Pro License"},
        // Professional Upgrade
        { "WBMOSUB", "WB Service" },
        { "WBYRSUB", "WB Service" }
    };

    /// <summary>
    /// SKUs missing here, including the WB ones and "BrLEx", count as ServicesOnly.
    /// </summary>
    private static readonly Dictionary<string, AccountType> _skuToAccountType = new Dictionary<string, AccountType>
    {
        // Team Brain
        { "TBYRSUB", AccountType.TeamBrain }, // Roadmap SKU
        { "TBMOSUB", AccountType.TeamBrain }, // Roadmap SKU
        // Professional Common
        { "BrCYr", AccountType.Pro },
        { "BrSMo", AccountType.Pro }, // Roadmap SKU
        { "BrLNa", AccountType.Pro },
        { "BrSYr", AccountType.Pro }, // Pro 3 years service
    };

    private LicenseDbContextFactory _licenseDbContextFactory;
    private CloudConfiguration _cloudConfiguration;

    // Pay status values that are considered valid.
    // FYI, the owner should always be an admin, so when a license group switches to cancelled, all members lose their license permissions.
    private HashSet<string> _validPayStatuses = new HashSet<string> { "ACTIVE", "ACTIVE-FREE", "ACTIVE-LICENSE", "PERPETUAL" };

    // This is the minimum data that need to satisfy the version 9 services requirement.
    private readonly DateTime Version9MinimumServicesDateTime = new DateTime(2016, 1, 29);

    public LicenseManager(
        LicenseDbContextFactory licenseDbContextFactory,
        CloudConfiguration cloudConfiguration)
    {
        _licenseDbContextFactory = licenseDbContextFactory;
        _cloudConfiguration = cloudConfiguration;
    }

    /// <summary>
    /// Recomputes license fields on the given user in memory and returns true if any changed;
    /// saving is up to the caller.
    /// </summary>
    internal bool UpdateLicenseInfo(VulcanUser user)
    {
        bool changed = false;

        bool hasPerpetualLicense;
        AccountType accountType;
        DateTime servicesExpiry;
        GetBestLicenseInfoForUser(user.ToCommonUser(), out hasPerpetualLicense, out accountType, out servicesExpiry);

        if (user.HasPerpetualLicense != hasPerpetualLicense)
        {
            user.HasPerpetualLicense = hasPerpetualLicense;
            changed = true;
        }

        if (user.AccountType != accountType)
        {
            user.AccountType = accountType;
            changed = true;
        }

        // Keeps the date and moves the time to 23:59:59, e.g. 2024-03-05 08:10 becomes 2024-03-05
        // 23:59:59, so service lasts through the last day.
        servicesExpiry = new DateTime(servicesExpiry.Year, servicesExpiry.Month, servicesExpiry.Day, 23, 59, 59);
        if (user.ServicesExpiry != servicesExpiry)
        {
            user.ServicesExpiry = servicesExpiry;
            changed = true;
        }

        //
        // Misc
        //

        // 4007b - Make sure we don't have a user with an unknown account type.
        if (user.AccountType == AccountType.Unknown)
        {
            user.AccountType = AccountType.Free;
            changed = true;
        }

        // 4996 - Update the trial start date to ensure that the trial system works as intended.
        if (user.TrialStartDateTime == null)
        {
            user.TrialStartDateTime = DateTime.UtcNow;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// The result is never null: with requirePerpetual false, GetBestLicenseGroup always falls back
    /// to a trial mock.
    /// </summary>
    private void GetBestLicenseInfoForUser(CommonUser user, out bool isPerpetual, out AccountType accountType, out DateTime expiration)
    {
        isPerpetual = false;

        // priority is [paid non-perpetual] -> [paid perpetual] -> free
        // within the same category, priority is [non-expired] -> [expired]

        LicenseGroup bestLicenseGroup;
        // Despite the parameter name, passing true keeps only AllowPerpetual groups, first
        // unexpired ones, then expired ones with a valid pay status.
        LicenseGroup bestNonPerpetualLicenseGroup = GetBestLicenseGroup(user, true);

        // 4473: Only use the license if it is recent enough.
        if (bestNonPerpetualLicenseGroup == null || bestNonPerpetualLicenseGroup.Expiration < Version9MinimumServicesDateTime)
        {
            // Also use the perpetual services to take this into account.
            bestLicenseGroup = GetBestLicenseGroup(user, false);
        }
        else
        {
            bestLicenseGroup = bestNonPerpetualLicenseGroup;
        }

        // When AllowPerpetual is set, the non-filtered pick, which ranks by account type first,
        // replaces the group chosen so far.
        if (bestLicenseGroup.AllowPerpetual)
        {
            isPerpetual = true;

            // But still use the perpetual licenses if they are better.
            LicenseGroup bestPerpetualGroup = GetBestLicenseGroup(user, false);
            if (bestPerpetualGroup != bestLicenseGroup)
            {
                bestLicenseGroup = bestPerpetualGroup;
            }
        }

        // Hack - On enterprise server, we use the user's account type, because this user did not buy a license group, we are using a local fake one in this case.
        if (_cloudConfiguration.IsEnterpriseServer)
        {
            accountType = user.AccountType;
        }
        else
        {
            accountType = GetAccountTypeFromSku(bestLicenseGroup.Sku);
        }

        // ServicesOnly users, trial mocks included, get DateTime.MinValue, which UpdateLicenseInfo
        // then sets to 23:59:59 on that day.
        if (accountType == AccountType.Free)
        {
            // We don't want to show a trial expiry for this user since he doesn't have any service.
            expiration = DateTime.MinValue;
        }
        else
        {
            expiration = bestLicenseGroup.Expiration;
        }
    }

    /// <summary>
    /// Unknown or mock SKUs fall back to ServicesOnly and never throw; a null SKU would throw from
    /// the dictionary lookup.
    /// </summary>
    public static AccountType GetAccountTypeFromSku(string sku)
    {
        if (_skuToAccountType.ContainsKey(sku))
        {
            return _skuToAccountType[sku];
        }
        return AccountType.Free;
    }

    /// <summary>
    /// Throws for SKUs outside _skuToProductName, so AddUserToGroupAsync fails for existing users
    /// in such groups.
    /// </summary>
    public static string GetProductNameFromSku(string sku)
    {
        if (_skuToProductName.ContainsKey(sku))
        {
            return _skuToProductName[sku];
        }

        throw new ArgumentException("Unexpected sku: " + sku);
    }

    /// <summary>
    /// Returns true if the first sku is better than the 2nd one, given our preference rules.
    /// </summary>
    private bool IsFirstSkuAccountTypeBetter(string sku1, string sku2)
    {
        var accountType1 = LicenseManager.GetAccountTypeFromSku(sku1);
        var accountType2 = LicenseManager.GetAccountTypeFromSku(sku2);

        // If both are the same, neither is better.
        if (accountType1 == accountType2)
        {
            return false;
        }

        // TB Pro is always better than everything else.
        if (accountType1 == AccountType.TeamBrain)
        {
            return true;
        }

        // Paid upgrade is only better than paid free if they are different.
        if (accountType1 == AccountType.Pro && accountType2 == AccountType.Free)
        {
            return true;
        }

        // Fall back to false.
        return false;
    }

    /// <summary>
    /// Returns the best license group for the user. If the user has no paid license group, return a local "fake" one for the trial.
    /// </summary>
    /// <remarks>
    /// Note the "fake" license group use for the trial is bogus as a real license group for Team Brain,
    /// since it doesn't have an owner and will be shared to every user. Use it for the FE only!
    /// </remarks>
    private LicenseGroup GetBestLicenseGroup(CommonUser user, bool requirePerpetual)
    {
        // Enterprise servers never query the database; every call returns a fresh mock that
        // expires 15 days from now.
        if (_cloudConfiguration.IsEnterpriseServer)
        {
            if (user.AccountType == AccountType.TestTeamBrainPro)
            {
                return LicenseGroup.CreateMock(AccountType.TestTeamBrainPro, user.Id, DateTime.UtcNow.AddDays(15));
            }
            return LicenseGroup.CreateMock(AccountType.TeamBrain, user.Id, DateTime.UtcNow.AddDays(15));
        }

        LicenseGroup bestLicenseGroup = null;

        // Keep track of non-licenses and assigned licenses separately, user can't mix them.
        var nonAssignedGroups = GetLicenseGroupMemberships(user.Id, false);
        // Only unexpired memberships are read here, so an expired group never competes with a live
        // one.
        foreach (LicenseGroupMember member in nonAssignedGroups)
        {
            LicenseGroup licenseGroup = member.LicenseGroup;
            if (requirePerpetual)
            {
                // Only look for perpetual license groups.
                if (licenseGroup.AllowPerpetual)
                {
                    if (bestLicenseGroup == null)
                    {
                        bestLicenseGroup = licenseGroup;
                    }
                    else
                    {
                        // If this is for perpetual, only take into account the "AllowPerpetual" groups and ignore the rest.
                        if (licenseGroup.Expiration > bestLicenseGroup.Expiration)
                        {
                            bestLicenseGroup = licenseGroup;
                        }
                    }
                }
            }
            else
            {
                // Return the best license group. A priority is given to the SKU type as all perpetual licenses grant permanent service.
                if (bestLicenseGroup == null)
                {
                    bestLicenseGroup = licenseGroup;
                }
                else if (IsFirstSkuAccountTypeBetter(licenseGroup.Sku, bestLicenseGroup.Sku))
                {
                    bestLicenseGroup = licenseGroup;
                }
                else if (GetAccountTypeFromSku(licenseGroup.Sku) == GetAccountTypeFromSku(bestLicenseGroup.Sku) &&
                         licenseGroup.Expiration > bestLicenseGroup.Expiration)
                {
                    bestLicenseGroup = licenseGroup;
                }
            }
        }

        // Expired groups are checked only when no unexpired membership qualified, and then only
        // AllowPerpetual groups with a valid pay status.
        if (bestLicenseGroup == null)
        {
            foreach (LicenseGroupMember member in GetLicenseGroupMemberships(user.Id, true))
            {
                LicenseGroup licenseGroup = member.LicenseGroup;
                if (licenseGroup.AllowPerpetual)
                {
                    if (bestLicenseGroup == null)
                    {
                        bestLicenseGroup = licenseGroup;
                    }
                    else
                    {
                        if (licenseGroup.Expiration > bestLicenseGroup.Expiration)
                        {
                            bestLicenseGroup = licenseGroup;
                        }
                    }
                }
            }
        }

        // If we only need a paid license group, don't automatically fallback on a "fake" one.
        if (bestLicenseGroup == null && !requirePerpetual)
        {
            // Create a fake license group mockup for the trial.
            bestLicenseGroup = LicenseGroup.CreateMock(AccountType.Free, user.Id, user.TrialExpiryDateTime);
        }

        return bestLicenseGroup;
    }

    //
    // License Group APIs
    //
    public LicenseGroup GetLicenseGroupFromSubscription(int subscriptionId) // Can return null if not found
    {
        using (var dbContext = _licenseDbContextFactory.GetDbContext())
        {
            // Returns the first match if several groups share the subscription id.
            return dbContext.LicenseGroups.Where(l => l.SubscriptionId == subscriptionId).FirstOrDefault();
        }
    }

    /// <summary>
    /// Compares raw SKUs, so on enterprise servers the TeamBrainPro mock with "TBYRSUB" counts as
    /// active.
    /// </summary>
    public bool HasActiveTeamBrainLicense(CommonUser user)
    {
        var licenseGroup = GetBestLicenseGroup(user, false);
        return licenseGroup.Sku == "TBYRSUB" || licenseGroup.Sku == "TBMOSUB";
    }

    //
    // LicenseGroupMember APIs
    //
    private List<LicenseGroupMember> GetLicenseGroupMemberships(Guid userId, bool perpetual)
    {
        using (var dbContext = _licenseDbContextFactory.GetDbContext())
        {
            if (!perpetual)
            {
                // Only fetch non-expired licenses
                return dbContext.LicenseGroupMembers.Where(m => m.UserId == userId && m.LicenseGroup.Expiration > DateTime.UtcNow).Include(m => m.LicenseGroup).ToList();
            }

            // Fetch all expired licenses that allows perpetual and where PayStatus is valid.
            return dbContext.LicenseGroupMembers.Where(m => m.UserId == userId && m.LicenseGroup.AllowPerpetual && _validPayStatuses.Contains(m.LicenseGroup.PayStatus)).Include(m => m.LicenseGroup).ToList();
        }
    }

    public void DeleteAllLicenseGroupMembershipsForUser(Guid userId)
    {
        using (var dbContext = _licenseDbContextFactory.GetDbContext())
        {
            foreach (LicenseGroupMember member in dbContext.LicenseGroupMembers.Where(m => m.UserId == userId).ToList())
            {
                dbContext.Remove(member);
            }
            dbContext.SaveChanges();
        }
    }

    public List<LicenseGroupMember> GetLicenseGroupMembers(Guid licenseGroupId)
    {
        using (var dbContext = _licenseDbContextFactory.GetDbContext())
        {
            return dbContext.LicenseGroupMembers.Where(m => m.LicenseGroupId == licenseGroupId).Include(m => m.LicenseGroup).ToList();
        }
    }

    public List<LicenseGroup> GetAdminableLicenseGroups(Guid userId, bool includeCancelled)
    {
        using (var dbContext = _licenseDbContextFactory.GetDbContext())
        {
            // Groups the user administers as a member; groups the user owns are read separately
            // below.
            List<LicenseGroup> adminLicenses = dbContext.LicenseGroupMembers
                .Where(m => m.IsAdmin && m.UserId == userId && (includeCancelled || _validPayStatuses.Contains(m.LicenseGroup.PayStatus)))
                .Include(m => m.LicenseGroup)
                .Select(m => m.LicenseGroup)
                .ToList();

            List<LicenseGroup> ownedLicenses = dbContext.LicenseGroups.Where(l => l.OwnerId == userId && (includeCancelled || _validPayStatuses.Contains(l.PayStatus))).ToList();

            // Union removes duplicates by reference, so a group loaded by both queries can appear
            // twice if the context returns two separate instances.
            List<LicenseGroup> licenseGroups = adminLicenses.Union(ownedLicenses).ToList();
            // Sorted by CompareTo, latest expiration first.
            licenseGroups.Sort();

            return licenseGroups;
        }
    }

    /// <summary>
    /// Same as above but for non-admin memberships only, ordered latest expiration first.
    /// </summary>
    public List<LicenseGroup> GetAssignedLicenseGroups(Guid userId, bool includeCancelled)
    {
        using (var dbContext = _licenseDbContextFactory.GetDbContext())
        {
            var licenseGroups = dbContext.LicenseGroupMembers
                .Where(m => !m.IsAdmin && m.UserId == userId && (includeCancelled || _validPayStatuses.Contains(m.LicenseGroup.PayStatus)))
                .Include(m => m.LicenseGroup)
                .Select(m => m.LicenseGroup)
                .ToList();

            licenseGroups.Sort();

            return licenseGroups;
        }
    }

    /// <summary>
    /// Update attaches the detached member as modified, so every column is written back.
    /// </summary>
    public void Update(LicenseGroupMember member)
    {
        using (var dbContext = _licenseDbContextFactory.GetDbContext())
        {
            dbContext.Update(member);
            dbContext.SaveChanges();
        }
    }

    public void Remove(LicenseGroupMember member)
    {
        using (var dbContext = _licenseDbContextFactory.GetDbContext())
        {
            dbContext.Remove(member);
            dbContext.SaveChanges();
        }
    }

    /// <summary>
    /// Creates the account if the email is unknown, otherwise emails the existing user, then adds a
    /// non-admin membership and refreshes the user's license info.
    /// </summary>
    public async Task AddUserToGroupAsync(VulcanUserManager userManager, LicenseGroup licenseGroup, string email, string invitorName, bool isForTeamBrainTrial = false, bool isForTeamBrainPurchase = false)
    {
        // Check if the user already exists.
        CommonUser user = userManager.GetUserByEmailAddress(email);
        if (user == null)
        {
            // Create the new account.
            // 3732: We are preventing the customer from changing his account email address, so this can be false.
            StringResponse createAccountResponse = await userManager.CreateAccountForSubscriptionAsync("", "", email, true, invitorName, isForTeamBrainTrial, isForTeamBrainPurchase);
            if (!createAccountResponse.IsSuccess())
            {
                // Only the first error is surfaced; no membership row is written when account
                // creation fails.
                throw new Exception(createAccountResponse.Errors[0]);
            }
            // Loaded again so the new account's Id is available for the membership row.
            user = userManager.GetUserByEmailAddress(email);
        }
        else
        {
            // Notify the existing user.
            userManager.SendLicenseAssignedEmail(email, invitorName, GetProductNameFromSku(licenseGroup.Sku), isForTeamBrainTrial, isForTeamBrainPurchase);
        }

        // Add the user to the license group.
        using (var dbContext = _licenseDbContextFactory.GetDbContext())
        {
            var newMember = new LicenseGroupMember
            {
                LicenseGroupId = licenseGroup.Id,
                IsAdmin = false,
                UserId = user.Id
            };

            // Adding a user who is already a member breaks the composite key, and SaveChanges
            // throws after the notice email has gone out.
            dbContext.Add(newMember);
            dbContext.SaveChanges();
        }

        userManager.UpdateLicenseInfo(user.Id);
    }
}
