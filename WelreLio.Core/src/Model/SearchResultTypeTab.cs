/*
 * Result tabs for this brain, other brains, or all, numbered 0 to 2.
 */
namespace WelreLio.Core.Model
{
    public enum SearchResultTypeTab
    {
        This_Brain = 0,
        Other_Brain = 1,
        All = 2,
    }
}
