/*
 * Stores a user account row and projects it into the shared CommonUser model. CreateNew fills
 * registration defaults, such as a fresh Id, Free account type, enabled and named, while leaving
 * TrialStartDateTime null. LicenseManager.UpdateLicenseInfo later stamps that start date and
 * rewrites the account type, perpetual flag and services expiry from the user's license groups.
 * The trial expiry is derived from the start date on each read rather than kept as its own value.
 */
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Model;
using WelreLio.Core.Model;

namespace WelreLio.Cloud.UserManagement.Vulcan;

public sealed class VulcanUser
{
    public static VulcanUser CreateNew(
        string emailAddress,
        string username,
        string hashedPassword,
        string firstname,
        string lastname,
        bool isVerified,
        DateTime? salesApiSyncDateTime,
        bool? newsletter,
        bool? teamBrainInterest)
    {
        // CreationDateTime uses UTC, matching the UTC clock that TrialExpiryDateTime and the
        // license queries read.
        return new VulcanUser
        {
            Id = Guid.NewGuid(),
            EmailAddress = emailAddress,
            Username = username,
            HashedPassword = hashedPassword,
            UserType = UserType.Normal,
            FirstName = firstname,
            LastName = lastname,
            IsVerified = isVerified,
            OrganizationRole = OrganizationRole.None,
            CreationDateTime = DateTime.UtcNow,
            AccountType = AccountType.Free,
            SalesApiSyncDateTime = salesApiSyncDateTime,
            Newsletter = newsletter,
            TeamBrainInterest = teamBrainInterest,
            IsEnabled = true,
            IsNamed = true // We don't want to sent the "CloudRetrieveUsername" on the registration screen.
        };
    }
    
    public Guid Id { get; set; }
    public string EmailAddress { get; set; }
    public string HashedPassword { get; set; }
    public string EncryptedTwoFactorAuthSecret { get; set; }
    public string Salt { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Username { get; set; }
    public string Notes { get; set; }
    public Guid? MachineSignature { get; set; }
    public string StartingGroup { get; set; }
    public UserType UserType { get; set; }
    public bool IsVerified { get; set; }
    public Guid? OrganizationId { get; set; }
    public OrganizationRole OrganizationRole { get; set; }
    public bool HasPerpetualLicense { get; set; }
    public DateTime ServicesExpiry { get; set; }
    public DateTime CreationDateTime { get; set; }
    public DateTime? TrialStartDateTime { get; set; }
    public AccountType AccountType { get; set; }
    public DateTime? SalesApiSyncDateTime { get; set; }
    public bool? Newsletter { get; set; }
    public bool? TeamBrainInterest { get; set; }
    public int FailedAuthenticationAttemptCount { get; set; }
    public DateTime? LastFailedAuthenticationDateTime { get; set; }
    public DateTime? LastSuccessfulAuthenticationDateTime { get; set; }
    public bool IsNamed { get; set; }
    public bool IsEnabled { get; set; }
    /// <summary>
    /// Thirty days after the trial start, computed on each read. For example, a start on day 10
    /// gives an expiry on day 40; with no start yet, it is now plus 30 and keeps moving until a
    /// start is stored.
    /// </summary>
    public DateTime TrialExpiryDateTime {
        get
        {
            return (TrialStartDateTime ?? DateTime.UtcNow).AddDays(30);
        }
    }

    /// <summary>
    /// Copies profile and license fields but exposes only whether a password hash or two-factor
    /// secret is present, not their values; Salt and MachineSignature are not carried over.
    /// TrialExpiryDateTime is evaluated once here, so the copy holds a fixed value.
    /// </summary>
    public CommonUser ToCommonUser()
    {
        return new CommonUser
        {
            Id = Id,
            EmailAddress = EmailAddress,
            Username = Username,
            UserType = UserType,
            FirstName = FirstName,
            LastName = LastName,
            Notes = Notes,
            IsVerified = IsVerified,
            IsTwoFactorAuthEnabled = !string.IsNullOrEmpty(EncryptedTwoFactorAuthSecret),
            HasPassword = !string.IsNullOrEmpty(HashedPassword),
            OrganizationId = OrganizationId,
            OrganizationRole = OrganizationRole,
            HasPerpetualLicense = HasPerpetualLicense,
            ServicesExpiry = ServicesExpiry,
            TrialExpiryDateTime = TrialExpiryDateTime,
            AccountType = AccountType,
            IsNamed = IsNamed,
            IsEnabled = IsEnabled,
            LastSuccessfulAuthenticationDateTime = LastSuccessfulAuthenticationDateTime
        };
    }
}
