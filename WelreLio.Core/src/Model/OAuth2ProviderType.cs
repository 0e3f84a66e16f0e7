/*
 * External sign-in providers; only Google at 1, so the default 0 has no name.
 */
using System.Reflection;

namespace WelreLio.Core.Model
{
    public enum OAuth2ProviderType
    {
        [Obfuscation(Exclude=true)]
        Google = 1,
    }
}
