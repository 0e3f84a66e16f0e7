using Keza.Core;
using System.Text;
using System.Threading;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Localization = WelreLio.Core.Localization;

namespace VulcanShared.Exporters
{
    /// <summary>
    /// Exporter that writes thoughts and their attachments to a folder hierarchy.
    /// </summary>
    public class FolderBrainDataExporter : IBrainDataExporter
    {
        private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Exporters.FolderBrainDataExporter");
        private readonly Func<string, string, bool>? _createSymbolicLinks;

        public string Icon => "folder";
        public string DisplayName => Localization.GetText("Export.Folders");
        public string Description => Localization.GetText("Export.FoldersDescription");
        public ExportType ExportType => ExportType.Folders;
        public bool IsSingleFile => false;
        public bool IsWholeBrainOnly => false;
        public string? FileExtension => null;

        /// <summary>
        /// Creates a new folder exporter.
        /// </summary>
        /// <param name="createSymbolicLinks">Optional callback to create symbolic links. Takes (linkPath, targetPath) and returns success.</param>
        public FolderBrainDataExporter(Func<string, string, bool>? createSymbolicLinks)
        {
            _createSymbolicLinks = createSymbolicLinks;
        }

        /// <summary>
        /// Exports the bundle as nested folders; cancellation is checked between stages and returns
        /// a cancelled error rather than throwing.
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

                // Progress values are percentages; preparation and hierarchy stages report only 2
                // and 4, leaving the rest of the range to the folder output.
                progressDelegate?.Invoke(Localization.GetText("Export.Preparing"), 2);

                // Get the thought bundle
                ThoughtClipboardBundle? bundle = (await brainContext.GetThoughtClipboardBundleAsync(thoughtIds, onlyTagAndTypeLinks: false)).Item;
                if (cancellationToken.IsCancellationRequested)
                {
                    return ExportResult.CreateError(Localization.GetText("Export.Cancelled"));
                }

                progressDelegate?.Invoke(Localization.GetText("Export.CalculatingHierarchy"), 4);

                // Calculate hierarchy
                HierarchyExporter hierarchyExporter = new(brainContext, bundle);
                hierarchyExporter.Process();

                if (cancellationToken.IsCancellationRequested)
                {
                    return ExportResult.CreateError(Localization.GetText("Export.Cancelled"));
                }

                bool pathExisted = Directory.Exists(path);

                // Export to folders
                await hierarchyExporter.OutputAsFoldersAsync(
                    path,
                    OnCreateSymbolicLink,
                    OnWriteNotes,
                    progressDelegate,
                    cancellationToken);

                // Cancellation during folder output deletes the target path recursively only when
                // the export created it, so anything that was already there is kept.
                if (cancellationToken.IsCancellationRequested)
                {
                    if (!pathExisted && Directory.Exists(path))
                    {
                        Directory.Delete(path, true);
                    }
                    return ExportResult.CreateError(Localization.GetText("Export.Cancelled"));
                }

                return ExportResult.CreateSuccess();
            }
            catch (Exception ex)
            {
                logger.Error($"Error during export: {ex}");
                return ExportResult.CreateError(Localization.GetText("Export.ErrorDuringExport") + "\n" + ex.Message);
            }
        }

        /// <summary>
        /// Link creation is best effort: with no callback nothing is created, and a throwing
        /// callback is logged as a warning so one bad link cannot abort the export. The callback's
        /// bool result is ignored.
        /// </summary>
        private void OnCreateSymbolicLink(string atPath, string destPath)
        {
            if (_createSymbolicLinks == null)
            {
                return;
            }

            try
            {
                _createSymbolicLinks(atPath, destPath);
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to created link at \"{atPath}\" to \"{destPath}\". Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes one Markdown notes file per thought. RTF and HTML are converted, Markdown and
        /// plain text are copied as is, and a failed response or empty notes writes nothing.
        /// </summary>
        private void OnWriteNotes(NotesResponse notesResponse, string notesParentPath, string notesAssetFolder)
        {
            string markdown = "";

            if (notesResponse.IsSuccess() && notesResponse.Notes != "")
            {
                if (notesResponse.NoteType is NoteType.RichNoteWithNoParagraphGaps or NoteType.RichNoteWithParagraphGaps)
                {
                    markdown = HtmlConverter.ConvertToMarkdown(notesResponse.Notes, isPartialHtml: false, plainTextAsWWW: false, ignoreColors: false);
                }
                else if (notesResponse.NoteType == NoteType.MarkdownText)
                {
                    markdown = notesResponse.Notes;
                }
                else if (notesResponse.NoteType == NoteType.PlainText)
                {
                    // Plain-text notes are written as they are.
                    markdown = notesResponse.Notes;
                }
            }

            if (markdown.Length > 0)
            {
                // Markdown uses ".data" instead of "Notes"
                markdown = markdown.Replace("](.data/md-images/", "](" + notesAssetFolder + "/");
                // Both image path prefixes are rewritten to the per-thought asset folder so image
                // links still resolve from the notes file's location.
                markdown = markdown.Replace("](Notes/", "](" + notesAssetFolder + "/");

                string destFileName = Path.Combine(notesParentPath, FileManager.GetNotesFileName(NoteType.MarkdownText));

                // Ensure the file is not readonly so that we can overwrite it
                if (File.Exists(destFileName))
                {
                    FileInfo fi = new (destFileName);
                    // Clearing the read-only flag lets WriteAllText overwrite a file left
                    // read-only by an earlier export instead of throwing.
                    fi.IsReadOnly = false;
                }

                File.WriteAllText(destFileName, markdown, new UTF8Encoding());
            }
        }
    }
}
