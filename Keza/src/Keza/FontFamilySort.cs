/*
 * Lists the orders in which font families can be sorted.
 */
namespace Keza
{
    public enum FontFamilySort
    {
        Alpha = 0,
		Date = 1, // Add/Change/Fix Date
		Popularity = 2,
		Style = 3,
		Trending = 4,
	}
}
