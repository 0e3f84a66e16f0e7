/*
 * Returns the brain's modification log entries between a start and end time, shaped for the AI
 * caller, and removes entries that touch a private thought when filtering is on. ExecuteAsync
 * parses startTime (required), endTime (optional, defaulting to the current UTC time) and maxLogs,
 * asks the context for twice as many entries as wanted, then walks them in the order returned. For
 * each entry it loads up to three referenced thoughts (source, extra A, extra B) and drops the
 * entry if any of them cannot be loaded or is blocked. Kept entries are converted until maxLogs is
 * reached.
 */
using System.Text.Json;
using WelreLio.Core.AI.Models;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

public class GetModificationLogsTool : IBrainTool
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsGetModificationLogsTool");

    public string Name => "get_modification_logs";

    public string DisplayName => "Get Modification Logs";

    public string Description => "Get modification logs within a date range.";

    public bool RequiresConfirmation => false;

    public string InProgressLabel => "Getting modification logs...";

    public string CompletedLabel => "Got modification logs";

    public string InProgressLabelPlural => "Getting modification logs...";

    public string CompletedLabelPlural => "Got modification logs";

    public string FailedLabel => "Failed to get modification logs";

    public string FailedLabelPlural => "Failed to get modification logs";

    public string BlockedLabel => "Access denied: Get modification logs";

    public string BlockedLabelPlural => "Access denied: Get modification logs";

    public string FaIcon => "fa-clock";

    public ToolCategory Category => ToolCategory.Read;

    /// <summary>
    /// Only startTime is required. Times are parsed with DateTime.TryParse, and maxLogs must be a
    /// JSON integer.
    /// </summary>
    public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
    {
        type = "object",
        properties = new
        {
            startTime = new { type = "string", description = "ISO 8601 start time (inclusive)" },
            endTime = new { type = "string", description = "ISO 8601 end time (inclusive). Defaults to now." },
            maxLogs = new { type = "integer", description = "Maximum number of logs to return (default 100)" }
        },
        required = new[] { "startTime" }
    }));

    public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
    {
        try
        {
            if (!parameters.TryGetProperty("startTime", out var startElement))
            {
                return ToolResult.Error("Missing required parameter: startTime");
            }

            // A JSON null startTime becomes a null string, which TryParse rejects with "Invalid
            // startTime: ".
            string startTimeStr = startElement.GetString()!;
            if (!DateTime.TryParse(startTimeStr, out var startTime))
            {
                return ToolResult.Error($"Invalid startTime: {startTimeStr}");
            }

            // An endTime that is missing, blank or unparsable leaves this default in place without
            // an error.
            DateTime endTime = DateTime.UtcNow;
            if (parameters.TryGetProperty("endTime", out var endElement))
            {
                var endStr = endElement.GetString();
                if (!string.IsNullOrWhiteSpace(endStr) && DateTime.TryParse(endStr, out var parsedEnd))
                {
                    endTime = parsedEnd;
                }
            }

            int maxLogs = 100;
            if (parameters.TryGetProperty("maxLogs", out var maxElement))
            {
                // Out-of-range values are clamped; for example, 0 becomes 1 and 5000 becomes 1000.
                // A non-integer value makes GetInt32 throw and ends in the catch block.
                maxLogs = Math.Clamp(maxElement.GetInt32(), 1, 1000);
            }

            logger.Info(LogMessage.Create($"Getting modification logs from {startTime:o} to {endTime:o} (max {maxLogs})"));

            bool shouldFilter = AiToolSettings.ShouldFilterPrivateThoughts;

            // Get more than maxLogs initially so after filtering we can still return maxLogs
            var response = await context.GetModificationLogsAsync(startTime, endTime, maxLogs * 2);
            // A failed call or a null item list ends the tool with the joined errors, or with a
            // generic message when there are none.
            if (!response.IsSuccess() || response.Item == null)
            {
                return ToolResult.Error(response.HasErrors() ? string.Join(", ", response.Errors) : "Failed to get modification logs");
            }

            var logs = new List<object>();
            int filteredCount = 0;

            // Entries are visited in the order returned. With maxLogs 100 the request above asked
            // for 200; if 150 of them are filtered, only 50 are returned, since no further fetch
            // is made.
            foreach (var log in response.Item)
            {
                // Checked before filtering, so once the limit is reached the remaining entries are
                // neither examined nor counted in filteredCount.
                if (logs.Count >= maxLogs)
                {
                    break;
                }

                bool shouldFilterLog = false;

                // With filtering off no thoughts are loaded, and every entry up to maxLogs is
                // kept.
                if (shouldFilter)
                {
                    // Main source
                    if (log.SourceType == WelreLio.Core.Model.EntityType.Thought && log.SourceId != Guid.Empty)
                    {
                        var thoughtResponse = await context.GetThoughtAsync(log.SourceId);
                        // A thought that fails to load, for example one that was deleted, also
                        // blocks the entry.
                        if (!thoughtResponse.IsSuccess() || thoughtResponse.Thought == null ||
                            context.IsPrivateAndBlockedForAi(thoughtResponse.Thought, shouldFilter))
                        {
                            shouldFilterLog = true;
                        }
                    }

                    // Extra A
                    if (!shouldFilterLog && log.ExtraAType == WelreLio.Core.Model.EntityType.Thought && log.ExtraAId != Guid.Empty)
                    {
                        // Reached only when the source did not already block the entry and extra A
                        // names a non-empty thought id, so each entry costs at most three thought
                        // loads.
                        var thoughtAResponse = await context.GetThoughtAsync(log.ExtraAId);
                        if (!thoughtAResponse.IsSuccess() || thoughtAResponse.Thought == null ||
                            context.IsPrivateAndBlockedForAi(thoughtAResponse.Thought, shouldFilter))
                        {
                            shouldFilterLog = true;
                        }
                    }

                    // Extra B
                    if (!shouldFilterLog && log.ExtraBType == WelreLio.Core.Model.EntityType.Thought && log.ExtraBId != Guid.Empty)
                    {
                        // Same rule as extra A: a load failure blocks the entry just as a private
                        // thought does.
                        var thoughtBResponse = await context.GetThoughtAsync(log.ExtraBId);
                        if (!thoughtBResponse.IsSuccess() || thoughtBResponse.Thought == null ||
                            context.IsPrivateAndBlockedForAi(thoughtBResponse.Thought, shouldFilter))
                        {
                            shouldFilterLog = true;
                        }
                    }
                }

                if (shouldFilterLog)
                {
                    logger.Info(LogMessage.Create($"Filtered modification log referencing private thought: {log.Id}"));
                    // filteredCount feeds only the log line below; it is not part of the result.
                    filteredCount++;
                    continue;
                }

                // Empty extra ids become null, while their types are still included as strings.
                logs.Add(new
                {
                    id = log.Id.ToString(),
                    sourceId = log.SourceId.ToString(),
                    sourceType = log.SourceType.ToString(),
                    modType = log.ModType.ToString(),
                    creationTime = log.CreationDateTime.ToString("o"),
                    modificationTime = log.ModificationDateTime.ToString("o"),
                    userId = log.UserId.ToString(),
                    oldValue = log.OldValue,
                    newValue = log.NewValue,
                    extraAId = log.ExtraAId == Guid.Empty ? null : log.ExtraAId.ToString(),
                    extraAType = log.ExtraAType.ToString(),
                    extraBId = log.ExtraBId == Guid.Empty ? null : log.ExtraBId.ToString(),
                    extraBType = log.ExtraBType.ToString(),
                    modificationText = log.GetModificationTypeText(),
                    changesText = log.GetChangesText()
                });
            }

            logger.Info(LogMessage.Create($"Returning {logs.Count} modification log(s) (filtered {filteredCount} private)"));

            // totalCount is the number of entries returned, not the number fetched or the number
            // in the time range.
            return ToolResult.Success(new
            {
                startTime = startTime.ToString("o"),
                endTime = endTime.ToString("o"),
                totalCount = logs.Count,
                logs,
                description = $"Fetched {logs.Count} modification log(s)"
            });
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Exception getting modification logs: {ex.Message}"));
            return ToolResult.Error($"Exception: {ex.Message}");
        }
    }
}
