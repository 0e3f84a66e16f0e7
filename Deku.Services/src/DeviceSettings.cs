/*
 * Wraps a DesktopSettings instance and exposes its values as typed device settings. Most
 * properties pass straight through to it. Two convert: UpdateChannel is stored as text and parsed
 * back to an enum, and ProxyPort is stored as text and parsed back to a nullable int.
 */
using WelreLio.Core.Model;
using VulcanShared;

namespace Deku.Services;

public class DeviceSettings : IDeviceSettings
{
    /// <summary>
    /// Holds the instance given to the constructor; every property reads and writes it directly,
    /// and nothing is cached here.
    /// </summary>
    private readonly DesktopSettings _desktopSettings;

    public AutoUpdateCheck AutoUpdateCheck
    {
        get => _desktopSettings.AutoUpdateCheck;
        set => _desktopSettings.AutoUpdateCheck = value;
    }

    public DistributionChannel UpdateChannel
    {
        // The stored text is parsed case-sensitively. Text that names no member, such as an empty
        // or misspelled string, reads back as Stable. Writing stores the member name through
        // ToString.
        get => Enum.TryParse<DistributionChannel>(_desktopSettings.UpdateChannel, out var result)
            ? result
            : DistributionChannel.Stable;
        set => _desktopSettings.UpdateChannel = value.ToString();
    }

    public string UserWorkingDirectory
    {
        get => _desktopSettings.UserWorkingDirectory;
        set => _desktopSettings.UserWorkingDirectory = value;
    }

    public string UserBrainDataDirectory
    {
        get => _desktopSettings.UserBrainDataDirectory;
        set => _desktopSettings.UserBrainDataDirectory = value;
    }

    public bool UseProxy
    {
        get => _desktopSettings.UseProxy;
        set => _desktopSettings.UseProxy = value;
    }

    public string ProxyAddress
    {
        get => _desktopSettings.ProxyAddress;
        set => _desktopSettings.ProxyAddress = value;
    }

    public int? ProxyPort
    {
        // A stored "8080" reads as 8080, while "" or "abc" reads as null. Writing null stores "",
        // so a null port survives a round trip.
        get => int.TryParse(_desktopSettings.ProxyPort, out var p) ? p : null;
        set => _desktopSettings.ProxyPort = value?.ToString() ?? "";
    }

    public bool ProxyAuthenticationRequired
    {
        get => _desktopSettings.ProxyAuthenticationRequired;
        set => _desktopSettings.ProxyAuthenticationRequired = value;
    }

    public string ProxyUsername
    {
        get => _desktopSettings.ProxyUsername;
        set => _desktopSettings.ProxyUsername = value;
    }

    public string ProxyPassword
    {
        get => _desktopSettings.ProxyPassword;
        set => _desktopSettings.ProxyPassword = value;
    }

    public int TabPoolSize
    {
        get => _desktopSettings.TabPoolSize;
        set => _desktopSettings.TabPoolSize = value;
    }

    public int TabPoolSizeMobile
    {
        get => _desktopSettings.TabPoolSizeMobile;
        set => _desktopSettings.TabPoolSizeMobile = value;
    }

    public bool AllowOfflineAccess
    {
        get => _desktopSettings.AllowOfflineAccess;
        set => _desktopSettings.AllowOfflineAccess = value;
    }

    public string LastExportFolderPath
    {
        get => _desktopSettings.LastExportFolderPath;
        set => _desktopSettings.LastExportFolderPath = value;
    }

    public string LastBackupFolderPath
    {
        get => _desktopSettings.LastBackupFolderPath;
        set => _desktopSettings.LastBackupFolderPath = value;
    }

    /// <summary>
    /// Writes through this object change the passed instance itself, so any other holder of that
    /// instance sees them.
    /// </summary>
    public DeviceSettings(DesktopSettings desktopSettings)
    {
        _desktopSettings = desktopSettings;
    }
}
