using WelreLio.Core.Model;

namespace WelreLio.Cloud.Core;

/// <summary>
/// Hands out the registered IOAuth2Helper for each OAuth2 provider.
/// </summary>
public class OAuth2HelperFactory
{
    private readonly Dictionary<OAuth2ProviderType, IOAuth2Helper> helpers;

    public OAuth2HelperFactory(IEnumerable<IOAuth2Helper> oAuth2Helpers)
    {
        helpers = oAuth2Helpers.ToDictionary(h => h.OAuth2ProviderType);
    }

    /// <summary>
    /// Throws when no helper is registered for the provider.
    /// </summary>
    public IOAuth2Helper Get(OAuth2ProviderType providerType)
    {
        if (!helpers.TryGetValue(providerType, out IOAuth2Helper? helper))
            throw new InvalidOperationException($"No OAuth2 helper is registered for {providerType}.");
        return helper;
    }
}
