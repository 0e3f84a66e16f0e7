/*
 * Links a user to a license group; LicenseDbContext keys it on LicenseGroupId plus UserId.
 */
namespace WelreLio.Cloud.UserManagement.Vulcan;

public class LicenseGroupMember
{
    public Guid LicenseGroupId { get; set; }
    public LicenseGroup LicenseGroup { get; set; }
    public Guid UserId { get; set; }
    public bool IsAdmin { get; set; }
}
