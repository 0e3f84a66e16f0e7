/*
 * Exports the whole brain by having the import/export handler write an archive into the target
 * folder, unpacking that archive in the same folder and then deleting it. Nothing here catches
 * exceptions, so a failure in any step reaches the caller as an exception rather than as an error
 * result.
 */
using System.Threading;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace VulcanShared.Exporters
{
    /// <summary>
    /// Exporter that writes the whole brain to uncompressed JSON files.
    /// </summary>
    public class JsonBrainDataExporter : IBrainDataExporter
    {
        /// <summary>
        /// When null, every export returns the generic error before the file system is touched.
        /// </summary>
        private readonly UserImportExport? _userImportExport;

        public string Icon => "code";
        public string DisplayName => Localization.GetText("Export.JsonFiles");
        public string Description => Localization.GetText("Export.JsonFilesDescription");
        public ExportType ExportType => ExportType.JsonFiles;
        public bool IsSingleFile => false;
        public bool IsWholeBrainOnly => true;
        public string? FileExtension => null;

        /// <summary>
        /// Creates a new JSON exporter.
        /// </summary>
        /// <param name="userImportExport">The import/export handler to use for JSON export.</param>
        public JsonBrainDataExporter(UserImportExport? userImportExport)
        {
            _userImportExport = userImportExport;
        }

        public async Task<ExportResult> ExportAsync(
            BrainContext brainContext,
            Guid jobId,
            string path,
            bool limitToSelection,
            List<Guid> selectedThoughtIds,
            CancellationToken cancellationToken,
            Action<string, double>? progressDelegate)
        {
            if (_userImportExport == null)
            {
                return ExportResult.CreateError(Localization.GetText("Error.SomethingWentWrong"));
            }

            // The folder must exist before the archive can be written into it; an existing folder
            // is left as is.
            Directory.CreateDirectory(path);
            // The job ID in the name keeps archives from different jobs apart, for example
            // "<path>/<jobId>-Temp.brz".
            string zipFilePath = Path.Combine(path, jobId + "-Temp.brz");
            await _userImportExport.ExportBrainArchiveAsync(
                brainContext.Brain.AccessContext,
                zipFilePath,
                true,
                new Notification(),
                progressDelegate);

            // Progress stays at 100 while the archive is unpacked and removed.
            progressDelegate?.Invoke(Localization.GetText("Export.MovingFiles"), 100);
            await FileUtility.UnzipAsync(zipFilePath, path, false);
            // Deleting only after unpacking keeps the temporary archive out of the exported files.
            File.Delete(zipFilePath);

            progressDelegate?.Invoke(Localization.GetText("Export.Complete"), 100);
            return ExportResult.CreateSuccess();
        }
    }
}
