/*
 * Plain record of a named user group with its Id and timestamps.
 */
namespace WelreLio.Cloud.Core.UserManagement;

public sealed class UserGroup
{
    public Guid Id { get; set; }
    public DateTime CreationDateTime { get; set; }
    public DateTime ModificationDateTime { get; set; }
    public string Name { get; set; }
}
