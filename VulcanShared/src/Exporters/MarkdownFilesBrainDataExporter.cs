using Keza.Model;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Helpers;

namespace VulcanShared.Exporters
{
    /// <summary>
    /// Exporter that writes thoughts as markdown files with flat hierarchy.
    /// Each thought becomes a single .md file in the root directory.
    /// </summary>
    public class MarkdownFilesBrainDataExporter : IBrainDataExporter
    {
        private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Exporters.MarkdownFilesBrainDataExporter");

        /// <summary>
        /// Format for exporting thought links.
        /// </summary>
        public ThoughtLinkFormat ThoughtLinkFormat { get; set; } = ThoughtLinkFormat.BrainProtocol;

        /// <summary>
        /// If true, includes attachments in export. If false, skips all non-note attachments.
        /// </summary>
        public bool IncludeAttachments { get; set; } = true;

        /// <summary>
        /// If true, adds the thought name as H1 heading in the markdown file.
        /// </summary>
        public bool IncludeTitle { get; set; }

        /// <summary>
        /// If true, makes the title heading a hyperlink to the thought in the front-end.
        /// Requires IncludeTitle to be true and FrontEndBaseUrl to be set.
        /// </summary>
        public bool LinkTitleToThought { get; set; }

        /// <summary>
        /// Base URL for the VulcanSync front-end.
        /// Used when LinkTitleToThought is true.
        /// </summary>
        public string? FrontEndBaseUrl { get; set; }

        /// <summary>
        /// If true, converts notes from WelreLio's extended markdown format to CommonMark standard markdown.
        /// This maximizes compatibility with external markdown viewers at the cost of losing native features
        /// like == highlight ==, __ underline __, and !! red text !!.
        /// </summary>
        public bool ConvertToCommonMark { get; set; }

        /// <summary>
        /// Remote host name.
        /// Used when ThoughtLinkFormat is BrainProtocol.
        /// </summary>
        public string? RemoteHost { get; set; }

        public string Icon => "fa-brands markdown";
        public string DisplayName => Localization.GetText("Export.MarkdownFiles");
        public string Description => Localization.GetText("Export.MarkdownFilesDescription");
        public ExportType ExportType => ExportType.MarkdownFiles;
        public bool IsSingleFile => false;
        public bool IsWholeBrainOnly => false;
        public string? FileExtension => null;

