using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;

namespace Deku.Services;

/// <summary>
/// Desktop-specific implementation of offline license activation.
/// Provides a custom URL that includes the machine signature so the user doesn't have to copy/paste it.
/// </summary>
public class DekuOfflineActivationService
{
    private static readonly ILogger Logger = LogManager.GetLogger("Deku.Services.DekuOfflineActivationService");

    private readonly BackendPlatformInfo _platformInfo;
    private readonly DesktopSettings _settings;
    private readonly LicenseUtilities _licenseUtilities;
    private readonly IAllowProProvider _allowProProvider;

    /// <summary>
    /// The same signature is given to LicenseUtilities at construction, so the URL and key
    /// validation are bound to one machine.
    /// </summary>
    public string MachineSignature => _platformInfo.MachineSignature;

    public DekuOfflineActivationService(
        BackendPlatformInfo platformInfo,
        DesktopSettings settings,
        IAllowProProvider allowProProvider)
    {
        _platformInfo = platformInfo;
        _settings = settings;
        _allowProProvider = allowProProvider;
        _licenseUtilities = new LicenseUtilities(platformInfo.MachineSignature);
    }

    /// <summary>
    /// Gets the activation URL that includes the machine signature.
    /// This URL will be used instead of the default frontend base URL.
    /// </summary>
    public string GetActivationUrl()
    {
        // The signature is placed into the query string as it is, with no URL encoding.
        return $"{Endpoint.DEFAULT_FRONTEND_BASE_URL}/account?offlineActivationKey={MachineSignature}";
    }

    /// <summary>
    /// Activates a license key and updates the desktop settings.
    /// </summary>
    /// <param name="licenseKey">The packed license key data</param>
    /// <returns>Tuple of (success, message, isUpgrading)</returns>
    public (bool success, string message, bool isUpgrading) ActivateLicense(string licenseKey)
    {
        // Blank input returns an empty message, not IncorrectLicense, so the caller can tell
        // "nothing entered" apart from a bad key.
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return (false, "", false);
        }

        // Pro state is captured before any settings change so that isUpgrading can compare before
        // and after.
        var hadProBeforeActivation = _allowProProvider.GetAllowPro(Guid.Empty);
        if (!DataPacker.TryUnpack<LicenseData>(licenseKey, out var licenseData))
        {
            Logger.Info(LogMessage.Create("Failed to unpack license data"));
            return (false, "IncorrectLicense", false);
        }

        if (licenseData == null)
        {
            Logger.Info(LogMessage.Create("License data was null after unpacking"));
            return (false, "IncorrectLicense", false);
        }

        // Validation uses this machine's signature, so a key made for another machine is rejected
        // before any setting is written.
        if (!_licenseUtilities.IsValid(licenseData.LVUntil, licenseData.LVer, 
                licenseData.AccountType, licenseData.LHCheck))
        {
            Logger.Info(LogMessage.Create("License validation failed"));
            return (false, "IncorrectLicense", false);
        }

        // Update settings with the license data
        _settings.LVer = licenseData.LVer;
        // The four license fields are written only after every check has passed; a failure leaves
        // the settings unchanged.
        _settings.LVUntil = licenseData.LVUntil;
        _settings.LHCheck = licenseData.LHCheck;
        _settings.AccountType = licenseData.AccountType;

        Logger.Info(LogMessage.Create(
            $"License activated successfully. AccountType: {licenseData.AccountType}, ValidUntil: {licenseData.LVUntil}"));

        // True only for a change from non-Pro to Pro; activating a key that is already Pro reports
        // false.
        var isUpgrading = !hadProBeforeActivation && _allowProProvider.GetAllowPro(Guid.Empty);
        return (true, "Success", isUpgrading);
    }
}
