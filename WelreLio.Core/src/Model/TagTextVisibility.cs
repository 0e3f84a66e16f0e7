/*
 * When a tag's text shows; values start at DoNotShow 1, so default 0 names none.
 */
using System.Reflection;

namespace WelreLio.Core.Model
{
    public enum TagTextVisibility
    {
        [Obfuscation(Exclude=true)]
        DoNotShow = 1,

        [Obfuscation(Exclude=true)]
        ShowOnHover,

        [Obfuscation(Exclude=true)]
        AlwaysShow
    }
}
