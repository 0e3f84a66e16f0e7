/*
 * Applies enterprise endpoint settings from the local machine registry to static state on Endpoint
 * and UpdateHelperBase, keyed by the application's major version. The 32-bit view is read first,
 * and the 64-bit view only when all four values are blank there, so the two views are never mixed.
 * Every failure is logged and never thrown.
 */
using Microsoft.Win32;
using System;
using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Sys.Logging;

namespace Deku.Services.Deployment
{
    internal static class EndpointDiscovery
    {
        private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.Deployment.EndpointDiscovery");

        /// <summary>
        /// When nothing is configured, it returns without touching any static state.
        /// </summary>
        public static void Go(BackendPlatformInfo backendPlatformInfo)
        {
            try
            {
                var softwareVersion = backendPlatformInfo.ApplicationVersion;
                // Only the major version is used, so version 3.2.1 reads Software\WelreLio 3.
                var softwareKey = $@"Software\WelreLio {softwareVersion.Major}";
                // A value stored as a non-string type, such as a DWORD, makes the cast throw
                // InvalidCastException, which the catch below handles.
                var name = RegistryHelper.GetValueOrDefault<string>(RegistryHive.LocalMachine, RegistryView.Registry32, softwareKey, "AutoEndpointName");
                var url = RegistryHelper.GetValueOrDefault<string>(RegistryHive.LocalMachine, RegistryView.Registry32, softwareKey, "AutoEndpointUrl");
                var isDisabled = RegistryHelper.GetValueOrDefault<string>(RegistryHive.LocalMachine, RegistryView.Registry32, softwareKey, "DisableDefaultEndpoint");
                var isDisabledUpdate = RegistryHelper.GetValueOrDefault<string>(RegistryHive.LocalMachine, RegistryView.Registry32, softwareKey, "DisableUpdateCheck");
                // If any one of the four values is non-blank, the whole 32-bit set is kept, even
                // when name or url is blank there.
                if (!string.IsNullOrWhiteSpace(name) || !string.IsNullOrWhiteSpace(url) || !string.IsNullOrWhiteSpace(isDisabled) || !string.IsNullOrWhiteSpace(isDisabledUpdate))
                {
                    // a name or url is present, so assume this is intentional - else fallback to 64-bit registry
                }
                else
                {
                    // Reached only when all four 32-bit values are null or whitespace; all four
                    // are replaced, so the result comes from a single view.
                    name = RegistryHelper.GetValueOrDefault<string>(RegistryHive.LocalMachine, RegistryView.Registry64, softwareKey, "AutoEndpointName");
                    url = RegistryHelper.GetValueOrDefault<string>(RegistryHive.LocalMachine, RegistryView.Registry64, softwareKey, "AutoEndpointUrl");
                    isDisabled = RegistryHelper.GetValueOrDefault<string>(RegistryHive.LocalMachine, RegistryView.Registry64, softwareKey, "DisableDefaultEndpoint");
                    isDisabledUpdate = RegistryHelper.GetValueOrDefault<string>(RegistryHive.LocalMachine, RegistryView.Registry64, softwareKey, "DisableUpdateCheck");
                    if (!string.IsNullOrWhiteSpace(name) || !string.IsNullOrWhiteSpace(url) || !string.IsNullOrWhiteSpace(isDisabled) || !string.IsNullOrWhiteSpace(isDisabledUpdate))
                    {
                        // a name or url is present, so assume this is intentional
                    }
                    else
                    {
                        // not present or not configured
                        return;
                    }
                }
                
                // Both name and url are required; with only the flags set, nothing is applied and
                // the warning below is logged.
                if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(url))
                {
                    // Ensure URL is valid
                    var urlStr = url.ToLower();
                    if (!Uri.TryCreate(urlStr, UriKind.Absolute, out var uri))
                    {
                        logger.Warn("Aborting endpoint configuration discovery due to invalid URL: " + urlStr);
                        return;
                    }

                    // Ensure scheme is 'https'
                    if (uri.Scheme != "https")
                    {
                        logger.Warn("Aborting endpoint configuration discovery due to invalid URL scheme: " + uri.Scheme);
                        return;
                    }

                    // Save the discovered endpoint
                    Endpoint.SetDiscoveredEndpoint(name, $"{uri.Scheme}://{uri.Host}{(uri.IsDefaultPort ? "" : $":{uri.Port}")}/");

                    // Optionally disable the default endpoint
                    if (bool.TryParse(isDisabled, out var boolValue))
                    {
                        // A missing or unparseable value logs a warning and leaves
                        // IsDefaultDisabled unchanged, even though the endpoint has already been
                        // saved.
                        Endpoint.IsDefaultDisabled = boolValue;
                    }
                    else
                    {
                        logger.Warn("Invalid value for DisableDefaultEndpoint: " + isDisabled);
                    }

                    // Optionally disable update check
                    if (bool.TryParse(isDisabledUpdate, out var boolUpdateValue))
                    {
                        // The update flag follows the same rule: it is set only from a parseable
                        // value, otherwise the previous setting stays.
                        UpdateHelperBase.IsDisabledForEnterprise = boolUpdateValue;
                    }
                    else
                    {
                        logger.Warn("Invalid value for DisableUpdateCheck: " + isDisabledUpdate);
                    }

                    // This reads back the static state, so it shows the values now in effect,
                    // including any flag left unchanged.
                    logger.Info($"Endpoint configuration discovery result:\r\n\tName: {Endpoint.DiscoveredEndpoint.Name}\r\n\tURL: {Endpoint.DiscoveredEndpoint.Value}\r\n\tDisable Default Endpoint: {Endpoint.IsDefaultDisabled}\r\n\tDisable Update Check: {UpdateHelperBase.IsDisabledForEnterprise}");
                }
                else
                {
                    logger.Warn($"Aborting endpoint configuration discovery due to invalid values:\r\n\tAutoEndpointName: {name}\r\n\tAutoEndpointUrl: {url}\r\n\tDisableDefaultEndpoint: {isDisabled}\r\n\tDisableUpdateCheck: {isDisabledUpdate}");
                }
            }
            catch (Exception ex)
            {
                // State set before an exception, such as an already saved endpoint, stays set.
                logger.Error($"Exception disovering endpoint configuration: {ex}");
            }
        }
    }
}
