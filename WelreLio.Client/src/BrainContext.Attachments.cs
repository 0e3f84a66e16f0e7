/*
 * Manages a brain's attachments and calendar events. Most reads check the in-memory BrainGraph
 * first, fall back to BrainLogicConnector on a miss, and coalesce what the server returns back
 * into the graph. Text and markdown content is read as UTF-8 and saved as UTF-8 with a byte order
 * mark, with the attachment's length and modification times updated in place before the server
 * update. Calendar events get cached colors and thoughts from their source thoughts or links, each
 * fetched once per batch with type inheritance applied. Display helpers filter and count
 * attachments with the same type and note rules.
 */
using Newtonsoft.Json.Linq;
using WelreLio.Client.Connectors;
using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Request;
using WelreLio.Core.Response;
using WelreLio.Graphics;
using WelreLio.Sys.Logging;

namespace WelreLio.Client;

public abstract partial class BrainContext : IDisposable
{
    /// <summary>
    /// Flattens input paths into a dictionary that gives every path the same disposition. It works
    /// as a first-in, first-out queue: each directory's direct files and subdirectories are
    /// appended to the queue, so the whole tree is walked level by level. Directories appear as
    /// keys alongside their files. Paths that do not exist are still added, just never expanded.
    /// </summary>
    public static Dictionary<string, AttachmentDisposition> GetAttachmentsDispositionDictionary(
        AttachmentDisposition defaultDisposition, params string[] inputPaths)
    {
        var ret = new Dictionary<string, AttachmentDisposition>();
        // Copied into a list so it can serve as the queue; RemoveAt(0) takes the oldest entry,
        // which shifts the remaining items each time.
        var paths = inputPaths.ToList();

        while (paths.Count > 0)
        {
            var path = paths[0];
            paths.RemoveAt(0);

            if (path.StartsWith(FILE_PROTOCOL, StringComparison.InvariantCultureIgnoreCase))
            {
                path = path.Substring(7);

                if (BackendPlatformInfo.IsWindows)
                {
                    // for windows the path would be like file://D:/caches/file.png

                    if (path.StartsWith("/", StringComparison.InvariantCultureIgnoreCase))
                    {
                        path = path.Substring(1);
                    }

                    path = path.Replace("/", "\\");
                }
            }

            // A path already in the result, such as the same path passed twice or a file and its
            // folder where a listed child matches an input spelled the same way, is skipped.
            if (!ret.TryAdd(path, defaultDisposition))
            {
                continue;
            }

            // This is false for files and missing paths, so those stay as plain entries and are
            // not expanded.
            if (Directory.Exists(path))
            {
                // These calls are not recursive and return full paths built on path; deeper levels
                // are reached only because subdirectories are queued and expanded in turn.
                var files = Directory.GetFiles(path);
                var directories = Directory.GetDirectories(path);

                foreach (var file in files)
                {
                    // The Contains check only stops duplicates still waiting in the queue; paths
                    // already processed are not in the list, so a later repeat is skipped by the
                    // TryAdd above.
                    if (!paths.Contains(file))
                    {
                        paths.Add(file);
                    }
                }

                foreach (var directorys in directories)
                {
                    if (!paths.Contains(directorys))
                    {
                        paths.Add(directorys);
                    }
                }
            }
        }

        return ret;
    }

    #region Attachments

    /// <summary>
    /// Looks in the graph first. On a miss it fetches from the server and coalesces the result into
    /// the graph, then reads from the graph again, so the caller gets the graph's instance. Returns
    /// null when the server call fails or returns no attachments.
    /// </summary>
    public async Task<Attachment?> GetAttachmentAsync(
        Guid attachmentId
        )
    {
        using var scope = BeginOperation(nameof(GetAttachmentAsync));

        Attachment? ret = null;

        ret = this.BrainGraph.GetAttachment(attachmentId);

        if (ret != null)
        {
            return ret;
        }
        else
        {
            var attachmentsResponse = await this.BrainLogicConnector.GetAttachmentAsync(this.BrainId, attachmentId);

            if (attachmentsResponse.IsSuccess() && attachmentsResponse.Data.Attachments != null && attachmentsResponse.Data.Attachments.Count > 0)
            {
                // Only the first attachment in the response is coalesced; any others are ignored.
                this.BrainGraph.Coalesce(attachmentsResponse.Data.Attachments.FirstOrDefault()!);
            }
        }

        return this.BrainGraph.GetAttachment(attachmentId);
    }

