/*
 * Role within an organization; None (0) is the default.
 */
namespace WelreLio.Cloud.Core.Model
{
    public enum OrganizationRole
    {
        None = 0,
        User = 1,
        Admin = 2,
    }
}