        /// <summary>
        /// Writes one flat Markdown file per thought that has notes, plus shared md-images and
        /// attachments folders.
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
            // OperationCanceledException is caught separately so cancellation reports "cancelled"
            // instead of a logged export error.
            try
            {
                // Determine which thoughts to export
                List<Guid>? thoughtIds = limitToSelection && selectedThoughtIds.Count > 0
                    ? [.. selectedThoughtIds]
                    : null;

                progressDelegate?.Invoke(Localization.GetText("Export.Preparing"), 5);

                // Get the thought bundle
                ThoughtClipboardBundle? bundle = (await brainContext.GetThoughtClipboardBundleAsync(thoughtIds, onlyTagAndTypeLinks: false)).Item;
                if (cancellationToken.IsCancellationRequested)
                {
                    return ExportResult.CreateError(Localization.GetText("Export.Cancelled"));
                }

                // Ensure output directory exists
                Directory.CreateDirectory(path);

                progressDelegate?.Invoke(Localization.GetText("Export.CreatingFoldersAndFiles"), 20);

                // Export thoughts as markdown files in flat structure
                await ExportMarkdownFilesAsync(brainContext, bundle, path, progressDelegate, cancellationToken);
                if (cancellationToken.IsCancellationRequested)
                {
                    return ExportResult.CreateError(Localization.GetText("Export.Cancelled"));
                }

                progressDelegate?.Invoke(Localization.GetText("Export.Complete"), 100);
                return ExportResult.CreateSuccess();
            }
            catch (OperationCanceledException)
            {
                return ExportResult.CreateError(Localization.GetText("Export.Cancelled"));
            }
            catch (Exception ex)
            {
                logger.Error($"Error during export: {ex}");
                return ExportResult.CreateError(Localization.GetText("Export.ErrorDuringExport") + "\n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes notes, images, file attachments and URL shortcuts per thought; cancellation
        /// returns early and leaves already-written files in place.
        /// </summary>
        private async Task ExportMarkdownFilesAsync(
            BrainContext brainContext,
            ThoughtClipboardBundle bundle,
            string basePath,
            Action<string, double>? progressDelegate,
            CancellationToken cancellationToken)
        {
            string mdImagesPath = Path.Combine(basePath, "md-images");
            string attachmentsPath = Path.Combine(basePath, "attachments");

            // Counts all normal thoughts, including those without notes, so progress advances for
            // every thought.
            int total = bundle.NormalThoughts.Count();
            int current = 0;

            // Pre-compute filenames for all thoughts so link resolution works regardless of export order
            Dictionary<Guid, string> thoughtIdToFilename = [];
            {
                // The write loop below takes its file names from this map, so a link target's
                // name matches the file that thought later gets.
                Dictionary<string, int> filenameCounters = new ();
                foreach (Thought t in bundle.NormalThoughts)
                {
                    string name = t.CleanedUpName.FilterIllegalFilenameCharacters();
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        name = "Untitled";
                    }

                    string key = name.ToLowerInvariant();
                    string finalName = name;
                    if (filenameCounters.ContainsKey(key))
                    {
                        filenameCounters[key]++;
                        // Names are compared case-insensitively, so "Idea" and "idea" become
                        // "Idea.md" and "idea (2).md", which avoids collisions on case-insensitive
                        // file systems.
                        finalName = $"{name} ({filenameCounters[key]})";
                    }
                    else
                    {
                        filenameCounters[key] = 1;
                    }

                    thoughtIdToFilename[t.Id] = finalName + ".md";
                }
            }

            foreach (Thought thought in bundle.NormalThoughts)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // Find notes attachments for this thought
                Attachment? notesAttachment = bundle.Attachments
                    .Where(a => a.SourceId == thought.Id && a.IsNote)
                    .OrderByDescending(a => a.ModificationDateTime)
                    .FirstOrDefault();

                // Export notes as markdown in flat folder
                if (notesAttachment != null)
                {
                    string notesContent = await GetNotesContentAsync(brainContext, notesAttachment);

                    if (!string.IsNullOrWhiteSpace(notesContent))
                    {
                        // Remove leading title heading if present
                        if (IncludeTitle && !string.IsNullOrWhiteSpace(thought.CleanedUpName))
                        {
                            // Strips a heading that repeats the thought name so the generated H1
                            // title is not duplicated.
                            notesContent = NoteExportUtilities.RemoveLeadingTitleHeading(notesContent, thought.CleanedUpName);
                        }

                        // Convert to CommonMark if requested
                        if (ConvertToCommonMark)
                        {
                            notesContent = ConvertToCommonMarkFormat(notesContent);
                        }

                        StringBuilder markdownBuilder = new ();

                        // Add thought name as H1 heading if requested
                        if (IncludeTitle && !string.IsNullOrWhiteSpace(thought.CleanedUpName))
                        {
                            string titleHeading;
                            if (LinkTitleToThought && !string.IsNullOrWhiteSpace(FrontEndBaseUrl))
                            {
                                // Create hyperlink to thought in front-end
                                // Use local brainContext.BrainId to avoid cross-brain permission issues
                                string thoughtUrl = $"{FrontEndBaseUrl}/brain/{brainContext.BrainId}/{thought.Id}";
                                titleHeading = $"# [{EscapeMarkdown(thought.CleanedUpName)}]({thoughtUrl})";
                            }
                            else
                            {
                                titleHeading = $"# {EscapeMarkdown(thought.CleanedUpName)}";
                            }

                            markdownBuilder.Append(titleHeading);
                            markdownBuilder.Append("\n\n");
                        }

                        // Add other attachments at the top (if enabled)
                        if (IncludeAttachments)
                        {
                            // Only file and external-file attachments are listed as links; URL
                            // attachments get separate shortcut files below.
                            List<Attachment> otherAttachmentsForThought = bundle.Attachments
                                .Where(a => a.SourceId == thought.Id &&
                                           !a.IsNote &&
                                           a.Type != AttachmentType.MarkdownImage &&
                                           (a.Type == AttachmentType.InternalFile || a.Type == AttachmentType.ExternalFile))
                                .ToList();

                            if (otherAttachmentsForThought.Any())
                            {
                                foreach (Attachment attachment in otherAttachmentsForThought)
                                {
                                    string cleanName = attachment.Name.FilterIllegalFilenameCharacters();
                                    if (string.IsNullOrWhiteSpace(cleanName))
                                    {
                                        cleanName = $"attachment_{attachment.Id}";
                                    }

                                    // Files are saved under the unique name the folder yields before
                                    // this thought's files are written, so the link uses that name.
                                    if (attachment.Type == AttachmentType.InternalFile)
                                    {
                                        Directory.CreateDirectory(attachmentsPath);
                                        cleanName = FileUtility.MakeNameUniqueUsingNumberSuffix(attachmentsPath, cleanName);
                                    }

                                    // Add markdown link to attachment
                                    markdownBuilder.Append($"[{attachment.Name}](attachments/{cleanName})");
                                    markdownBuilder.Append("\n");
                                }
                                markdownBuilder.Append("\n"); // Extra blank line after attachment list
                            }
                        }

                        // Add notes content
                        markdownBuilder.Append(notesContent);

                        string markdown = markdownBuilder.ToString();

                        // Convert brain:// links to relative paths or web URLs before processing asset references
                        markdown = ConvertBrainLinksAsync(markdown, thoughtIdToFilename, brainContext);

                        // Ensure markdown images reference the md-images folder correctly
                        markdown = markdown.Replace("](.data/md-images/", "](md-images/");
                        markdown = markdown.Replace("](Notes/", "](md-images/");

                        // All markdown files go in the root, not in subdirectories
                        string markdownPath = Path.Combine(basePath, thoughtIdToFilename[thought.Id]);

                        // CancellationToken.None keeps a file write from being cut off halfway;
                        // cancellation is checked only between thoughts and attachments.
                        await File.WriteAllTextAsync(markdownPath, markdown, new UTF8Encoding(), CancellationToken.None);
                    }
                }

                // Export markdown images and file attachments
                List<Attachment> allAttachments = bundle.Attachments
                    .Where(a => a.SourceId == thought.Id && !a.IsNote &&
                               (a.Type == AttachmentType.MarkdownImage || IncludeAttachments && a.Type == AttachmentType.InternalFile))
                    .ToList();

                foreach (Attachment attachment in allAttachments)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    try
                    {
                        string targetFolder = attachment.Type == AttachmentType.MarkdownImage ? mdImagesPath : attachmentsPath;

                        // Ensure target folder exists
                        Directory.CreateDirectory(targetFolder);

                        // Download from remote to local
                        await using BlobReadResponse blobReadResponse = await brainContext.ReadAttachmentFileAsync(attachment.Id);
                        {
                            if (blobReadResponse.BlobExists)
                            {
                                string cleanName = attachment.Name.FilterIllegalFilenameCharacters();
                                if (string.IsNullOrWhiteSpace(cleanName))
                                {
                                    cleanName = $"attachment_{attachment.Id}";
                                }

                                // Makes the name unique within the folder, so a same-named
                                // attachment from another thought does not overwrite an earlier
                                // one.
                                string finalName = FileUtility.MakeNameUniqueUsingNumberSuffix(targetFolder, cleanName);
                                string attachmentPath = Path.Combine(targetFolder, finalName);

                                await using FileStream fileStream = new (attachmentPath, FileMode.Create, FileAccess.Write);
                                await blobReadResponse.Stream.CopyToAsync(fileStream);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed attachment is logged and skipped so the rest of the export
                        // continues.
                        logger.Warn($"Failed to export attachment {attachment.Name} for thought {thought.Name}: {ex.Message}");
                    }
                }

                // Export URL attachments (if enabled)
                if (IncludeAttachments)
                {
                    List<Attachment> urlAttachments = bundle.Attachments
                        .Where(a => a.SourceId == thought.Id && !a.IsNote && a.Type == AttachmentType.ExternalUrl)
                        .ToList();

                    foreach (Attachment attachment in urlAttachments)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

                        try
                        {
                            Directory.CreateDirectory(attachmentsPath);

                            // Create a .url file for the URL attachment
                            string cleanName = attachment.Name.FilterIllegalFilenameCharacters();
                            if (string.IsNullOrWhiteSpace(cleanName))
                            {
                                cleanName = $"attachment_{attachment.Id}";
                            }

                            string finalName = FileUtility.MakeNameUniqueUsingNumberSuffix(attachmentsPath, cleanName + ".url");
                            string urlFilePath = Path.Combine(attachmentsPath, finalName);

                            // Writes a Windows internet shortcut file that points at the
                            // attachment's location.
                            string urlFileContent = "[InternetShortcut]\nURL=" + attachment.Location;
                            await File.WriteAllTextAsync(urlFilePath, urlFileContent, new UTF8Encoding(), CancellationToken.None);
                        }
                        catch (Exception ex)
                        {
                            logger.Warn($"Failed to export URL attachment {attachment.Name} for thought {thought.Name}: {ex.Message}");
                        }
                    }
                }

                current++;
                // Maps the loop onto 20–95 percent; for example, after 3 of 10 thoughts progress
                // is 20 + 75 × 3 / 10 = 42.5. The loop body runs only when total is at least 1, so
                // there is no division by zero.
                double progress = 20 + (75.0 * current / total);
                progressDelegate?.Invoke(Localization.GetText("Export.Saving"), progress);
            }
        }