    /// <summary>
    /// Throws InvalidOperationException when the attachment is missing or fails
    /// IsMarkdownAttachment. Returns an empty string when the blob does not exist or no stream was
    /// returned.
    /// </summary>
    public async Task<(Attachment Attachment, string Markdown)> GetMarkdownAttachmentContentAsync(
        Guid attachmentId
        )
    {
        using var scope = BeginOperation(nameof(GetMarkdownAttachmentContentAsync));

        var attachment = await GetAttachmentAsync(attachmentId);

        if (attachment == null)
        {
            throw new InvalidOperationException($"Attachment {attachmentId} was not found.");
        }

        if (!IsMarkdownAttachment(attachment))
        {
            throw new InvalidOperationException($"Attachment {attachmentId} is not a markdown attachment.");
        }

        var markdown = string.Empty;
        // The read result is disposed in the finally block even if reading the stream throws.
        var fileRead = await this.BrainLogicConnector.ReadAttachmentFileAsync(this.BrainId, attachmentId);
        try
        {
            if (fileRead.BlobExists && fileRead.Stream != null)
            {
                // This StreamReader constructor detects a byte order mark and skips it, so the BOM
                // written by the save methods does not show up in the returned text.
                using var reader = new StreamReader(fileRead.Stream, System.Text.Encoding.UTF8);
                markdown = await reader.ReadToEndAsync();
            }
        }
        finally
        {
            await fileRead.DisposeAsync();
        }

        return (attachment, markdown);
    }

    /// <summary>
    /// Replaces a markdown attachment's content. A null markdown is saved as empty text, which
    /// gives a payload holding only the three-byte BOM.
    /// </summary>
    public async Task<AttachmentsResponse> SaveMarkdownAttachmentAsync(
        Guid attachmentId,
        string markdown,
        bool isUserAction
        )
    {
        using var scope = BeginOperation(nameof(SaveMarkdownAttachmentAsync));

        var attachment = await GetAttachmentAsync(attachmentId);

        if (attachment == null)
        {
            throw new InvalidOperationException($"Attachment {attachmentId} was not found.");
        }

        if (!IsMarkdownAttachment(attachment))
        {
            throw new InvalidOperationException($"Attachment {attachmentId} is not a markdown attachment.");
        }

        var markdownText = markdown ?? string.Empty;
        // For "hé" the payload is the 3 preamble bytes plus 1 byte for h and 2 for é, so
        // DataLength becomes 6.
        var utf8Bom = System.Text.Encoding.UTF8.GetPreamble();
        var utf8Content = System.Text.Encoding.UTF8.GetBytes(markdownText);
        var payload = new byte[utf8Bom.Length + utf8Content.Length];

        utf8Bom.CopyTo(payload, 0);
        utf8Content.CopyTo(payload, utf8Bom.Length);

        await using var stream = new MemoryStream(payload);
        // One timestamp is used for both attachment fields and both connector arguments, so all
        // four match exactly.
        var modificationDateTime = DateTime.UtcNow;
        // The attachment returned above is changed in place before the update is sent, and this
        // method does not undo these changes if the update fails.
        attachment.FileModificationDateTime = modificationDateTime;
        attachment.ModificationDateTime = modificationDateTime;
        attachment.DataLength = payload.LongLength;

        // CreationDateTime is passed through unchanged, so an update keeps the original creation
        // time.
        return await this.BrainLogicConnector.UpdateAttachmentAsync(
            this.Brain.Id,
            attachment.SourceId,
            attachment.SourceType,
            attachment,
            stream,
            attachment.CreationDateTime,
            modificationDateTime,
            modificationDateTime,
            isUserAction
        );
    }

