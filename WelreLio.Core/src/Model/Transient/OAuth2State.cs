using System;

namespace WelreLio.Core.Model.Transient;

/// <summary>
/// State carried through an OAuth2 linking flow; Id is matched against the state value returned by
/// the provider.
/// </summary>
public class OAuth2State
{
    public Guid Id { get; set; }              // Unique token/state value
    public Guid UserId { get; set; }          // User who started the flow
    public string RedirectUri { get; set; }   // Optional return path for redirect after linking
    public OAuth2ProviderType ProviderType { get; set; }
}
