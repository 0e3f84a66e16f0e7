/*
 * Log severities from Debug 0 to Error 3, so a higher number means a more severe level.
 */
using System.Reflection;

namespace WelreLio.Core.Model
{
    public enum LogLevel
    {
        [Obfuscation(Exclude=true)]
        Debug = 0,

        [Obfuscation(Exclude=true)]
        Info = 1,

        [Obfuscation(Exclude=true)]
        Warn = 2,

        [Obfuscation(Exclude=true)]
        Error = 3
    }
}