    /// <summary>
    /// Same read path as GetMarkdownAttachmentContentAsync but with no type check, so any existing
    /// attachment's blob is decoded as UTF-8 text.
    /// </summary>
    public async Task<(Attachment Attachment, string Content)> GetTextAttachmentContentAsync(
        Guid attachmentId
        )
    {
        using var scope = BeginOperation(nameof(GetTextAttachmentContentAsync));

        var attachment = await GetAttachmentAsync(attachmentId);

        if (attachment == null)
        {
            throw new InvalidOperationException($"Attachment {attachmentId} was not found.");
        }

        var content = string.Empty;
        var fileRead = await this.BrainLogicConnector.ReadAttachmentFileAsync(this.BrainId, attachmentId);
        try
        {
            if (fileRead.BlobExists && fileRead.Stream != null)
            {
                using var reader = new StreamReader(fileRead.Stream, System.Text.Encoding.UTF8);
                content = await reader.ReadToEndAsync();
            }
        }
        finally
        {
            await fileRead.DisposeAsync();
        }

        return (attachment, content);
    }

    /// <summary>
    /// Same encoding and update sequence as SaveMarkdownAttachmentAsync but with no markdown check.
    /// Null content is saved as an empty string with a BOM.
    /// </summary>
    public async Task<AttachmentsResponse> SaveTextAttachmentAsync(
        Guid attachmentId,
        string content,
        bool isUserAction
        )
    {
        using var scope = BeginOperation(nameof(SaveTextAttachmentAsync));

        var attachment = await GetAttachmentAsync(attachmentId);

        if (attachment == null)
        {
            throw new InvalidOperationException($"Attachment {attachmentId} was not found.");
        }

        var textContent = content ?? string.Empty;
        var utf8Bom = System.Text.Encoding.UTF8.GetPreamble();
        var utf8Content = System.Text.Encoding.UTF8.GetBytes(textContent);
        var payload = new byte[utf8Bom.Length + utf8Content.Length];

        utf8Bom.CopyTo(payload, 0);
        utf8Content.CopyTo(payload, utf8Bom.Length);

        await using var stream = new MemoryStream(payload);
        var modificationDateTime = DateTime.UtcNow;
        attachment.FileModificationDateTime = modificationDateTime;
        attachment.ModificationDateTime = modificationDateTime;
        attachment.DataLength = payload.LongLength;

        return await this.BrainLogicConnector.UpdateAttachmentAsync(
            this.Brain.Id,
            attachment.SourceId,
            attachment.SourceType,
            attachment,
            stream,
            attachment.CreationDateTime,
            modificationDateTime,
            modificationDateTime,
            isUserAction
        );
    }

    /// <summary>
    /// Requires both one of the three listed types and a Location ending in .md, compared without
    /// regard to case. A Markdown attachment at notes/a.MD passes, an InternalFile at a.txt fails,
    /// and a null Location is treated as empty and fails.
    /// </summary>
    private static bool IsMarkdownAttachment(Attachment attachment)
    {
        if (attachment == null)
        {
            return false;
        }

        if (attachment.Type is AttachmentType.InternalFile or AttachmentType.NotesV9 or AttachmentType.Markdown)
        {
            return (attachment.Location ?? string.Empty).EndsWith(".md", StringComparison.InvariantCultureIgnoreCase);
        }

        return false;
    }

