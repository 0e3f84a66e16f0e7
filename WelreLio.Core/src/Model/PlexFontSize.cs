/*
 * Five plex font sizes numbered 0 to 4, smallest to largest, so the numeric order matches the size
 * order.
 */
using System.Reflection;

namespace WelreLio.Core.Model
{
    public enum PlexFontSize
    {
        [Obfuscation(Exclude=true)]
        ExtraSmall = 0,

        [Obfuscation(Exclude=true)]
        Small = 1,

        [Obfuscation(Exclude=true)]
        Medium = 2,

        [Obfuscation(Exclude=true)]
        Large = 3,

        [Obfuscation(Exclude=true)]
        ExtraLarge = 4
    }
}
