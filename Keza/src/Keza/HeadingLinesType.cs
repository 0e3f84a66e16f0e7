namespace Keza
{
	/// <summary>
	/// Any combination of the top and bottom lines being present or not...
	/// </summary>
	public enum HeadingLinesType
    {
		/// <summary>
		/// The values are bit flags, so Both equals Top plus Bottom, which is 3.
		/// </summary>
		[System.Reflection.Obfuscation(Exclude = true)]
		None = 0, // No line

		[System.Reflection.Obfuscation(Exclude = true)]
		Top = 1, // Only top - section

		[System.Reflection.Obfuscation(Exclude = true)]
		Bottom = 2, // Only bottom - page

		[System.Reflection.Obfuscation(Exclude = true)]
		Both = 3, // Both lines
	}
}
