/*
 * Models a purchased block of licenses with its owner, SKU, seat count, validity window and pay
 * status, and orders groups so later expirations come first. CreateMock builds an unsaved
 * in-memory group from an account type, which LicenseManager uses when no stored group applies.
 */
using System.ComponentModel.DataAnnotations;
using WelreLio.Core.Model;

namespace WelreLio.Cloud.UserManagement.Vulcan;

public class LicenseGroup : IComparable
{
    [Key]
    public Guid Id { get; set; }
    public Guid OwnerId { get; set; }
    public string Sku { get; set; }
    public int Licenses { get; set; }
    public DateTime Expiration { get; set; }
    public int SubscriptionId { get; set; }
    public string PayStatus { get; set; }
    public bool AllowPerpetual { get; set; }
    public bool IsValid { get; set; }
    public DateTime Start { get; set; }

    /// <summary>
    /// Every instance, including ones EF Core materializes, first gets a fresh random Id; loaded
    /// rows then overwrite it.
    /// </summary>
    public LicenseGroup()
    {
        Id = Guid.NewGuid();
    }

    public override string ToString()
    {
        return string.Format("Id: {0}. OwnerId: {1}. Sku: {2}. Licenses: {3}. Expiration: {4}. SubscriptionId: {5}. AllowPerpetual: {6}. IsValid: {7}. Start: {8}.",
            Id, OwnerId, Sku, Licenses, Expiration, SubscriptionId, AllowPerpetual, IsValid, Start);
    }

    /// <summary>
    /// Sorts by descending Expiration: a group expiring later compares as smaller and lands first
    /// in List.Sort. A null or non-LicenseGroup argument returns -1.
    /// </summary>
    public int CompareTo(object obj)
    {
        var licenseGroup = obj as LicenseGroup;
        if (licenseGroup == null)
        {
            return -1;
        }

        var comparison = -Expiration.CompareTo(licenseGroup.Expiration);
        return comparison;
    }

    private static string GetSkuForAccountType(AccountType accountType)
    {
        switch (accountType)
        {
            case AccountType.Pro:
                return "BrSYr";
            case AccountType.TeamBrain:
                return "TBYRSUB"; // TeamBrain 3GB Year Subscription
            // Account types without a mapping get "-", which GetAccountTypeFromSku in
            // LicenseManager treats as Free.
            default:
                return "-";
        }
    }

    public static LicenseGroup CreateMock(AccountType accountType, Guid userId, DateTime expiration)
    {
        var sku = GetSkuForAccountType(accountType);
        return new LicenseGroup
        {
            Sku = sku,
            OwnerId = userId,
            Expiration = expiration,
            Licenses = 1,
            AllowPerpetual = false,
            IsValid = true
        };
    }
}
