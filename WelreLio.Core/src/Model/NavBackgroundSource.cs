/*
 * Source of the nav background, plex or content; Plex is 0 and the default.
 */
using System.Reflection;

namespace WelreLio.Core.Model
{
	public enum NavBackgroundSource
	{
		[Obfuscation(Exclude=true)]
		Plex = 0,

		[Obfuscation(Exclude=true)]
		Content = 1
	}
}
