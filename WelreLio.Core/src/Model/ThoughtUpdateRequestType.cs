/*
 * Kinds of update request for a thought, from eviction to an icon refresh.
 */
namespace WelreLio.Core.Model
{
    public enum ThoughtUpdateRequestType
    {
        Eviction,
        EvictionWithDelete,
        Reload,
        IconUpdate
    }
}
