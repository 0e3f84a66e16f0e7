/*
 * Which brains a search covers; None is 0 and the default.
 */
namespace WelreLio.Core.Model
{
    public enum SearchFilterType
    {
        None = 0,
        Your_Brains = 1,
        Shared_With_You = 2,
        Favorite_Public = 3,
        Public = 4,
    }
}
