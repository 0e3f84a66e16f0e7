/*
 * Which mentioned thought names apply; FullMatches is set to 3, the next value after All 2.
 */
namespace WelreLio.Core.Model
{
	public enum NotesMentionedThoughtNamesPreferences
	{
		None = 0,

		IgnoreCommonWords,

		All,

		FullMatches = 3,
	}
}