    /// <summary>
    /// Returns a source's top-level attachments sorted by Position and then Name. The cached list
    /// in the graph is used when present; otherwise the list is fetched, coalesced into the graph,
    /// and used. Notes and asset attachments are removed unless the caller asks to include them.
    /// </summary>
    public async Task<GenericResponse<List<Attachment>>> GetTopLevelAttachmentsAsync(
        Guid sourceId,
        Attachment.EntityType sourceType,
        bool includeNotesAndAssetAttachments = false
        )
    {
        using var scope = BeginOperation(nameof(GetTopLevelAttachmentsAsync));

        #region TopLevel Attachments

        List<Attachment>? attachments = null;

        // The bool result is ignored; a miss is detected only by attachments still being null.
        this.BrainGraph.TryGetAttachmentsBySourceId(sourceId, out attachments);

        if (attachments == null)
        {
            // fetch attachments

            var response = await BrainLogicConnector.GetTopLevelAttachmentsAsync(BrainId, sourceId, sourceType);

            if (response.HasErrors())
            {
                return GenericResponse<List<Attachment>>.CreateError(response.Errors);
            }

            // The null-forgiving operator relies on a response without errors carrying a list.
            attachments = response.Data.Attachments!;

            // cannot assume we have all of these, so just coalesce ensures that uniqueness is always recognized as do "real" attachment read, we only guarantee last version attachments

            this.BrainGraph.CoalesceAttachments(sourceId, attachments);
        }

        if (!includeNotesAndAssetAttachments)
        {
            RemoveNotesAndAssetAttachments(attachments);
        }

        #endregion TopLevel Attachments

        // The ordering builds a new list for the response.
        return GenericResponse<List<Attachment>>.CreateSuccess(
            attachments
            .OrderBy(o => o.Position)
            .ThenBy(a => a.Name)
            .ToList()
        );
    }

    /// <summary>
    /// Always asks the server and does not use the graph; any error gives an empty list. The filter
    /// keeps every attachment whose Location begins with path except the entry equal to path
    /// itself. With path docs/, both docs/a.md and docs/sub/b.md are kept, so descendants at any
    /// depth are returned, not just direct children.
    /// </summary>
    public async Task<List<Attachment>> GetSubAttachmentsInInternalDirectoryAsync(
        Guid sourceId,
        Attachment.EntityType sourceType,
        string path
        )
    {
        using var scope = BeginOperation(nameof(GetSubAttachmentsInInternalDirectoryAsync));

        var response = await BrainLogicConnector.GetAllAttachmentsAsync(BrainId, sourceId, sourceType);

        if (response.HasErrors())
        {
            return new List<Attachment>();
        }

        // Where keeps the earlier sort order, so the result stays ordered by Position and Name.
        return response.Data.Attachments
            .OrderBy(o => o.Position)
            .ThenBy(a => a.Name)
            .ToList()
            .Where(a => a.Location.StartsWith(path) && a.Location != path)
            .ToList();
    }

    /// <summary>
    /// Returns the server response unchanged; nothing is read from or written to the graph.
    /// </summary>
    public async Task<AttachmentsResponse> GetAttachmentsForIndexingAsync(
        Guid sourceId,
        Attachment.EntityType sourceType)
    {
        using var scope = BeginOperation(nameof(GetAttachmentsForIndexingAsync));
        var attachments = await BrainLogicConnector.GetAllAttachmentsAsync(BrainId, sourceId, sourceType);
        return attachments;
    }

    #endregion Attachments

    #region Local Attachments

    /// <summary>
    /// Get for internal locations the absolute path to the local file
    /// </summary>
    /// <param name="attachment"></param>
    /// <returns></returns>
    public string? GetAttachmentLocalPath(Attachment attachment)
    {
        // The operation scope only wraps the call; the path comes entirely from
        // BrainFilePathResolver.
        using (BeginOperation(nameof(GetAttachmentLocalPath)))
        {
            return this.BrainFilePathResolver.ResolveFullAttachmentLocation(attachment);
        }
    }

    #endregion Local Attachments

    #region Calendar Events

