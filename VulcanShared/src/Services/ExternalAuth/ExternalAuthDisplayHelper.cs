namespace VulcanShared.Services.ExternalAuth;

/// <summary>
/// Names of the social identity providers: the Auth0 connection that signs in with each, and the
/// name shown to the user.
/// </summary>
public static class ExternalAuthDisplayHelper
{
    static readonly Dictionary<SocialProvider, string> Connections = new()
    {
        [SocialProvider.Google] = "google-oauth2",
        [SocialProvider.Apple] = "apple",
        [SocialProvider.Microsoft] = "windowslive",
        [SocialProvider.Github] = "github",
        [SocialProvider.LinkedIn] = "linkedin",
        [SocialProvider.Facebook] = "facebook",
        [SocialProvider.X] = "twitter",
        [SocialProvider.Slack] = "sign-in-with-slack",
    };

    public static string GetAuth0Connection(SocialProvider provider) => Connections[provider];

    /// <summary>
    /// "google-oauth2" or "Google" gives "Google", "windowslive" gives "Microsoft"; anything else
    /// is returned as it is.
    /// </summary>
    public static string GetDisplayName(string connectionOrProvider)
    {
        foreach (var (provider, connection) in Connections)
        {
            if (string.Equals(connection, connectionOrProvider, StringComparison.OrdinalIgnoreCase)
                || string.Equals(provider.ToString(), connectionOrProvider, StringComparison.OrdinalIgnoreCase))
                return provider == SocialProvider.Github ? "GitHub" : provider.ToString();
        }
        return connectionOrProvider;
    }
}
