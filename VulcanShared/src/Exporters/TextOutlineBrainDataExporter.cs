/*
 * Writes the selected thoughts, or all thoughts when no selection applies, as a text outline into
 * one UTF-8 file. It fetches the thought bundle, has HierarchyExporter compute the hierarchy, then
 * reads the outline from that same HierarchyExporter as a string. Progress is reported at 20, 50
 * and 80 between these steps. Cancellation is checked between steps and returns a Cancelled error.
 * Any exception is logged and returned as an error result carrying its message.
 */
using System.Text;
using System.Threading;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys.Logging;

namespace VulcanShared.Exporters
{
    /// <summary>
    /// Exporter that writes thoughts as a text outline to a single file.
    /// </summary>
    public class TextOutlineBrainDataExporter : IBrainDataExporter
    {
        private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Exporters.TextOutlineBrainDataExporter");

        public string Icon => "text";
        public string DisplayName => Localization.GetText("Export.TextOutline");
        public string Description => Localization.GetText("Export.TextOutlineDescription");
        public ExportType ExportType => ExportType.TextOutline;
        public bool IsSingleFile => true;
        public bool IsWholeBrainOnly => false;
        /// <summary>
        /// Given without a leading dot.
        /// </summary>
        public string? FileExtension => "txt";

        /// <summary>
        /// Because the exporter is single-file, path names the output file itself, and an existing
        /// file there is overwritten.
        /// </summary>
        public async Task<ExportResult> ExportAsync(
            BrainContext brainContext,
            Guid jobId,
            string path,
            bool limitToSelection,
            List<Guid> selectedThoughtIds,
            CancellationToken cancellationToken,
            Action<string, double>? progressDelegate)
        {
            try
            {
                // Determine which thoughts to export
                List<Guid>? thoughtIds = limitToSelection && selectedThoughtIds.Count > 0
                    ? [.. selectedThoughtIds]
                    : null;

                progressDelegate?.Invoke(Localization.GetText("Export.Preparing"), 20);

                // Get the thought bundle
                ThoughtClipboardBundle bundle = (await brainContext.GetThoughtClipboardBundleAsync(thoughtIds, onlyTagAndTypeLinks: false)).Item;

                progressDelegate?.Invoke(Localization.GetText("Export.CalculatingHierarchy"), 50);

                // The bundle fetch is not interrupted, so a cancelled job still waits for it but
                // skips the hierarchy work.
                if (cancellationToken.IsCancellationRequested)
                {
                    return ExportResult.CreateError(Localization.GetText("Export.Cancelled"));
                }

                // Calculate hierarchy
                HierarchyExporter hierarchyExporter = new (brainContext, bundle);
                // Process must run before GetHierarchyAsStringAsync, which builds the outline from
                // this same object.
                hierarchyExporter.Process();

                progressDelegate?.Invoke(Localization.GetText("Export.Saving"), 80);

                // This is the last check; the token is also passed to the write, and a
                // cancellation during the write throws into the catch below, which reports an
                // export error rather than Cancelled.
                if (cancellationToken.IsCancellationRequested)
                {
                    return ExportResult.CreateError(Localization.GetText("Export.Cancelled"));
                }

                // Get text outline as string
                string hierarchyText = await hierarchyExporter.GetHierarchyAsStringAsync(true);

                // Write to file
                await File.WriteAllTextAsync(path, hierarchyText, new UTF8Encoding(), cancellationToken);

                return ExportResult.CreateSuccess();
            }
            catch (Exception ex)
            {
                // The log gets the full exception, while the user sees only the localized text
                // plus the message.
                logger.Error($"Error during export: {ex}");
                return ExportResult.CreateError(Localization.GetText("Export.ErrorDuringExport") + "\n" + ex.Message);
            }
        }
    }
}
