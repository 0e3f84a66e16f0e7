/*
 * Shape of the plex background gradient, Radial 0 or Horizontal 1, as passed to
 * IPlatformGraphics.DrawBackground.
 */
using System.Reflection;

namespace WelreLio.Core.Model
{
    public enum PlexBackgroundGradientStyle
    {
        [Obfuscation(Exclude=true)]
        Radial = 0,

        [Obfuscation(Exclude=true)]
        Horizontal = 1,
    }
}
