/*
 * Gives the AI assistant every thought type as a flat list. ExecuteAsync loads the type tree from
 * the BrainContext, flattens it through GetItems and maps each item to its ID, names, parent ID
 * and cached colours. It takes no input and returns the list together with a count and summary
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using WelreLio.Core.AI.Models;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools
{
    public class ListThoughtTypesTool : IBrainTool
    {
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsListThoughtTypesTool");

        public string Name => "list_thought_types";

        public string DisplayName => "List Types";

        public string Description => "List all thought types with their IDs, names, and parent type IDs.";

        public bool RequiresConfirmation => false;

        public string InProgressLabel => "Listing thought types...";

        public string CompletedLabel => "Listed thought types";

        public string InProgressLabelPlural => "Listing thought types...";

        public string CompletedLabelPlural => "Listed thought types";

        public string FailedLabel => "Failed to list thought types";

        public string FailedLabelPlural => "Failed to list thought types";

        public string BlockedLabel => "Access denied: List thought types";

        public string BlockedLabelPlural => "Access denied: List thought types";

        public string FaIcon => "fa-sitemap";

        public ToolCategory Category => ToolCategory.Read;

        /// <summary>
        /// No properties are declared, and ExecuteAsync ignores parameters entirely.
        /// </summary>
        public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            type = "object",
            properties = new { }
        }));

        public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
        {
            try
            {
                logger.Info(LogMessage.Create("Listing thought types"));

                var typeTree = await context.GetThoughtTypeTreeAsync();
                // parentId comes from each item's TypeId and is null for an item without one. Each
                // colour goes through ToString only when its cached value is non-null, otherwise
                // the field is null; the text form is whatever that colour type's ToString
                // produces.
                var types = typeTree.GetItems().Select(t => new
                {
                    id = t.Id.ToString(),
                    name = t.CleanedUpName,
                    label = t.CachedLabel,
                    parentId = t.TypeId?.ToString(),
                    backgroundColor = t.CachedBackgroundColor?.ToString(),
                    foregroundColor = t.CachedForegroundColor?.ToString()
                }).ToList();

                logger.Info(LogMessage.Create($"Found {types.Count} thought type(s)"));

                // count, the list and the summary all read one materialized list, so they always
                // agree.
                return ToolResult.Success(new
                {
                    count = types.Count,
                    types = types,
                    summary = $"Found {types.Count} thought type(s)"
                });
            }
            catch (Exception ex)
            {
                // Exceptions from the type tree fetch or the mapping become an error result
                // carrying only the message text.
                logger.Error(LogMessage.Create($"Exception listing thought types: {ex.Message}"));
                return ToolResult.Error($"Exception: {ex.Message}");
            }
        }
    }
}
