using WelreLio.Cloud.Core.Model;
using WelreLio.Cloud.Core.UserManagement;
using WelreLio.Core.Model;

namespace WelreLio.Cloud.Core;

/// <summary>
/// The user as the user managers hand it out: profile, licence fields and whether a password or a
/// two-factor secret is set, never the secrets themselves.
/// </summary>
public class CommonUser
{
    public Guid Id { get; set; }
    public string EmailAddress { get; set; }
    public string Username { get; set; }
    public UserType UserType { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Notes { get; set; }
    public bool IsVerified { get; set; }
    public bool IsTwoFactorAuthEnabled { get; set; }
    public bool HasPassword { get; set; }
    public Guid? OrganizationId { get; set; }
    public OrganizationRole OrganizationRole { get; set; }
    public bool HasPerpetualLicense { get; set; }
    public DateTime ServicesExpiry { get; set; }
    public DateTime TrialExpiryDateTime { get; set; }
    public AccountType AccountType { get; set; }
    public bool IsNamed { get; set; }
    public bool IsEnabled { get; set; }
    public DateTime? LastSuccessfulAuthenticationDateTime { get; set; }

    /// <summary>
    /// Admin readers and Free or ReadOnly accounts only read brains; everyone else reads and writes.
    /// </summary>
    public BrainAccessorUserType BrainAccessorUserType =>
        UserType == UserType.AdminReader || AccountType == AccountType.Free || AccountType == AccountType.ReadOnly
            ? BrainAccessorUserType.ReadOnly
            : BrainAccessorUserType.ReadWrite;

    /// <summary>
    /// Name and email address, e.g. "Ann Lee (ann@example.com)".
    /// </summary>
    public string DisplayIdText => $"{FirstName} {LastName} ({EmailAddress})";

    public string ServicesInfoText =>
        ServicesExpiry > DateTime.UtcNow ? $"Services until {ServicesExpiry:yyyy-MM-dd}" : "No active services";

    public string GetPerpetualVersionInfoText(UserManagementUtils userManagementUtils)
    {
        Version version = userManagementUtils.GetMaxPerpetualVersion(this, false);
        return version > new Version(0, 0) ? $"Version {version}" : "None";
    }
}
