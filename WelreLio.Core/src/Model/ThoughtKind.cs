using System.Reflection;

namespace WelreLio.Core.Model
{
	public enum ThoughtKind
	{
		/// <summary>
		/// Explicit values keep stored kinds stable; zero is Undefined, the default.
		/// </summary>
		[Obfuscation(Exclude=true)]
		Undefined = 0,

		[Obfuscation(Exclude=true)]
		Normal = 1,

		[Obfuscation(Exclude=true)]
		Type = 2,

		[Obfuscation(Exclude=true)]
		Event = 3,

		[Obfuscation(Exclude=true)]
		Tag = 4,

		[Obfuscation(Exclude=true)]
		System = 5,
		/// <summary>A picture thought of other editions (not made by this code base; declared so code that tests for it compiles).</summary>
		Picture = 6,
	}
}
