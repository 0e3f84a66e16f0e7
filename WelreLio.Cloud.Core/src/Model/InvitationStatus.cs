/*
 * Lifecycle of an invitation; Pending is 0 and is the default.
 */
namespace WelreLio.Cloud.Core.Model
{
    public enum InvitationStatus
    {
        Pending = 0,
        Accepted = 1,
        Rejected = 2,
        Cancelled = 3,
    }
}
