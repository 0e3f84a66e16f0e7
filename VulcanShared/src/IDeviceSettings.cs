/*
 * Per-device settings as read-write properties: update checking and channel, the working and brain
 * data directories, proxy address, port and credentials, tab pool sizes for desktop and mobile,
 * offline access, and the last folders used for export and backup. The proxy port is nullable, so
 * it can be left unset.
 */
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Core;

namespace VulcanShared
{
    public interface IDeviceSettings
    {
        AutoUpdateCheck AutoUpdateCheck { get; set; }
        DistributionChannel UpdateChannel { get; set; }
        string UserWorkingDirectory { get;  set; }
        string UserBrainDataDirectory { get; set; }
        bool UseProxy { get; set; }
        string ProxyAddress { get; set; }
        int? ProxyPort { get; set; }
        bool ProxyAuthenticationRequired { get; set; }
        string ProxyUsername { get; set; }
        string ProxyPassword { get; set; }
        int TabPoolSize { get; set; }
        int TabPoolSizeMobile { get; set; }

        // Not configurable by user, but dependent on OS feature
        bool AllowOfflineAccess { get; set; }
        
        // Persisted export/backup paths
        string LastExportFolderPath { get; set; }
        string LastBackupFolderPath { get; set; }
    }
}
