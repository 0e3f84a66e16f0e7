using System.Security.Claims;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace WelreLio.Cloud.Core;

/// <summary>
/// Validates an ID token issued by the configured Auth0 tenant for the native client: signature
/// against the tenant's published keys, issuer, audience and lifetime.
/// </summary>
public class Auth0TokenValidator
{
    private readonly CloudConfiguration cloudConfiguration;
    private readonly ConfigurationManager<OpenIdConnectConfiguration> configurationManager;
    private readonly JsonWebTokenHandler tokenHandler = new();

    public Auth0TokenValidator(CloudConfiguration cloudConfiguration)
    {
        this.cloudConfiguration = cloudConfiguration;
        configurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(
            $"https://{cloudConfiguration.Auth0Domain}/.well-known/openid-configuration",
            new OpenIdConnectConfigurationRetriever());
    }

    /// <summary>
    /// Throws SecurityTokenException when the token does not validate.
    /// </summary>
    public async Task<ClaimsPrincipal> ValidateTokenAsync(string idToken)
    {
        OpenIdConnectConfiguration openIdConfiguration = await configurationManager.GetConfigurationAsync(CancellationToken.None);
        TokenValidationResult result = await tokenHandler.ValidateTokenAsync(idToken, new TokenValidationParameters
        {
            ValidIssuer = $"https://{cloudConfiguration.Auth0Domain}/",
            ValidAudience = cloudConfiguration.Auth0NativeClientId,
            IssuerSigningKeys = openIdConfiguration.SigningKeys,
        });

        if (!result.IsValid)
            throw result.Exception as SecurityTokenException ?? new SecurityTokenException(result.Exception?.Message ?? "Invalid token.");

        return new ClaimsPrincipal(result.ClaimsIdentity);
    }
}
