/*
 * Which instances of a recurring event a change applies to; OnlyThisInstance is 0.
 */
namespace WelreLio.Core.Model
{
    public enum RecurringEventHandling
    {
        OnlyThisInstance,
        AllFollowingInstances,
        AllInstances
    }
}
