using WelreLio.Cloud.Core;

namespace Deku.Services;

/// <summary>
/// Cross-platform external auth provider that delegates URL opening to the MAUI Launcher.
/// Uses the Auth0 external browser callback space pattern (brain://auth0/callback) for all platforms.
/// 
/// Callback delivery flow:
/// - Windows: System protocol registration (deku:// scheme in Platforms/Windows/App.xaml.cs)
///   → Auth0 redirects to deku://auth0/callback → Windows routes to MauiWinUIApplication.OnActivated
///   → OnActivated forwards to DekuApplication.DeliverDeepLink
/// - macOS/Catalyst/Android: NavigatingHandler intercepts Auth0 callback URLs in MainPage.xaml.cs
///   → MauiDeepLinkCoordinator.HandleDeepLinkAsync → ExternalAuthProviderBase.HandleAuthCallback
/// </summary>
public class MauiExternalAuthProvider : ExternalAuthProviderBase
{
    public MauiExternalAuthProvider(CloudConfiguration cloudConfiguration, IHttpClientFactory httpClientFactory)
        : base(cloudConfiguration, httpClientFactory)
    {
    }

    /// <summary>
    /// Opens the authentication URL in the system's default browser using MAUI Launcher.
    /// </summary>
    protected override Task OpenBrowserAsync(string url)
    {
        // Throws UriFormatException for a relative or malformed URL instead of returning false.
        return Launcher.Default.OpenAsync(new Uri(url));
    }
}
