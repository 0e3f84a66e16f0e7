using System.Reflection;

namespace WelreLio.Core.Model
{
	public enum NavLocation
	{
		/// <summary>
		/// Zero is Undefined, the value a default-initialized field holds.
		/// </summary>
		[Obfuscation(Exclude=true)]
		Undefined = 0,

		[Obfuscation(Exclude=true)]
		Top,

		[Obfuscation(Exclude=true)]
		Left,

		[Obfuscation(Exclude=true)]
		Auto,

		/// <summary>Nav to the right of the content.</summary>
		[Obfuscation(Exclude=true)]
		Right,

		/// <summary>Nav below the content.</summary>
		[Obfuscation(Exclude=true)]
		Bottom,

		/// <summary>Nav shown in the notes area.</summary>
		[Obfuscation(Exclude=true)]
		Notes
	}
}
