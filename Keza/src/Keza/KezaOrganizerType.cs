/*
 * Names the organizer layouts, from Simple to SingleLine.
 */
namespace Keza
{
	public enum KezaOrganizerType
	{
		/// <summary>
		/// These members have no explicit values, so they number 0 to 4 and reordering them changes
		/// those numbers.
		/// </summary>
		[System.Reflection.Obfuscation(Exclude = true)]
		Simple,
		[System.Reflection.Obfuscation(Exclude = true)]
		Borderless,
		[System.Reflection.Obfuscation(Exclude = true)]
		AutoScaling,
		[System.Reflection.Obfuscation(Exclude = true)]
		MultiColumn,
		[System.Reflection.Obfuscation(Exclude = true)]
		SingleLine,
	}
}
