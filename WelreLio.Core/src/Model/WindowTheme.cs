/*
 * Window theme choices; FollowOS is 0 and the default.
 */
namespace WelreLio.Core.Model
{
	public enum WindowTheme
	{
		FollowOS,
		Dark,
		Light,
		FollowBrainTheme
	}
}
