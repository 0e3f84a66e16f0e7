/*
 * Scope of a search, numbered 0 to 5; None is 0 and the default.
 */
namespace WelreLio.Core.Model
{
    public enum SearchType
    {
        None = 0,
        CurrentBrain = 1,
        OtherBrains = 2,
        PublicBrains = 3,
        FullSearch = 4,
        GetAllInBrain = 5,
    }
}