    /// <summary>
    /// Returns the same response object it received. On success with at least one event, those
    /// events are filled in place with cached color and thought data first.
    /// </summary>
    public async Task<CalendarEventListResponse> GetCalendarEventsForIndexingAsync(Guid sourceId)
    {
        using var scope = BeginOperation(nameof(GetCalendarEventsForIndexingAsync));

        var calEvents = await this.BrainLogicConnector.GetCalendarEventsForSourceAsync(BrainId, sourceId);

        if (calEvents.IsSuccess())
        {
            // Perform post-processing to set cached data for color and thought

            if (calEvents.CalendarEvents?.Any() == true)
            {
                await SetCachedDataForCalendarEventsAsync(calEvents.CalendarEvents);
            }
        }

        return calEvents;
    }

    /// <summary>
    /// Returns null when there are no events; otherwise wraps the whole event list in a single
    /// Attachment.
    /// </summary>
    public async Task<Attachment?> GetCalendarEventsAttachmentAsync(Guid sourceId)
    {
        using var scope = BeginOperation(nameof(GetCalendarEventsAttachmentAsync));

        Attachment? eventAttachment = null;

        var calEvents = await GetCalendarEventsForSourceAsync(sourceId);

        if (calEvents.CalendarEvents != null && calEvents.CalendarEvents.Count > 0)
        {
            eventAttachment = new Attachment(calEvents.CalendarEvents);
        }

        return eventAttachment;
    }

