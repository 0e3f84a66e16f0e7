namespace WelreLio.Cloud.Core;

/// <summary>
/// Where the cloud server keeps its own files, under CloudConfiguration.BaseDataDirectory:
/// DiagnosticBundles/{reportId}.zip and SyncArtifacts/{syncId}/.
/// </summary>
public class CloudFilePathResolver
{
    private const string DIAGNOSTIC_BUNDLE_EXTENSION = ".zip";

    private readonly CloudConfiguration cloudConfiguration;

    public CloudFilePathResolver(CloudConfiguration cloudConfiguration)
    {
        this.cloudConfiguration = cloudConfiguration;
    }

    public string ResolveDiagnosticBundleRoot()
    {
        return Path.Combine(cloudConfiguration.BaseDataDirectory, "DiagnosticBundles");
    }

    public string ResolveDiagnosticBundlePath(Guid diagnosticReportId)
    {
        return Path.Combine(ResolveDiagnosticBundleRoot(), diagnosticReportId + DIAGNOSTIC_BUNDLE_EXTENSION);
    }

    /// <summary>
    /// Reads the report id back from a bundle file name; other files give false.
    /// </summary>
    public static bool TryParseDiagnosticBundleFileName(string fileName, out Guid diagnosticReportId)
    {
        diagnosticReportId = Guid.Empty;
        return string.Equals(Path.GetExtension(fileName), DIAGNOSTIC_BUNDLE_EXTENSION, StringComparison.OrdinalIgnoreCase)
               && Guid.TryParse(Path.GetFileNameWithoutExtension(fileName), out diagnosticReportId);
    }

    public string ResolveSyncArtifactsRoot()
    {
        return Path.Combine(cloudConfiguration.BaseDataDirectory, "SyncArtifacts");
    }

    public string ResolveSyncArtifactsDirectory(Guid syncId)
    {
        return Path.Combine(ResolveSyncArtifactsRoot(), syncId.ToString());
    }
}
