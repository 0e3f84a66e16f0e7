/*
 * Builds a zipped diagnostic bundle for an exception and uploads it to the server.
 * SendErrorReportAsync makes a fresh directory per report under the error report directory. It
 * writes four temporary files there: a VERSION marker, the serialized error report, a copy of the
 * output log and the serialized diagnostic report. Each file goes into one zip archive, the loose
 * files are deleted, and the finished archive is streamed to a connector that needs no signed-in
 * user. The static constructor registers extra encodings once, before the class is first used.
 */
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using WelreLio.Client.Connectors;
using WelreLio.Core;
using WelreLio.Core.Diagnostics;
using WelreLio.Core.FileSystem;

namespace WelreLio.Client;

public sealed class DiagnosticsManager
{
    /// <summary>
    /// Runs once per process before the first use of the class and makes code-page encodings
    /// available through Encoding for the whole process, not just this class.
    /// </summary>
    static DiagnosticsManager()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }
        
    private readonly CoreConfiguration coreConfiguration;
    private readonly ApplicationFilePathResolver applicationFilePathResolver;
    private readonly IServerLogicConnectorFactory serverLogicConnectorFactory;
    private readonly BackendPlatformInfo _backendPlatformInfo;

    public DiagnosticsManager(
        CoreConfiguration coreConfiguration,
        ApplicationFilePathResolver applicationFilePathResolver,
        IServerLogicConnectorFactory serverLogicConnectorFactory,
        BackendPlatformInfo backendPlatformInfo
        ) 
    {
        this.coreConfiguration = coreConfiguration;
        this.applicationFilePathResolver = applicationFilePathResolver;
        this.serverLogicConnectorFactory = serverLogicConnectorFactory;
        _backendPlatformInfo = backendPlatformInfo;
    }
    
    public async Task SendErrorReportAsync(Exception exception, Guid activeUserId, string origin, bool isTerminal, string userComment)
    {
        var diagnosticsReport = new DiagnosticReport(_backendPlatformInfo);
        diagnosticsReport.ActiveUserId = activeUserId;

        // The directory name is the report timestamp in yyyyMMdd_HHmmss form plus the report Id,
        // so two reports made in the same second still get separate directories.
        var tempBundleDirectory = new DirectoryInfo(
            Path.Combine(
                applicationFilePathResolver.ResolveErrorReportDirectory(),
                $"{diagnosticsReport.ReportDateTime:yyyyMMdd_HHmmss}_{diagnosticsReport.Id}"));
        tempBundleDirectory.Create();

        var tempBundleFilePath = Path.Combine(
            tempBundleDirectory.FullName, 
            $"DiagnosticBundle_{diagnosticsReport.ReportDateTime:yyyyMMdd_HHmmss}.zip");
        var versionFilePath = Path.Combine(tempBundleDirectory.FullName, "VERSION");
        var diagnosticReportFilePath = Path.Combine(tempBundleDirectory.FullName, "DiagnosticReport.json");
        var errorReportFilePath = Path.Combine(tempBundleDirectory.FullName, "ErrorReport.json");
        var tempLogFilePath = Path.Combine(tempBundleDirectory.FullName, "Output.log");

        // Disposing the zip stream at the end of this block finishes the archive and closes the
        // underlying file, which must happen before the file is reopened for upload below.
        await using (var zipOutputStream = new ZipOutputStream(File.Create(tempBundleFilePath)))
        {
            // Compression level on SharpZipLib's 0 to 9 scale, where 0 stores without compression
            // and 9 compresses most.
            zipOutputStream.SetLevel(6);

            //VERSION
            await File.WriteAllTextAsync(versionFilePath, 1.ToString());
            FileManager.WriteToZipOutputStream(zipOutputStream, Path.GetFileName(versionFilePath), versionFilePath);

            //ErrorReport.json
            var errorReport = ErrorReport.FromException(exception, origin, isTerminal);
            var errorReportData = JsonConvert.SerializeObject(errorReport, Formatting.Indented);
            await File.WriteAllTextAsync(errorReportFilePath, errorReportData);
            FileManager.WriteToZipOutputStream(zipOutputStream, Path.GetFileName(errorReportFilePath), errorReportFilePath);

            //Output.log
            var standardOutputFilePath = Path.Combine(coreConfiguration.ApplicationDataDirectory, "Logs", "Output.log");
            if (File.Exists(standardOutputFilePath))
            {
                // A snapshot copy is zipped instead of the live log. With overwrite set to false,
                // the copy would throw if Output.log already existed, which cannot happen in the
                // newly created directory.
                File.Copy(standardOutputFilePath, tempLogFilePath, false);
            }
            else
            {
                // Creates an empty file when no log exists, so every bundle still has an
                // Output.log entry.
                File.Create(tempLogFilePath).Close();
            }

            FileManager.WriteToZipOutputStream(zipOutputStream, Path.GetFileName(tempLogFilePath), tempLogFilePath);
            
            //DiagnosticReport.json
            diagnosticsReport.UserComment = userComment;
            var diagnosticReportData = JsonConvert.SerializeObject(diagnosticsReport, Formatting.Indented);
            await File.WriteAllTextAsync(diagnosticReportFilePath, diagnosticReportData);
            FileManager.WriteToZipOutputStream(zipOutputStream, Path.GetFileName(diagnosticReportFilePath), diagnosticReportFilePath);
        }
        
        // The loose files are removed only after the archive is closed. The zip file and its
        // directory stay on disk after the upload.
        File.Delete(tempLogFilePath);
        File.Delete(diagnosticReportFilePath);
        File.Delete(versionFilePath);
        File.Delete(errorReportFilePath);

        // The upload does not use the active user's session. The user is identified only by
        // ActiveUserId inside the report.
        ServerLogicConnectorBase connector = await serverLogicConnectorFactory.GetConnectorWithNoUserAsync();
        await using var bundleStream = File.OpenRead(tempBundleFilePath);
        await connector.SubmitDiagnosticBundleAsync(bundleStream);
    }
}
