namespace Keza
{
	public enum Justification
	{
		[System.Reflection.Obfuscation(Exclude = true)]
		Unknown, // This is an error condition...

		[System.Reflection.Obfuscation(Exclude = true)]
		Default, // Normal is left on Windows/Linux and Default is Normal on macOS and higher abstraction levels.

		[System.Reflection.Obfuscation(Exclude = true)]
		Left,

		[System.Reflection.Obfuscation(Exclude = true)]
		Center,

		[System.Reflection.Obfuscation(Exclude = true)]
		Right,

		[System.Reflection.Obfuscation(Exclude = true)]
		Justify,
	}
}
