using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using WelreLio.Sys;

namespace WelreLio.Cloud.Core;

/// <summary>
/// Cloud server settings read from the "WelreLio:" configuration section, like CoreConfiguration;
/// defaults are applied in GetConfiguration.
/// </summary>
public class CloudConfiguration
{
    public string BaseDataDirectory { get; set; }
    public string FrontEndBaseUrl { get; set; }
    public string SyncEndpointUrl { get; set; }
    public string SearchApiUrl { get; set; }
    public string CustomWelcomeContentPath { get; set; }
    public bool IsEnterpriseServer { get; set; }
    public bool EnableCreateAccountOnLoginPage { get; set; }
    public int QueueWorkerCount { get; set; }

    public string BrowserExtensionUris { get; set; }
    public bool AllowAllBrowserExtensionUris { get; set; }

    public bool EnableExternalAuth { get; set; }
    public string Auth0Domain { get; set; }
    public string Auth0NativeClientId { get; set; }
    /// <summary>
    /// Comma-separated endpoint URLs whose accounts may sign in through Auth0.
    /// </summary>
    public string Auth0EnabledEndpoints { get; set; }
    /// <summary>
    /// Monthly active external-auth users allowed; 0 means no limit.
    /// </summary>
    public int ExternalAuthMauLimit { get; set; }

    public string AppleSharedSecret { get; set; }

    public string SmtpDefaultFromAddress { get; set; }
    public string SmtpBccAddress { get; set; }
    public string SmtpHost { get; set; }
    public int SmtpPort { get; set; }
    public bool SmtpEnableSsl { get; set; }
    public string SmtpUser { get; set; }
    public string SmtpPassword { get; set; }
    public string SmtpAltHost { get; set; }
    public int SmtpAltPort { get; set; }
    public bool SmtpAltEnableSsl { get; set; }
    public string SmtpAltUser { get; set; }
    public string SmtpAltPassword { get; set; }
    /// <summary>
    /// True when the host runs in the Development environment (ASPNETCORE_ENVIRONMENT or
    /// --environment); MailManager then sends every mail to TestEmailAddress instead.
    /// </summary>
    public bool IsDevelopment { get; set; }
    public string TestEmailAddress { get; set; }

    /// <summary>
    /// True when endpointUrl is one of Auth0EnabledEndpoints (compared without a trailing slash,
    /// ignoring case); null or an empty list gives false.
    /// </summary>
    public bool IsEndpointAuth0Enabled(string? endpointUrl)
    {
        if (string.IsNullOrEmpty(endpointUrl) || string.IsNullOrEmpty(Auth0EnabledEndpoints))
            return false;

        return Auth0EnabledEndpoints.Split(',')
            .Any(e => string.Equals(e.Trim().TrimEnd('/'), endpointUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
    }

    public static CloudConfiguration GetConfiguration(IConfiguration configuration)
    {
        return new CloudConfiguration
        {
            BaseDataDirectory = Utils.NormalizeDirectorySeparators(configuration["WelreLio:BaseDataDirectory"]),
            FrontEndBaseUrl = configuration["WelreLio:FrontEndBaseUrl"],
            SyncEndpointUrl = configuration["WelreLio:SyncEndpointUrl"],
            SearchApiUrl = configuration["WelreLio:SearchApiUrl"],
            CustomWelcomeContentPath = configuration["WelreLio:CustomWelcomeContentPath"],
            IsEnterpriseServer = Utils.ParseBool(configuration["WelreLio:IsEnterpriseServer"], false),
            EnableCreateAccountOnLoginPage = Utils.ParseBool(configuration["WelreLio:EnableCreateAccountOnLoginPage"], false),
            QueueWorkerCount = Utils.ParseInt(configuration["WelreLio:QueueWorkerCount"], 4),
            BrowserExtensionUris = configuration["WelreLio:BrowserExtensionUris"],
            AllowAllBrowserExtensionUris = Utils.ParseBool(configuration["WelreLio:AllowAllBrowserExtensionUris"], false),
            EnableExternalAuth = Utils.ParseBool(configuration["WelreLio:EnableExternalAuth"], false),
            Auth0Domain = configuration["WelreLio:Auth0Domain"],
            Auth0NativeClientId = configuration["WelreLio:Auth0NativeClientId"],
            Auth0EnabledEndpoints = configuration["WelreLio:Auth0EnabledEndpoints"],
            ExternalAuthMauLimit = Utils.ParseInt(configuration["WelreLio:ExternalAuthMauLimit"], 0),
            AppleSharedSecret = configuration["WelreLio:AppleSharedSecret"],
            SmtpDefaultFromAddress = configuration["WelreLio:SmtpDefaultFromAddress"],
            SmtpBccAddress = configuration["WelreLio:SmtpBccAddress"],
            SmtpHost = configuration["WelreLio:SmtpHost"],
            SmtpPort = Utils.ParseInt(configuration["WelreLio:SmtpPort"], 25),
            SmtpEnableSsl = Utils.ParseBool(configuration["WelreLio:SmtpEnableSsl"], false),
            SmtpUser = configuration["WelreLio:SmtpUser"],
            SmtpPassword = configuration["WelreLio:SmtpPassword"],
            SmtpAltHost = configuration["WelreLio:SmtpAltHost"],
            SmtpAltPort = Utils.ParseInt(configuration["WelreLio:SmtpAltPort"], 25),
            SmtpAltEnableSsl = Utils.ParseBool(configuration["WelreLio:SmtpAltEnableSsl"], false),
            SmtpAltUser = configuration["WelreLio:SmtpAltUser"],
            SmtpAltPassword = configuration["WelreLio:SmtpAltPassword"],
            IsDevelopment = string.Equals(configuration[HostDefaults.EnvironmentKey], Environments.Development, StringComparison.OrdinalIgnoreCase),
            TestEmailAddress = configuration["WelreLio:TestEmailAddress"],
        };
    }
}