    /// <summary>
    /// Setup the needed caches for CalendarEvents (e.g. Color, Thought)
    /// </summary>
    /// <param name="calendarEvents"></param>
    /// <returns></returns>
    private async Task SetCachedDataForCalendarEventsAsync(List<CalendarEvent> calendarEvents)
    {
        // Works in three passes. First it copies explicit colors and gathers source ids into sets,
        // so repeated ids are fetched once. Then it bulk-fetches thoughts and links and applies
        // type inheritance to them. Finally it assigns the cached data. A failed fetch leaves the
        // affected events without cached data and raises no error.
        var thoughtIdsToFetch = new HashSet<Guid>();
        var linkIdsToFetch = new HashSet<Guid>();

        foreach (var calEvent in calendarEvents)
        {
            // Use explicit color if available (takes precedence)
            if (calEvent.Color != null)
            {
                calEvent.CachedColor = calEvent.Color;
            }

            // Collect source IDs that need to be fetched
            if (calEvent.SourceId != null)
            {
                if (calEvent.SourceType == CalendarEvent.EntityType.Thought)
                {
                    thoughtIdsToFetch.Add(calEvent.SourceId.Value);
                }
                else if (calEvent.SourceType == CalendarEvent.EntityType.Link)
                {
                    linkIdsToFetch.Add(calEvent.SourceId.Value);
                }
            }
        }

        // Fetch thoughts in bulk

        var thoughtMap = new Dictionary<Guid, Thought>();

        // The fetch and the type tree lookup are skipped when no event points at a thought.
        if (thoughtIdsToFetch.Any())
        {
            var thoughtsResponse = await GetThoughtsAsync(thoughtIdsToFetch, true, false, false, null);

            if (thoughtsResponse.IsSuccess())
            {
                // The type tree is fetched once per batch, not once per thought.
                var typeTree = await GetThoughtTypeTreeAsync();

                foreach (var thought in thoughtsResponse.Thoughts!)
                {
                    // apply inheritance for color (e.g. background color comes from type while background doesn't)

                    typeTree.ApplyInheritance(thought);

                    // add to dictionary

                    thoughtMap[thought.Id] = thought;
                }
            }
        }

        // Fetch links in bulk

        var linkMap = new Dictionary<Guid, Link>();

        // The link fetch is skipped when no event points at a link.
        if (linkIdsToFetch.Any())
        {
            var linksResponse = await GetLinksAsync(linkIdsToFetch);

            if (linksResponse.IsSuccess())
            {
                var typeTree = await GetLinkTypeTreeAsync();

                foreach (var link in linksResponse.Links!)
                {
                    // apply inheritance for color (e.g. thickness and color comes from type)

                    typeTree.ApplyInheritance(link);

                    // add to dictionary

                    linkMap[link.Id] = link;
                }
            }
        }

        // Set cached data for each calendar event

        foreach (var calEvent in calendarEvents)
        {
            // Events whose source was not returned by the bulk fetch are left without cached data.
            if (calEvent.SourceId != null)
            {
                // Set cached thought

                if (calEvent.SourceType == CalendarEvent.EntityType.Thought)
                {
                    if (thoughtMap.TryGetValue(calEvent.SourceId.Value, out var thought))
                    {
                        calEvent.CachedThought = thought;

                        // If no explicit color, use thought colors

                        if (calEvent.CachedColor == null)
                        {
                            if (thought.CachedForegroundColor != null)
                            {
                                calEvent.CachedColor = thought.CachedForegroundColor;
                            }
                            else if (thought.CachedBackgroundColor != null)
                            {
                                calEvent.CachedColor = thought.CachedBackgroundColor;
                            }
                        }
                    }
                }
                else if (calEvent.SourceType == CalendarEvent.EntityType.Link)
                {
                    // If no explicit color, use link color

                    if (calEvent.CachedColor == null)
                    {
                        // For link sources only the color is cached; unlike the thought branch, no
                        // link object is stored on the event.
                        if (linkMap.TryGetValue(calEvent.SourceId.Value, out var link))
                        {
                            if (link.CachedColor != null)
                            {
                                calEvent.CachedColor = link.CachedColor;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Single-event form of the color lookup in SetCachedDataForCalendarEventsAsync, but without
    /// considering the event's own Color. It returns null when there is no source id, the fetch
    /// fails, or no color is set. It throws NotSupportedException for any source type other than
    /// thought or link, but only when a source id is present.
    /// </summary>
    private async Task<Color?> GetDefaultColorForCalendarEventAsync(CalendarEvent calendarEvent)
    {
        if (calendarEvent.SourceId != null)
        {
            if (calendarEvent.SourceType == CalendarEvent.EntityType.Thought)
            {
                var thoughtResponse = await GetThoughtAsync(calendarEvent.SourceId.Value, false);
                if (thoughtResponse.IsSuccess() && thoughtResponse.Thought != null)
                {
                    var thought = thoughtResponse.Thought;

                    // apply inheritance for color (e.g. backgound color comes from type while background dosn't)

                    var thoughtTypeTree = await GetThoughtTypeTreeAsync();
                    thoughtTypeTree.ApplyInheritance(thought);

                    if (thought.CachedForegroundColor != null)
                    {
                        return thought.CachedForegroundColor;
                    }
                    else if (thought.CachedBackgroundColor != null)
                    {
                        return thought.CachedBackgroundColor;
                    }
                }
            }
            else if (calendarEvent.SourceType == CalendarEvent.EntityType.Link)
            {
                var linkResponse = await GetLinkAsync(calendarEvent.SourceId.Value, true);
                if (linkResponse.IsSuccess() && linkResponse.Link != null)
                {
                    var link = linkResponse.Link;

                    // apply inheritance for color (e.g. thickness and color comes from type)

                    var linkTypeTree = await GetLinkTypeTreeAsync();
                    linkTypeTree.ApplyInheritance(link);

                    if (link.CachedColor != null)
                    {
                        return link.CachedColor;
                    }
                }
            }
            else
            {
                throw new NotSupportedException($"Unsupported calendar event source type: {calendarEvent.SourceType}");
            }
        }

        return null;
    }

    #endregion Calendar Events

    #region Hidden attachments

    /// <summary>
    /// Searches all top-level attachments, including notes and assets, for the first BinaryJson
    /// attachment whose name without extension equals attachmentId. Case is ignored, so a file
    /// named with the id in capitals followed by .json still matches. Returns null when nothing
    /// matches or the list is missing or empty.
    /// </summary>
    public async Task<Attachment?> GetHiddenAttachmentsTextAttachmentAsync(
        Guid sourceId,
        Attachment.EntityType sourceType,
        Guid attachmentId
        )
    {
        using var scope = BeginOperation(nameof(GetHiddenAttachmentsTextAttachmentAsync));

        Attachment? hiddenAttachmentsTextAtt = null;

        var response = await GetTopLevelAttachmentsAsync(sourceId, sourceType, true);

        if (response.Item != null && response.Item.Count > 0)
        {
            hiddenAttachmentsTextAtt = response.Item.FirstOrDefault(a =>
                a.Type == AttachmentType.BinaryJson
                &&
                string.Equals(Path.GetFileNameWithoutExtension(a.Name), attachmentId.ToString(), StringComparison.InvariantCultureIgnoreCase)
            );
        }

        return hiddenAttachmentsTextAtt;
    }

    #endregion Hidden attachments

    #region Attachments Display

    /// <summary>
    /// Logs a warning and returns an empty list on error instead of throwing. Notes and assets are
    /// requested here and then filtered by AttachmentTypesForDisplay and IsNote, the same rule the
    /// batch count below uses.
    /// </summary>
    public async Task<List<Attachment>> GetAttachmentsForDisplayAsync(
        Guid sourceId, Attachment.EntityType sourceType)
    {
        using var scope = BeginOperation(nameof(GetAttachmentsForDisplayAsync));

        var response = await GetTopLevelAttachmentsAsync(sourceId, sourceType, true);

        if (response.HasErrors())
        {
            logger.Warn(LogMessage.Create(
                $"GetAttachmentsForDisplayAsync failed for sourceId {sourceId}: {string.Join(", ", response.Errors)}"), 3981);
            return [];
        }

        return response.Item!.Where(
            arg => AttachmentTypesForDisplay.Contains(arg.Type) && !arg.IsNote
        ).OrderBy(arg => arg.Position).ThenBy(a => a.Name).ToList();
    }

    /// <summary>
    /// Counts displayable attachments per source using the same filter as
    /// GetAttachmentsForDisplayAsync. Cached sources are counted from the graph, and all misses are
    /// fetched in one batch call. A source id missing from both the cache and the batch response
    /// gets no entry in the result rather than a zero.
    /// </summary>
    public async Task<Dictionary<Guid, int>> GetAttachmentCountsForDisplayBatchAsync(HashSet<Guid> sourceIds)
    {
        using var scope = BeginOperation(nameof(GetAttachmentCountsForDisplayBatchAsync));

        var result = new Dictionary<Guid, int>();
        var cacheMisses = new HashSet<Guid>();

        // Check cache for each thought
        foreach (var sourceId in sourceIds)
        {
            if (this.BrainGraph.TryGetAttachmentsBySourceId(sourceId, out var attachments))
            {
                // Count filtered attachments from cache
                var count = attachments!.Count(arg =>
                    AttachmentTypesForDisplay.Contains(arg.Type) && !arg.IsNote);
                result[sourceId] = count;
            }
            else
            {
                cacheMisses.Add(sourceId);
            }
        }

        // Fetch only missing thoughts in bulk
        if (cacheMisses.Count > 0)
        {
            var bulkResponse = await this.BrainLogicConnector.GetTopLevelAttachmentsBatchAsync(BrainId, cacheMisses);

            foreach (var entry in bulkResponse)
            {
                // Each fetched list is stored in the graph under its source id, as
                // GetTopLevelAttachmentsAsync does after a miss.
                this.BrainGraph.CoalesceAttachments(entry.Key, entry.Value);

                var count = entry.Value.Count(arg =>
                    AttachmentTypesForDisplay.Contains(arg.Type) && !arg.IsNote);
                result[entry.Key] = count;
            }
        }

        return result;
    }

    #endregion Attachments Display
}
