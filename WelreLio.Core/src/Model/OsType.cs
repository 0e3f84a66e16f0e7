/*
 * Operating system or host the code runs on, Unknown 0 through Browser 6. Values are implicit
 * after Unknown, so a member inserted mid-list would renumber every later one.
 */
using System.Reflection;

namespace WelreLio.Core.Model
{
    public enum OsType
    {
        [Obfuscation(Exclude=true)]
        Unknown = 0,

        [Obfuscation(Exclude=true)]
        Windows,

        [Obfuscation(Exclude=true)]
        MacOs,

        [Obfuscation(Exclude=true)]
        Android,

        [Obfuscation(Exclude=true)]
        Ios,

        [Obfuscation(Exclude=true)]
        Linux,

        /// <summary>Running inside a web browser (web host).</summary>
        [Obfuscation(Exclude=true)]
        Browser,
    }
}
