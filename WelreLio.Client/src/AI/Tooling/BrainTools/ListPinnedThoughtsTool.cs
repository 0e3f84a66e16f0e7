/*
 * Lets the AI assistant read the user's pinned thoughts. ExecuteAsync reads an optional name
 * filter from the call's JSON parameters and fetches pins through the BrainContext. It then drops
 * any pin the context reports as private and blocked for AI, and returns each remaining pin with
 * its ID, cleaned-up name and index. The other properties are fixed labels, an icon and a read
 * category describing the tool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using WelreLio.Core.AI.Models;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools
{
    public class ListPinnedThoughtsTool : IBrainTool
    {
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsListPinnedThoughtsTool");

        public string Name => "list_pinned";

        public string DisplayName => "List Pinned Thoughts";

        public string Description => "List the user's pinned thoughts in display order. Returns each pin's thought ID, name, and zero-based position.";

        public string DisplayDescription => "List the pinned thoughts in display order.";

        public bool RequiresConfirmation => false;

        public string InProgressLabel => "Listing pinned thoughts...";

        public string CompletedLabel => "Listed pinned thoughts";

        public string InProgressLabelPlural => "Listing pinned thoughts...";

        public string CompletedLabelPlural => "Listed pinned thoughts";

        public string FailedLabel => "Failed to list pinned thoughts";

        public string FailedLabelPlural => "Failed to list pinned thoughts";

        public string BlockedLabel => "Access denied: List pinned thoughts";

        public string BlockedLabelPlural => "Access denied: List pinned thoughts";

        public string FaIcon => "fa-thumbtack";

        public ToolCategory Category => ToolCategory.Read;

        /// <summary>
        /// Built anew on every read by serializing an anonymous object and parsing it back; the
        /// schema declares one optional string property and no required list.
        /// </summary>
        public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            type = "object",
            properties = new
            {
                filter = new
                {
                    type = "string",
                    description = "Optional case-insensitive substring filter on thought name."
                }
            }
        }));

        public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
        {
            try
            {
                string? filter = null;
                // Filter stays null unless parameters is a JSON object holding a string-valued
                // filter. A missing, numeric or JSON null filter means no filter, and a null
                // filter logs as empty quotes.
                if (parameters.ValueKind == JsonValueKind.Object &&
                    parameters.TryGetProperty("filter", out var filterProp) &&
                    filterProp.ValueKind == JsonValueKind.String)
                {
                    filter = filterProp.GetString();
                }

                logger.Info(LogMessage.Create($"Listing pinned thoughts (filter='{filter}')"));

                var pins = await context.GetPinsAsync(filter);
                bool shouldFilter = AiToolSettings.ShouldFilterPrivateThoughts;

                // Privacy is checked here, after the fetch, against the current
                // ShouldFilterPrivateThoughts setting, so the filter passed to GetPinsAsync plays
                // no part in it.
                var allowed = pins.Where(t => !context.IsPrivateAndBlockedForAi(t, shouldFilter)).ToList();

                // The index comes from the filtered list, so positions stay contiguous: pins A, B
                // (private and blocked), C come out as A at 0 and C at 1.
                var pinned = allowed.Select((t, i) => new
                {
                    position = i,
                    thoughtId = t.Id.ToString(),
                    name = t.CleanedUpName
                }).ToList();

                return ToolResult.Success(new
                {
                    count = pinned.Count,
                    thoughts = pinned,
                    summary = $"Found {pinned.Count} pinned thought(s)"
                });
            }
            catch (Exception ex)
            {
                // Any exception, from parameter reading or the context calls, becomes an error
                // result carrying only its message; nothing is rethrown.
                logger.Error(LogMessage.Create($"Exception listing pinned thoughts: {ex.Message}"));
                return ToolResult.Error($"Exception: {ex.Message}");
            }
        }
    }
}
