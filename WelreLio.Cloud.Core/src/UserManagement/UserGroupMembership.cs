/*
 * Plain link record tying one member id to one group id, with its own timestamps.
 */
namespace WelreLio.Cloud.Core.UserManagement;

public sealed class UserGroupMembership
{
    public Guid Id { get; set; }
    public DateTime CreationDateTime { get; set; }
    public DateTime ModificationDateTime { get; set; }
    public Guid GroupId { get; set; }
    public Guid MemberId { get; set; }
}
