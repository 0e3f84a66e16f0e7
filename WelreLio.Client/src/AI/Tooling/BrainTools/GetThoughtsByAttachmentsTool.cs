/*
 * Finds thoughts by attachment criteria for an AI caller. ExecuteAsync reads and normalizes the
 * JSON parameters, asks the context for an attachment report of thought IDs, then loads those
 * thoughts one at a time in report order. Thoughts the context marks as private and blocked for AI
 * are dropped and counted, thoughts that fail to load are skipped, and the rest become small
 * summary objects. The report is asked for up to twice the result cap, and loading stops as soon
 * as the cap of visible thoughts is reached. Any exception during parsing or context calls is
 * caught and returned as an error result instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using WelreLio.Core.AI.Models;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

    /// <summary>
    /// Tool that runs an attachment report, then loads each resulting thought to drop private ones
    /// and return a short list.
    /// </summary>
    public class GetThoughtsByAttachmentsTool : IBrainTool
    {
        /// <summary>
        /// Constant identity strings; RequiresConfirmation returns false for every call, whatever
        /// the parameters.
        /// </summary>
        public string Name => "get_thoughts_by_attachments";
        public string DisplayName => "Get Thoughts By Attachments";
        public string Description => "Find thoughts by attachment filters (type, query, dates, sorting).";
        public bool RequiresConfirmation => false;

        /// <summary>
        /// Each plural label returns the same text as its singular counterpart.
        /// </summary>
        public string InProgressLabel => "Searching attachments...";
        public string CompletedLabel => "Found thoughts";
        public string InProgressLabelPlural => "Searching attachments...";
        public string CompletedLabelPlural => "Found thoughts";
        public string FailedLabel => "Failed to find thoughts";
        public string FailedLabelPlural => "Failed to find thoughts";
        public string BlockedLabel => "Access denied: Search attachments";
        public string BlockedLabelPlural => "Access denied: Search attachments";
        public string FaIcon => "fa-paperclip";

        public ToolCategory Category => ToolCategory.Read;
        /// <summary>
        /// Static, so one logger named after the type's full name is shared by all instances.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger(typeof(GetThoughtsByAttachmentsTool).FullName);

        /// <summary>
        /// Builds the JSON Schema from an anonymous object, serializes it and parses it again on
        /// every read, so each access yields a new JsonDocument; only attachmentsFilter is listed
        /// as required.
        /// </summary>
        public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            type = "object",
            properties = new
            {
                attachmentsFilter = new { type = "string", description = "Attachment filter type: internal, external, externalUrl, notes, internalFolder, externalFolder, pathsToTrim" },
                query = new { type = "string", description = "Text to search in attachment paths/names (default: empty)" },
                minLength = new { type = "integer", description = "Minimum attachment name length (default: 0)" },
                startTime = new { type = "string", description = "ISO 8601 start time (default: 1970-01-01)" },
                endTime = new { type = "string", description = "ISO 8601 end time (default: now)" },
                timeFilterType = new { type = "string", description = "Time filter type: none, modified, created, event (default: modified)" },
                maxResults = new { type = "integer", description = "Maximum results to return (default: 50, max: 500)" },
                sortOrder = new { type = "string", description = "Sort order: name, modificationDate, attachmentsSize (default: modificationDate)" },
                accessType = new { type = "string", description = "Access filter: all, public, private (default: all)" },
                searchFilter = new { type = "string", description = "Additional search filter string (optional)" }
            },
            required = new[] { "attachmentsFilter" }
        }));

        /// <summary>
        /// Only attachmentsFilter is strict; unknown values for timeFilterType, sortOrder and
        /// accessType fall back to their defaults instead of failing.
        /// </summary>
        public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
        {
            // The try wraps all parameter parsing as well as both context calls, so JSON type
            // mismatches thrown by GetString or GetInt32 end up as error results.
            try
            {
                // Get attachments filter (required)
                if (!parameters.TryGetProperty("attachmentsFilter", out var filterEl))
                {
                    // Checked before any other parameter is read, so a call without a filter does
                    // no further work.
                    return ToolResult.Error("Missing required parameter: attachmentsFilter");
                }

                // Lowercased so "ExternalUrl" and "externalurl" both match the lowercase cases in
                // TryParseAttachmentFilter; null fails parsing and gives an error.
                var filterStr = filterEl.GetString()?.ToLowerInvariant();
                if (!TryParseAttachmentFilter(filterStr, out var attachmentFilterType))
                {
                    // The message shows the lowercased value, or an empty slot when the JSON value
                    // was null.
                    return ToolResult.Error($"Invalid attachmentsFilter: {filterStr}");
                }

                // Parse other parameters with defaults
                var query = parameters.TryGetProperty("query", out var queryEl) 
                    ? queryEl.GetString() ?? string.Empty 
                    : string.Empty;

                // Negative lengths are raised to 0, for example -3 becomes 0; a non-integer value
                // makes GetInt32 throw, which the catch below turns into an error result.
                var minLength = parameters.TryGetProperty("minLength", out var minLengthEl)
                    ? Math.Max(0, minLengthEl.GetInt32())
                    : 0;

                // Default start and end times
                var startTime = DateTime.UnixEpoch;
                // Defaults span the Unix epoch up to now in UTC; unparsable or blank date strings
                // keep these defaults silently.
                var endTime = DateTime.UtcNow;
                
                // Both date fields are optional and independent; supplying only startTime keeps
                // endTime at the current UTC time.
                if (parameters.TryGetProperty("startTime", out var startTimeEl))
                {
                    var startTimeStr = startTimeEl.GetString();
                    if (!string.IsNullOrWhiteSpace(startTimeStr) && DateTime.TryParse(startTimeStr, out var parsedStartTime))
                    {
                        startTime = parsedStartTime;
                    }
                }

                if (parameters.TryGetProperty("endTime", out var endTimeEl))
                {
                    var endTimeStr = endTimeEl.GetString();
                    if (!string.IsNullOrWhiteSpace(endTimeStr) && DateTime.TryParse(endTimeStr, out var parsedEndTime))
                    {
                        endTime = parsedEndTime;
                    }
                }

                var timeFilterType = WelreLio.Core.Model.ReportTimeFilterType.Modified;
                if (parameters.TryGetProperty("timeFilterType", out var timeFilterTypeEl))
                {
                    var timeFilterTypeStr = timeFilterTypeEl.GetString()?.ToLowerInvariant();
                    // A JSON null gives a null string, which also reaches the discard and yields
                    // Modified; "modified" has no case of its own and relies on the discard.
                    timeFilterType = timeFilterTypeStr switch
                    {
                        "none" => WelreLio.Core.Model.ReportTimeFilterType.None,
                        "created" => WelreLio.Core.Model.ReportTimeFilterType.Created,
                        "event" => WelreLio.Core.Model.ReportTimeFilterType.Event,
                        _ => WelreLio.Core.Model.ReportTimeFilterType.Modified
                    };
                }

                // Values are kept within 1 to 500, so 0 becomes 1 and 1000 becomes 500; a
                // non-integer throws and is caught below.
                var maxResults = parameters.TryGetProperty("maxResults", out var maxEl)
                    ? Math.Clamp(maxEl.GetInt32(), 1, 500)
                    : 50;

                var sortOrder = WelreLio.Core.Model.ReportSortOrder.ModificationDate;
                if (parameters.TryGetProperty("sortOrder", out var sortOrderEl))
                {
                    var sortOrderStr = sortOrderEl.GetString()?.ToLowerInvariant();
                    // "attachmentssize" matches the schema's "attachmentsSize" only because the
                    // input was lowercased; "modificationdate" has no case and relies on the
                    // discard.
                    sortOrder = sortOrderStr switch
                    {
                        "name" => WelreLio.Core.Model.ReportSortOrder.Name,
                        "attachmentssize" => WelreLio.Core.Model.ReportSortOrder.AttachmentsSize,
                        _ => WelreLio.Core.Model.ReportSortOrder.ModificationDate
                    };
                }

                var accessType = WelreLio.Core.Model.ReportThoughtAccessType.All;
                if (parameters.TryGetProperty("accessType", out var accessTypeEl))
                {
                    var accessTypeStr = accessTypeEl.GetString()?.ToLowerInvariant();
                    // "all" has no case of its own and reaches the same result through the
                    // discard.
                    accessType = accessTypeStr switch
                    {
                        "public" => WelreLio.Core.Model.ReportThoughtAccessType.Public,
                        "private" => WelreLio.Core.Model.ReportThoughtAccessType.Private,
                        _ => WelreLio.Core.Model.ReportThoughtAccessType.All
                    };
                }

                // Absent or JSON null both leave null here, which becomes an empty string when
                // passed to the report call.
                var searchFilter = parameters.TryGetProperty("searchFilter", out var searchFilterEl)
                    ? searchFilterEl.GetString()
                    : null;

                // The log line records only the filter, query, time filter type and cap, not the
                // dates, sort, access type or search filter.
                logger.Info($"Searching thoughts by attachments filter={attachmentFilterType}, query='{query}', time={timeFilterType}, max={maxResults}".AsLogMessage());

                // Read once before the loop, so every thought in this call is checked against the
                // same setting.
                bool shouldFilter = AiToolSettings.ShouldFilterPrivateThoughts;

                // The report is asked for twice the cap, so maxResults 50 requests up to 100 IDs
                // and the clamped maximum of 500 requests up to 1000; a new Guid is passed on each
                // call.
                var reportResponse = await context.GetThoughtsByAttachmentsAsync(
                    Guid.NewGuid(),
                    attachmentFilterType,
                    query ?? string.Empty,
                    minLength,
                    startTime,
                    endTime,
                    timeFilterType,
                    maxResults * 2,
                    sortOrder,
                    accessType,
                    searchFilter ?? string.Empty);

                // A null ID list is treated like a failed report, so the loop below never runs on
                // null.
                if (reportResponse.IsSuccess() == false || reportResponse.Thoughts == null)
                {
                    // When the response carries errors they are joined with ", " into one message;
                    // otherwise a generic message is returned.
                    return ToolResult.Error(reportResponse.HasErrors() ? string.Join(", ", reportResponse.Errors) : "Failed to get thoughts by attachments");
                }

                var thoughts = new List<object>();
                // Counts only thoughts dropped as private, not those that failed to load.
                int filteredCount = 0;

                // One GetThoughtAsync per ID, in report order, so sortOrder is kept; stops once
                // maxResults visible thoughts are collected.
                foreach (var thoughtId in reportResponse.Thoughts)
                {
                    // Checked before loading, so no extra thought is fetched once the cap is met;
                    // with maxResults 10 and 3 private IDs among the first 13, thirteen loads
                    // produce 10 results.
                    if (thoughts.Count >= maxResults)
                        break;

                    // Each load is awaited in turn, so the call makes one round trip per ID it
                    // examines.
                    var thoughtResponse = await context.GetThoughtAsync(thoughtId, false);
                    // Thoughts that fail to load are skipped without counting toward
                    // filteredCount.
                    if (thoughtResponse.IsSuccess() && thoughtResponse.Thought != null)
                    {
                        var thought = thoughtResponse.Thought;
                        
                        // Check if this thought is private and blocked for AI
                        if (context.IsPrivateAndBlockedForAi(thought, shouldFilter))
                        {
                            // Only the ID is logged for a dropped thought, not its name or label.
                            logger.Info($"Filtered private thought from attachment search: {thoughtId}".AsLogMessage());
                            filteredCount++;
                            continue;
                        }

                        // Each entry holds the ID as a string, the modification time in round-trip
                        // "o" format, and hasNotes, which is null when ThoughtIconInfo is null.
                        thoughts.Add(new
                        {
                            id = thought.Id.ToString(),
                            name = thought.Name,
                            label = thought.Label,
                            modified = thought.ModificationDateTime.ToString("o"),
                            hasNotes = thought.ThoughtIconInfo?.HasNotes
                        });
                    }
                }

                // filteredCount appears only in this log line; it is not part of the returned
                // result.
                logger.Info($"Found {thoughts.Count} thought(s) by attachments (filtered {filteredCount} private)".AsLogMessage());

                // count always equals the length of thoughts, which may be below maxResults when
                // the report ran out or many entries were dropped.
                return ToolResult.Success(new
                {
                    count = thoughts.Count,
                    thoughts,
                    message = $"Found {thoughts.Count} thought(s) matching attachment filters"
                });
            }
            catch (Exception ex)
            {
                logger.Error($"Exception getting thoughts by attachments: {ex.Message}".AsLogMessage());
                // Only the exception message is returned to the caller, without the stack trace.
                return ToolResult.Error($"Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Maps a lowercased name to the enum; Internal is preassigned so the "internal" case needs
        /// only to return true. Each assignment-compare is always true, pairing success with the
        /// assigned value; unknown or null input returns false with Internal left set.
        /// </summary>
        private static bool TryParseAttachmentFilter(string? filter, out AttachmentFilterType attachmentFilterType)
        {
            attachmentFilterType = AttachmentFilterType.Internal;

            // For example "externalurl" assigns ExternalUrl and the comparison gives true, while
            // "url" reaches the discard and gives false; case labels are lowercase only, so
            // callers must lowercase first.
            return filter switch
            {
                "internal" => true,
                "external" => (attachmentFilterType = AttachmentFilterType.External) == AttachmentFilterType.External,
                "externalurl" => (attachmentFilterType = AttachmentFilterType.ExternalUrl) == AttachmentFilterType.ExternalUrl,
                "notes" => (attachmentFilterType = AttachmentFilterType.Notes) == AttachmentFilterType.Notes,
                "internalfolder" => (attachmentFilterType = AttachmentFilterType.InternalFolder) == AttachmentFilterType.InternalFolder,
                "externalfolder" => (attachmentFilterType = AttachmentFilterType.ExternalFolder) == AttachmentFilterType.ExternalFolder,
                "pathstotrim" => (attachmentFilterType = AttachmentFilterType.PathsToTrim) == AttachmentFilterType.PathsToTrim,
                _ => false
            };
        }
    }
