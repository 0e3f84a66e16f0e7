/*
 * Reads, cleans and rewrites note content, and turns images that notes refer to into Markdown
 * image attachments. GetMarkdownForNotesAsync loads the newest note attachment, converts rich HTML
 * notes to Markdown, and repairs image links in Markdown notes. When the brain is writable it
 * saves that repair and registers orphaned images. The image-localizing paths (files in the notes
 * folder, base64 data URIs, and file or web URLs) read the image bytes and store them through
 * AttachGuidBasedAttachmentAsync under a new GUID filename. They then rebuild the note text to
 * point into THOUGHT_DATA_FOLDER/MARKDOWN_IMAGES_FOLDER and return a flag that callers check
 * before saving. HTML helpers swap the notes base URL for a marker and remove notes-folder files
 * that no src attribute still uses.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Keza.Core;
using Keza.Model;
using Newtonsoft.Json.Linq;
using WelreLio.Client.Connectors;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Client
{
    public abstract partial class BrainContext : IDisposable
    {
        #region Localization-related

        /// <summary>
        /// Thoughts yield their Label. Links yield CleanedUpName, or, when it is empty, a localized
        /// default title built from both endpoint thoughts. Any other source type yields the empty
        /// string.
        /// </summary>
        public async Task<string> GetCleanedUpLabelAsync(Guid sourceId, Core.Model.Attachment.EntityType sourceType)
        {
            using var scope = BeginOperation();

            string cleanedUpLabel = "";
            if (sourceType == Core.Model.Attachment.EntityType.Thought)
            {
                Core.Model.Thought thought = (await GetThoughtAsync(sourceId)).Thought;
                cleanedUpLabel = thought.Label;
            }
            else if (sourceType == Core.Model.Attachment.EntityType.Link)
            {
                Core.Model.Link link = (await GetLinkAsync(sourceId, true)).Link;
                if (string.IsNullOrEmpty(link.CleanedUpName))
                {
                    // If a thought lookup or its name comes back null, the endpoint's GUID string
                    // is used in the title instead.
                    string thoughtAName = (await GetThoughtAsync(link.ThoughtIdA))?.Thought?.CleanedUpName ?? link.ThoughtIdA.ToString();
                    string thoughtBName = (await GetThoughtAsync(link.ThoughtIdB))?.Thought?.CleanedUpName ?? link.ThoughtIdB.ToString();
                    cleanedUpLabel = Core.Localization.GetText("ContentView.LinkNoteDefaultTitle", thoughtAName, thoughtBName);
                }
                else
                {
                    cleanedUpLabel = link.CleanedUpName;
                }
            }
            return cleanedUpLabel;
        }

        /// <summary>
        /// Builds the same default link title as GetCleanedUpLabelAsync, but does so even when the
        /// link has its own cleaned-up name.
        /// </summary>
        public async Task<string> GetLinkPlaceholderNameAsync(Guid linkId)
        {
            using var scope = BeginOperation();

            Core.Model.Link link = (await GetLinkAsync(linkId, true)).Link;
            string thoughtAName = (await GetThoughtAsync(link.ThoughtIdA))?.Thought?.CleanedUpName ?? link.ThoughtIdA.ToString();
            string thoughtBName = (await GetThoughtAsync(link.ThoughtIdB))?.Thought?.CleanedUpName ?? link.ThoughtIdB.ToString();
            return Core.Localization.GetText("ContentView.LinkNoteDefaultTitle", thoughtAName, thoughtBName);
        }

        /// <summary>
        /// Which "&amp;nbsp;" occurrences become plain spaces is decided by
        /// HtmlUtility.SmartReplace with SingleSpaceRegex.
        /// </summary>
        static private string CleanupNotesNbspChars(string notes)
        {
            return Sys.HtmlUtility.SmartReplace(SingleSpaceRegex, notes, "&nbsp;", " ");
        }

        /// <summary>
        /// Backslashes become forward slashes after the chosen protocol prefix. For example, a
        /// directory "C:\Brain\Notes" yields the prefix followed by "C:/Brain/Notes".
        /// </summary>
        static private string GetNotesBaseUrl(string notesDirectory, bool useInternalProtocol)
        {
            if (useInternalProtocol)
            {
                return INTERNAL_FILE_PROTOCOL + notesDirectory.Replace(@"\", @"/");
            }
            else
            {
                return FILE_PROTOCOL + notesDirectory.Replace(@"\", @"/");
            }
        }

        static protected string GetCleanedUpNotesContent(string notes, string notesDirectory, bool useInternalProtocol)
        {
            // Absolute references into the notes folder become the "<!--BrainNotesBase-->" marker,
            // which GetSrcParameterPathsFromHtml maps back to a real folder. Only the protocol
            // chosen by useInternalProtocol is matched here.
            notes = notes.Replace(GetNotesBaseUrl(notesDirectory, useInternalProtocol), "<!--BrainNotesBase-->");
            notes = CleanupNotesNbspChars(notes);
            notes = Sys.HtmlUtility.ReplaceIframesWithUrls(notes);
            return notes;
        }

        /// <summary>
        /// Splits on CRLF or LF and joins with LF alone, so line endings come out normalized. Only
        /// lines that are exactly "```" count as fences. An opening fence directly followed by a
        /// closing fence is dropped together with it. An odd count at the last line means an
        /// unclosed fence, so the last fence is stripped. Example: "a\n```\n```\nb" becomes "a\nb".
        /// </summary>
        protected string CleanupCodeFences(string notes)
        {
            string[] lines = notes.Split(["\r\n", "\n"], StringSplitOptions.None);
            StringBuilder sb = new StringBuilder();
            int codeFenceCounter = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line == "```")
                {
                    codeFenceCounter++;

                    // Only an opening fence (odd count) is tested for an empty block. A closing
                    // fence followed by another bare fence is kept.
                    if ((codeFenceCounter % 2) == 1 && i + 1 < lines.Length)
                    {
                        if (lines[i + 1] == "```")
                        {
                            // We found an empty code block
                            // Skip the next line since we are probably dropping it anyway (it's part of the empty code fence)
                            i++;
                            // Decrement fence counter by one since we are dropping this fence
                            codeFenceCounter--;
                            continue;
                            // so we don't append the ``` from this iteration
                        }
                    }
                }

                sb.Append(line);
                // No separator is added after the final element, yet an input ending in a newline
                // splits into a trailing empty line, so that trailing newline survives.
                if (i < lines.Length - 1)
                {
                    sb.Append('\n');
                }

                // The unclosed-fence check runs only while the final element is being appended, so
                // it is skipped when an empty block ends the text.
                if (i == lines.Length - 1)
                {
                    if ((codeFenceCounter % 2) == 1)
                    {
                        sb = RemoveLastCodeFence(sb);
                    }
                }

            }
            return sb.ToString();
        }

        /// <summary>
        /// Scans backward for the last "```" that starts a line and ends its line or the text.
        /// Trace on "a\n```\nb": the match is at index 2, so lastFenceIndex is 1, and removing four
        /// characters leaves "a\nb". Text shorter than four characters is returned unchanged.
        /// </summary>
        private StringBuilder RemoveLastCodeFence(StringBuilder sb)
        {
            if (sb == null)
            {
                throw new ArgumentNullException(nameof(sb), "StringBuilder cannot be null");
            }

            if (sb.Length < 4)
            {
                return sb;
            }

            int lastFenceIndex = -1;
            // Starting at Length - 3 keeps i + 2 inside the text. Stopping at 1 keeps i - 1 valid,
            // so a fence on the very first line is never removed.
            for (int i = sb.Length - 3; i >= 1; i--)
            {
                if (sb[i] == '`' && sb[i + 1] == '`' && sb[i + 2] == '`')
                {
                    if (sb[i - 1] == '\n')
                    {
                        // A fence must be followed by a line break or the end of the text
                        if (i + 3 == sb.Length || sb[i + 3] == '\n')
                        {
                            lastFenceIndex = i - 1;
                            break;
                        }
                    }
                }
            }

            if (lastFenceIndex >= 0)
            {
                sb.Remove(lastFenceIndex, 4); // Remove ``` and incoming \n
            }
            return sb;
        }
        #endregion

        /// <summary>
        /// Collects GUID-named images under pathPrefix. Each one that exists in the source folder
        /// is attached as a MarkdownImage under a new GUID name with its last write time, then
        /// deleted, and every reference to it is repointed. Returns false only when no filenames
        /// matched; it still returns true when none of the matched files existed.
        /// </summary>
        protected async Task<(bool, string)> CopyNotesAssetAttachmentsToMarkdownImagesAsync(Guid sourceId,
            Core.Model.Attachment.EntityType sourceType, string notes, string pathPrefix)
        {
            using var scope = BeginOperation();

            HashSet<string> urlSrcObjects = GetNotesAssetFilenamesFromMarkdown(notes, pathPrefix);

            if (urlSrcObjects.Count == 0)
            {
                return (false, notes);
            }

            foreach (string sourceFilename in urlSrcObjects)
            {
                string destFilenameExtension = Path.GetExtension(sourceFilename);
                GetNotesAssetSourceFolderAndFindString(sourceId, sourceFilename, out string sourceDirectory, out string findString);
                string sourcePath = Path.Combine(sourceDirectory, sourceFilename);
                // Only the extension of the original filename carries over to the attachment name.
                string destFilename = Guid.NewGuid() + destFilenameExtension;

                if (File.Exists(sourcePath))
                {
                    var fileinfo = new FileInfo(sourcePath);
                    await using (var fs = new FileStream(sourcePath, FileMode.Open, FileAccess.Read))
                    {
                        await AttachGuidBasedAttachmentAsync(fs, fileinfo.LastWriteTimeUtc, destFilename, sourceId,
                            sourceType, Core.Model.AttachmentType.MarkdownImage);
                    }

                    // The stream has been disposed by the end of the await-using block, so the
                    // file is no longer held open when it is deleted.
                    File.Delete(sourcePath);

                    // We don't do proper URL-encoding on destFilename here but since it's a UUID it's a don't-care
                    notes = notes.Replace(findString, "(" + FileManager.THOUGHT_DATA_FOLDER + "/" + FileManager.MARKDOWN_IMAGES_FOLDER + "/" + destFilename);
                }
            }

            return (true, notes);
        }

        #region Base64 embedded image handling
        /**
         * Identifies base64-embedded images in Markdown notes and extracts them into files
         */
        public async Task ExtractBase64EmbeddedImagesFromNotesAsync(Guid sourceId)
        {
            using var scope = BeginOperation();

            // Only non-empty Markdown notes are processed. The cheap substring test gates the full
            // parse, and the notes are saved only if at least one image was replaced.
            var contentSourceType = await GetEntityTypeAsync(sourceId);
            var notesAttachment = await GetNotesAttachmentAsync(sourceId, contentSourceType);
            if (notesAttachment != null && notesAttachment.NoteType == Core.Model.NoteType.MarkdownText)
            {
                NotesResponse response = await GetNotesAsync(sourceId, contentSourceType);
                if (response.IsSuccess() && response.Notes != "")
                {
                    string notes = response.Notes;
                    if (MightNotesContainBase64EmbeddedImages(notes))
                    {
                        var (wasModified, revised) = await CopyBase64EmbeddedImagesToMarkdownImagesAsync(sourceId, contentSourceType, notes);
                        notes = revised;
                        if (wasModified)
                        {
                            await SaveNotesAsync(sourceId, contentSourceType, notes, false, Core.Model.NoteType.MarkdownText);
                        }
                    }
                }
            }
        }

        protected bool MightNotesContainBase64EmbeddedImages(string notes)
        {
            // Case-insensitive substring test. It can report true for text that merely mentions
            // the prefix; the real parse decides.
            return notes.IndexOf("data:image/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        protected async Task<(bool, string)> CopyBase64EmbeddedImagesToMarkdownImagesAsync(Guid sourceId,
            Core.Model.Attachment.EntityType sourceType, string notes)
        {
            using var scope = BeginOperation();

            // Data URIs prefixed with ".data/md-images/" are reduced to a bare "(data:image/" so
            // the tag parser finds them.
            notes = notes.Replace("(.data/md-images/data:image/", "(data:image/", StringComparison.Ordinal);
            List<MarkdownParseUtilities.ImageTagInfo> base64EmbeddedImagesList = MarkdownParseUtilities.FindImageDataTags(notes);

            bool wasModified = false;

            var builder = new StringBuilder();
            int curPos = 0;
            // Rebuilds the text by copying what lies between the found spans and putting a path
            // where each span was. The list must be in ascending, non-overlapping order, or
            // Substring gets a negative length and throws.
            foreach (var base64EmbeddedImageInfo in base64EmbeddedImagesList)
            {
                // The new file's extension comes from the data URI's MIME type.
                string destFilenameExtension = MimeTypeLookup.GetExtension(base64EmbeddedImageInfo.MimeType);

                GetNotesAssetSourceFolderAndFindString(sourceId, "" /* N/A for this path */, out string _, out string _);

                string destFilename = Guid.NewGuid() + destFilenameExtension;

                using (var ms = new MemoryStream(base64EmbeddedImageInfo.Bytes))
                {
                    await AttachGuidBasedAttachmentAsync(ms, DateTime.UtcNow, destFilename, sourceId, sourceType,
                        Core.Model.AttachmentType.MarkdownImage);
                }

                // Example: a span at index 10 with length 40 copies characters 0–9, appends the
                // path, and resumes copying at 50.
                builder.Append(notes.Substring(curPos, base64EmbeddedImageInfo.Index - curPos));
                builder.Append(FileManager.THOUGHT_DATA_FOLDER + "/" + FileManager.MARKDOWN_IMAGES_FOLDER + "/" + destFilename);
                curPos = base64EmbeddedImageInfo.Index + base64EmbeddedImageInfo.Length;
                wasModified = true;
            }

            // With no tags found, the whole text is appended and the flag stays false. A
            // ".data/md-images" rewrite alone is then not saved by callers that check the flag.
            builder.Append(notes.Substring(curPos));

            return (wasModified, builder.ToString());
        }
        #endregion

        #region External image handling
        /**
         * Identifies external images in notes (URLs) and localizes them into files
         * This prevents runtime dependencies on external websites+files and ensures data persistence
         */

        protected bool MightNotesContainExternalImages(string notes)
        {
            // Check for various protocols
            return notes.IndexOf(FILE_PROTOCOL, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   notes.IndexOf("](http://", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   notes.IndexOf("](https://", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /**
         * Copy external images (URLs) to the notes assets folder (e.g. Notes)
         * Images can be referred to in the URL in several different ways, e.g.
         *   ![alt](https://example.com/image.png)
         *   ![alt](file:///C:/absolutepath/image.png)
         */
        protected async Task<(bool, string)> CopyExternalImagesToMarkdownImagesAsync(Guid sourceId,
            Core.Model.Attachment.EntityType sourceType, string notes)
        {
            using var scope = BeginOperation();

            // Each tag is handled by UrlType: "file" is read from disk and "http"/"https" is
            // downloaded. A tag that is skipped leaves curPos where it was, so its original text
            // is copied along with the next segment.
            var externalImageInfoList = MarkdownParseUtilities.FindAllImageTags(notes);
            if (externalImageInfoList.Count == 0)
            {
                return (false, notes);
            }

            bool wasModified = false;
            var builder = new StringBuilder();
            int curPos = 0;

            foreach (var imageTagInfo in externalImageInfoList)
            {
                string imageUrl = imageTagInfo.Url;
                string urlType = imageTagInfo.UrlType;
                byte[]? imageBytes = null;
                string? extension = null;

                if (urlType == "file")
                {
                    // Strip file:// or file:/// prefix to get local path
                    // Handle both file:/// (3 slashes) and file:// (2 slashes)
                    int prefixLength = imageUrl.StartsWith("file:///", StringComparison.OrdinalIgnoreCase) ? 8 : 7;
                    string localPath = imageUrl.Substring(prefixLength);

                    // Convert forward slashes to the platform's directory separator
                    localPath = localPath.Replace('/', Path.DirectorySeparatorChar);

                    if (File.Exists(localPath))
                    {
                        imageBytes = await File.ReadAllBytesAsync(localPath);
                        extension = Path.GetExtension(localPath);
                        logger.Debug(LogMessage.Create($"Copied local file image from: {localPath}"));
                    }
                    else
                    {
                        // A missing file swaps the whole tag for a fixed inline SVG data URI whose
                        // alt text carries the original URL. This counts as a change, so the notes
                        // get saved.
                        logger.Warn(LogMessage.Create($"External image file not found: {localPath}"));
                        // Replace with broken image placeholder
                        builder.Append(notes.Substring(curPos, imageTagInfo.Index - curPos));
                        builder.Append($"![BROKEN IMAGE: {imageUrl}](data:image/svg+xml;base64,PHN2ZyB4bWxucz0iaHR0cDovL3d3dy53My5vcmcvMjAwMC9zdmciIHdpZHRoPSIxMDAiIGhlaWdodD0iMTAwIiB2aWV3Qm94PSIwIDAgMTAwIDEwMCI+PHJlY3Qgd2lkdGg9IjEwMCIgaGVpZ2h0PSIxMDAiIGZpbGw9IiNkMGQwZDAiLz48bGluZSB4MT0iMjUiIHkxPSIyNSIgeDI9Ijc1IiB5Mj0iNzUiIHN0cm9rZT0iIzg4OCIgc3Ryb2tlLXdpZHRoPSI2IiBzdHJva2UtbGluZWNhcD0icm91bmQiLz48bGluZSB4MT0iNzUiIHkxPSIyNSIgeDI9IjI1IiB5Mj0iNzUiIHN0cm9rZT0iIzg4OCIgc3Ryb2tlLXdpZHRoPSI2IiBzdHJva2UtbGluZWNhcD0icm91bmQiLz48L3N2Zz4=)");
                        curPos = imageTagInfo.Index + imageTagInfo.Length;
                        wasModified = true;
                        continue;
                    }
                }
                else if (urlType == "http" || urlType == "https")
                {
                    // Skip localhost URLs - they're part of welreLio protocol system itself
                    if (imageUrl.StartsWith("http://localhost:"))
                    {
                        // curPos is not moved, so the localhost tag is copied unchanged with the
                        // next segment.
                        continue; // Don't add to builder, continue with original text
                    }
                    
                    // Handle HTTP/HTTPS URLs - download remote image
                    // Track download time to suppress file watcher events during download
                    FileManager.LastImageDownloadStartTime = DateTime.UtcNow;

                    try
                    {
                        // A new client is created per image with a 30-second limit.
                        using (var httpClient = new HttpClient())
                        {
                            httpClient.Timeout = TimeSpan.FromSeconds(30);
                            var response = await httpClient.GetAsync(imageUrl);

                            if (response.IsSuccessStatusCode)
                            {
                                imageBytes = await response.Content.ReadAsByteArrayAsync();

                                // Determine file extension from Content-Type header or URL
                                string? contentType = response.Content.Headers.ContentType?.MediaType;
                                if (!string.IsNullOrEmpty(contentType))
                                {
                                    extension = MimeTypeLookup.GetExtension(contentType);
                                }

                                // Fallback: extract extension from URL
                                if (string.IsNullOrEmpty(extension))
                                {
                                    // A URL that Uri rejects throws inside the try block, and the
                                    // tag is left unchanged.
                                    extension = Path.GetExtension(new Uri(imageUrl).LocalPath);
                                }

                                // Ultimate fallback: use .png
                                if (string.IsNullOrEmpty(extension) || extension == ".")
                                {
                                    extension = ".png";
                                }

                                logger.Debug(LogMessage.Create($"Downloaded remote image from: {imageUrl}"));
                            }
                            else
                            {
                                logger.Warn(LogMessage.Create($"Failed to download remote image (HTTP {response.StatusCode}): {imageUrl}"));
                                // Don't modify the link, continue with next image
                                continue;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure, including a timeout, leaves the tag in the text unchanged.
                        logger.Warn(LogMessage.Create($"Error downloading remote image from {imageUrl}: {ex.Message}"));
                        // Don't modify the link, continue with next image
                        continue;
                    }
                }

                // A zero-length image, from an empty file or response body, is not attached and
                // its tag stays as it was.
                if (imageBytes != null && imageBytes.Length > 0)
                {
                    string localFilename = Guid.NewGuid() + extension;

                    using (var ms = new MemoryStream(imageBytes))
                    {
                        await AttachGuidBasedAttachmentAsync(ms, DateTime.UtcNow, localFilename, sourceId,
                            sourceType, Core.Model.AttachmentType.MarkdownImage);
                    }

                    builder.Append(notes.Substring(curPos, imageTagInfo.Index - curPos));
                    // The tag found spans the whole "![alt](address)"; its alt text is kept.
                    string imageTag = notes.Substring(imageTagInfo.Index, imageTagInfo.Length);
                    int altEnd = imageTag.IndexOf("](", StringComparison.Ordinal);
                    string altText = imageTag.StartsWith("![") && altEnd > 1 ? imageTag.Substring(2, altEnd - 2) : "";
                    builder.Append($"![{altText}]({FileManager.THOUGHT_DATA_FOLDER}/{FileManager.MARKDOWN_IMAGES_FOLDER}/{localFilename})");
                    curPos = imageTagInfo.Index + imageTagInfo.Length;
                    logger.Info(LogMessage.Create($"Successfully localized external image to: {localFilename}"));
                    wasModified = true;
                }
            }

            builder.Append(notes.Substring(curPos));
            return (wasModified, builder.ToString());
        }

        protected bool MightNotesContainMangledImageLinks(string notes)
        {
            // Ordinal, case-sensitive test, used as a quick gate before running the regex.
            return notes.IndexOf("/notes-image-request/", StringComparison.Ordinal) >= 0;
        }

        protected (bool, string) RepairMangledImageLinks(string notes)
        {
            if (!MightNotesContainMangledImageLinks(notes))
            {
                return (false, notes);
            }

            string replacement = FileManager.THOUGHT_DATA_FOLDER + "/" + FileManager.MARKDOWN_IMAGES_FOLDER + "/";
            // Every MangledNotesImageRequestRegex match becomes the image folder path plus "/".
            // The flag is true only if the text actually changed.
            string newNotes = MangledNotesImageRequestRegex.Replace(notes, replacement);
            return (newNotes != notes, newNotes);
        }

        /**
         * Identifies external images (URLs or file paths) in Markdown notes and localizes them
         * If there are no valid images, no changes will be made.
         */
        public async Task ExtractExternalEmbeddedImagesFromNotesAsync(Guid sourceId)
        {
            using var scope = BeginOperation();

            // Same gate-then-save sequence as the base64 extraction, applied to file and web image
            // URLs.
            var contentSourceType = await GetEntityTypeAsync(sourceId);
            var notesAttachment = await GetNotesAttachmentAsync(sourceId, contentSourceType);
            if (notesAttachment != null && notesAttachment.NoteType == Core.Model.NoteType.MarkdownText)
            {
                NotesResponse response = await GetNotesAsync(sourceId, contentSourceType);
                if (response.IsSuccess() && response.Notes != "")
                {
                    string notes = response.Notes;
                    if (MightNotesContainExternalImages(notes))
                    {
                        var (wasModified, revised) = await CopyExternalImagesToMarkdownImagesAsync(sourceId, contentSourceType, notes);
                        notes = revised;
                        if (wasModified)
                        {
                            await SaveNotesAsync(sourceId, contentSourceType, notes, false, Core.Model.NoteType.MarkdownText);
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Matches "(" plus the escaped prefix, "/", and a GUID-shaped filename with one of five
        /// lowercase extensions, then runs to the last ")" on that line. Group 1 is the filename.
        /// The set drops repeats.
        /// </summary>
        private HashSet<string> GetNotesAssetFilenamesFromMarkdown(string notes, string pathPrefix)
        {
            var imageFilenamesSet = new HashSet<string>();
            var regex = new Regex(@"\(" + Regex.Escape(pathPrefix) + @"\/([0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\.(png|webp|jpg|svg|gif)).*\)");
            foreach (Match match in regex.Matches(notes))
            {
                string imageFilename = match.Groups[1].Value;
                imageFilenamesSet.Add(imageFilename);
            }
            return imageFilenamesSet;
        }

        /// <summary>
        /// An Unknown type is resolved first. Attachments are reloaded with a forced refresh, and
        /// the note attachment with the newest ModificationDateTime is returned. Returns null when
        /// the request fails or there is no note.
        /// </summary>
        public async Task<Core.Model.Attachment> GetNotesAttachmentAsync(Guid sourceId, Core.Model.Attachment.EntityType sourceType)
        {
            using var scope = BeginOperation();

            if (sourceType == Core.Model.Attachment.EntityType.Unknown)
            {
                sourceType = await GetEntityTypeAsync(sourceId);
            }

            var attachmentsResponse = await GetTopLevelAttachmentsAsync(sourceId, sourceType, true /* forcerefresh */);
            if (attachmentsResponse.IsSuccess())
            {
                var notesAttachments = attachmentsResponse.Item.FindAll(a => a.IsNote).OrderByDescending(a => a.ModificationDateTime).ToList();
                if (notesAttachments.Count> 0)
                {
                    return notesAttachments[0];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the Markdown, a location label and the file's modification time. The time stays
        /// DateTime.MinValue if it is unknown. A requested cancellation returns the values gathered
        /// so far instead of throwing. Plain text and any other unexpected note type throw.
        /// </summary>
        public async Task<(string markdown, string locationLabel, DateTime lastModified)> GetMarkdownForNotesAsync(Guid contentSourceId,
            Core.Model.Attachment.EntityType contentSourceType, bool attemptAttachmentRestore = false,
            CancellationTokenSource? cts = null)
        {
            using var scope = BeginOperation();

            if (contentSourceType == Core.Model.Attachment.EntityType.Unknown)
            {
                contentSourceType = await GetEntityTypeAsync(contentSourceId);
            }

            string markdownToLoad = "";
            DateTime lastModified = DateTime.MinValue;

            string notesFileName = FileManager.GetNotesFileName(Core.Model.NoteType.MarkdownText);

            if (cts != null)
            {
                if (cts.Token.IsCancellationRequested)
                {
                    // An early cancel returns the default notes filename, not the attachment's
                    // location.
                    return (markdownToLoad, notesFileName, lastModified);
                }
            }
            var notesAttachment = await GetNotesAttachmentAsync(contentSourceId, contentSourceType);
            if (notesAttachment != null)
            {
                if (notesAttachment.FileModificationDateTime.HasValue)
                {
                    lastModified = notesAttachment.FileModificationDateTime.Value;
                }

                NotesResponse notesResponse = await GetNotesAsync(contentSourceId, contentSourceType, false, false, attemptAttachmentRestore, "Notes", cts);
                if (notesResponse.IsSuccess() && notesResponse.Notes != "")
                {

                    if (cts != null)
                    {
                        if (cts.Token.IsCancellationRequested)
                        {
                            return (markdownToLoad, notesFileName, lastModified);
                        }
                    }

                    Core.Model.NoteType noteType = notesResponse.NoteType;
                    // Fallback to HTML if notes are actually in an unknown (old) format.
                    if (noteType == Core.Model.NoteType.Undefined)
                    {
                        noteType = Core.Model.NoteType.RichNoteWithParagraphGaps;
                    }

                    if (noteType == Core.Model.NoteType.RichNoteWithNoParagraphGaps || noteType == Core.Model.NoteType.RichNoteWithParagraphGaps)
                    {
                        // The second argument is true only for the no-paragraph-gaps variant.
                        markdownToLoad = HtmlConverter.ConvertToMarkdown(notesResponse.Notes, (noteType == Core.Model.NoteType.RichNoteWithNoParagraphGaps), true /*plainTextAsWWW*/, false);
                    }
                    else if (noteType == Core.Model.NoteType.MarkdownText)
                    {
                        markdownToLoad = notesResponse.Notes;
                        var (wasRepaired, repairedMarkdown) = RepairMangledImageLinks(markdownToLoad);
                        markdownToLoad = repairedMarkdown;
                        // The repaired text is always returned. It is saved (without undo) and
                        // orphan registration runs only when the access context allows writing.
                        if (Brain.AccessContext.CanWrite)
                        {
                            if (wasRepaired)
                            {
                                await SaveNotesAsync(contentSourceId, contentSourceType, markdownToLoad, false, Core.Model.NoteType.MarkdownText, registerUndo: false);
                            }

                            await RegisterOrphanedMarkdownImagesAsync(contentSourceId, contentSourceType, markdownToLoad);
                        }
                    }
                    else if (noteType == Core.Model.NoteType.PlainText)
                    {
                        throw new Exception("Plaintext notes are not supported");
                    }
                    else
                    {
                        throw new Exception($"Unexpected note type: {noteType}");
                    }
                }
            }
            // When a note attachment exists, its Location becomes the label; otherwise the default
            // notes filename is kept.
            notesFileName = notesAttachment != null ? notesAttachment.Location : notesFileName;

            return (markdownToLoad, notesFileName, lastModified);
        }

        /// <summary>
        /// No-op hook that subclasses can override.
        /// </summary>
        protected virtual Task RegisterOrphanedMarkdownImagesAsync(Guid sourceId, Core.Model.Attachment.EntityType sourceType, string notes)
        {
            return Task.CompletedTask;
        }

        private void GetNotesAssetSourceFolderAndFindString(Guid sourceId, string sourceFilename, out string sourceFolder,
            out string findString)
        {
            // In the IsVulcanBrainContext mode, sources live under VulcanNoteImagesFolder in the
            // data/images folders and references start with that folder path. Otherwise they live
            // in the entity's notes directory and references start with "(Notes/".
            if (IsVulcanBrainContext)
            {
                sourceFolder = Path.Combine(VulcanNoteImagesFolder, FileManager.THOUGHT_DATA_FOLDER, FileManager.MARKDOWN_IMAGES_FOLDER);
                findString = "(" + FileManager.THOUGHT_DATA_FOLDER + "/" + FileManager.MARKDOWN_IMAGES_FOLDER + "/" + sourceFilename;
            }
            else
            {
                sourceFolder = BrainFilePathResolver.ResolveNotesDirectory(sourceId);
                findString = @"(Notes/" + sourceFilename;
            }
        }

        public async Task ClearNotesIndicatorAsync(Guid sourceId, Core.Model.EntityType entityType)
        {
            using var scope = BeginOperation();

            // Only thoughts have their notes indicator cleared; other entity types do nothing.
            if (entityType == Core.Model.EntityType.Thought)
            {
                await BrainLogicConnector.SetThoughtNotesIndicatorAsync(Brain.Id, sourceId, false);
            }
        }

        public async Task SetThoughtEventCountAsync(Guid sourceId, int eventCount)
        {
            using var scope = BeginOperation();

            await BrainLogicConnector.SetThoughtEventCountAsync(Brain.Id, sourceId, eventCount);
        }


        public async Task<Core.Model.BrainUser> GetBrainUserAsync(Guid userId)
        {
            using var scope = BeginOperation();

            var response = await BrainLogicConnector.GetBrainUserAsync(BrainId, userId);
            // Returns null when the request fails.
            return response.IsSuccess() ? response.Item : null;
        }

        protected async Task SaveBrainUserAsync(Core.Model.BrainUser user)
        {
            using var scope = BeginOperation();

            await BrainLogicConnector.SaveBrainUserAsync(user);
        }

        private static bool HtmlHasPendingUrlProcessingTasks(string notes)
        {
            // Currently it can be "class='brain-processing'" or "class="brain-processing""
            return (notes.IndexOf("class='brain-processing'") > -1 || notes.IndexOf("class=\"brain-processing\"") > -1);
        }
        private static HashSet<string> GetSrcParameterPathsFromHtml(string notes, string notesFolder)
        {
            HashSet<string> paths = new HashSet<string>();

            // Translate magic link names to absolute dirs
            notes = notes.Replace(FILE_PROTOCOL, INTERNAL_FILE_PROTOCOL);

            Regex regex = new Regex(@"(src=""(.*?)"")|(src='(.*?)')", RegexOptions.IgnoreCase);
            var matches = regex.Matches(notes);
            foreach (var match in matches)
            {
                // Group 0, the outer quote group and the inner path group all reduce to the same
                // path after the replacements below, and the set keeps one copy.
                foreach (Group group in ((Match)match).Groups)
                {
                    // One of the group matches is "src" (3 characters) + the path.  Ignore other group matches.
                    if (group.Length >= 4)
                    {
                        string path = group.Value;
                        path = path.Replace("src=\"", "");
                        path = path.Replace("src='", "");
                        path = path.Replace("'", "");
                        path = path.Replace("\"", "");
                        path = path.Replace(INTERNAL_FILE_PROTOCOL, "");
                        // The marker written by GetCleanedUpNotesContent is turned back into the
                        // real notes folder so these paths can be compared with the folder
                        // listing.
                        path = path.Replace("<!--BrainNotesBase-->", notesFolder);
                        paths.Add(NormalizePathForNotesAttachment(path));
                    }
                }
            }

            return paths;
        }

        protected async Task DeleteUnusedHtmlNotesAssetAttachmentsAsync(Guid sourceId, string notes)
        {
            using var scope = BeginOperation();

            // While URL processing is still pending, nothing is deleted.
            if (HtmlHasPendingUrlProcessingTasks(notes))
            {
                // This function will be called again when task processing is complete.
                return;
            }

            HashSet<string> unusedFiles = GetPathsToFilesInNotesFolder(sourceId);
            HashSet<string> usedPaths = GetSrcParameterPathsFromHtml(notes, GetNotesDirectory(sourceId));

            // The set difference only matches paths written in the same form;
            // NormalizePathForNotesAttachment puts the src side into slash-and-lowercase form.
            unusedFiles.ExceptWith(usedPaths);

            foreach (string srcPath in unusedFiles)
            {
                // The attachment is found by the GUID in the filename. Files not named by a GUID
                // are only logged.
                if (Guid.TryParse(Path.GetFileNameWithoutExtension(srcPath), out Guid guid))
                {
                    await BrainLogicConnector.RemoveNotesAssetAttachmentAsync(BrainId, guid);
                }
                else
                {
                    logger.Warn(LogMessage.Create("Unexpected file encountered in DeleteUnusedNotesAssetAttachments will be ignored: " + srcPath));
                }
            }
        }

        /// <summary>
        /// Example: "C:\Brain\Notes\A.PNG" becomes "c:/brain/notes/a.png", so paths that differ
        /// only in case or separator compare equal.
        /// </summary>
        protected static string NormalizePathForNotesAttachment(string path)
        {
            path = path.Replace('\\', '/');
            return path.ToLowerInvariant();
        }
    }
}
