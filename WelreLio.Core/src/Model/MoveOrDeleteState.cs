/*
 * State for a move or delete; values start at Ready 1, so the default 0 names no state.
 */
using System.Reflection;

namespace WelreLio.Core.Model
{
	public enum MoveOrDeleteState
	{
		[Obfuscation(Exclude=true)]
		Ready = 1,

		[Obfuscation(Exclude=true)]
		Locked,

		[Obfuscation(Exclude=true)]
		ReadOnly,

		[Obfuscation(Exclude=true)]
		UnknownNotReady
	}
}