        /// <summary>
        /// A missing blob yields an empty string, which the caller treats as having no notes.
        /// </summary>
        private async Task<string> GetNotesContentAsync(BrainContext brainContext, Attachment notesAttachment)
        {
            await using BlobReadResponse blobReadResponse = await brainContext.ReadAttachmentFileAsync(notesAttachment.Id);
            {
                if (!blobReadResponse.BlobExists)
                {
                    return "";
                }

                using StreamReader reader = new (blobReadResponse.Stream);
                return await reader.ReadToEndAsync();
            }
        }

        /// <summary>
        /// Converts notes content to CommonMark format for better compatibility with external editors.
        /// </summary>
        private string ConvertToCommonMarkFormat(string notesContent)
        {
            try
            {
                // Wrap notes content in a temporary Markdown document
                Document tempDoc = new (DocumentType.MarkdownNotes, false);
                tempDoc.SetSectionText(tempDoc.FirstSectionId, notesContent);

                // Converts every line of the temporary document, from line 0 to LineCount - 1.
                return tempDoc.GetAsCommonMark(0, tempDoc.LineCount - 1);
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to convert notes to CommonMark, using original format: {ex.Message}");
                // On conversion failure the original extended Markdown is kept, so the note is
                // still exported.
                return notesContent;
            }
        }

        /// <summary>
        /// Escapes markdown special characters in text to prevent formatting issues.
        /// </summary>
        private string EscapeMarkdown(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            // Use the Keza utility function for consistent escaping
            return MarkdownParseUtilities.EscapeMarkdownCharacters(text);
        }

        /// <summary>
        /// Converts brain:// links in markdown to local relative paths or web URLs.
        /// </summary>
        /// <param name="markdown">The markdown content to process.</param>
        /// <param name="thoughtIdToFilename">Pre-computed mapping of thought IDs to their export filenames.</param>
        /// <param name="brainContext">Brain context (used for brain ID in URLs).</param>
        /// <returns>Markdown with converted links.</returns>
        private string ConvertBrainLinksAsync(
            string markdown,
            Dictionary<Guid, string> thoughtIdToFilename,
            BrainContext brainContext)
        {
            if (string.IsNullOrWhiteSpace(markdown))
            {
                return markdown;
            }

            // Find all brain:// links in the markdown
            MatchCollection matches = MarkdownParseUtilities.BrainLinkRx.Matches(markdown);
            if (matches.Count == 0)
            {
                return markdown;
            }

            StringBuilder result = new ();
            int lastIndex = 0;

            foreach (Match match in matches)
            {
                // Append content before this link
                result.Append(markdown.Substring(lastIndex, match.Index - lastIndex));

                // Extract link components
                string fullLink = match.Value;
                // The matched text includes the surrounding parentheses; they are removed here and
                // added back when the converted link is appended.
                string linkWithoutParens = fullLink.Substring(1, fullLink.Length - 2); // Remove ( )

                CoreUtilities.ParseNotesLink(linkWithoutParens, out Guid brainPrefix, out Guid thoughtId, out _);

                // If brainId is empty, it defaults to the current brain
                if (brainPrefix == Guid.Empty)
                {
                    // An empty brain id in a link means the current brain.
                    brainPrefix = brainContext.BrainId;
                }

                // Convert based on export format
                string convertedLink;
                if (ThoughtLinkFormat == ThoughtLinkFormat.Relative)
                {
                    // Try to find the thought's filename using the pre-computed mapping
                    if (thoughtIdToFilename.TryGetValue(thoughtId, out string? filename))
                    {
                        // Use relative file path directly (no brain:// prefix)
                        string escapedFilename = Uri.EscapeDataString(filename);
                        // The filename is URL-escaped so spaces and brackets do not break the
                        // link; for example, "My Idea.md" becomes "./My%20Idea.md".
                        convertedLink = $"./{escapedFilename}";
                    }
                    else
                    {
                        // Thought not found, keep original link
                        convertedLink = linkWithoutParens;
                    }
                }
                else if (ThoughtLinkFormat == ThoughtLinkFormat.WebUrls && !string.IsNullOrEmpty(FrontEndBaseUrl))
                {
                    // Create web URL
                    convertedLink = $"{FrontEndBaseUrl}/brain/{brainPrefix}/{thoughtId}";
                }
                else
                {
                    // If WebUrls format is selected but FrontEndBaseUrl is not configured,
                    // generate a brain:// protocol link as fallback
                    convertedLink = $"brain://{RemoteHost}/{brainPrefix.ToShortGuid()}/{thoughtId.ToShortGuid()}";
                }

                result.Append($"({convertedLink})");

                // Moves past the whole match, parentheses included, so the next slice copies only
                // the text between links.
                lastIndex = match.Index + match.Length;
            }

            // Append remaining content
            result.Append(markdown.Substring(lastIndex));

            return result.ToString();
        }
    }
}
