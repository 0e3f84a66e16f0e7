/*
 * Gives the AI assistant a flat list of every tag. ExecuteAsync fetches the tag tree from the
 * BrainContext, flattens it with GetItems and maps each item to its ID, cleaned-up name, cached
 * label and parent ID. Fixed labels, an icon and a read category make up the rest of the tool.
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
    public class ListTagsTool : IBrainTool
    {
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsListTagsTool");

        public string Name => "list_tags";

        public string DisplayName => "List Tags";

        public string Description => "List all tags in welrelio with their IDs, names, and parent tag IDs.";

        public bool RequiresConfirmation => false;

        public string InProgressLabel => "Listing tags...";

        public string CompletedLabel => "Listed tags";

        public string InProgressLabelPlural => "Listing tags...";

        public string CompletedLabelPlural => "Listed tags";

        public string FailedLabel => "Failed to list tags";

        public string FailedLabelPlural => "Failed to list tags";

        public string BlockedLabel => "Access denied: List tags";

        public string BlockedLabelPlural => "Access denied: List tags";

        public string FaIcon => "fa-tag";

        public ToolCategory Category => ToolCategory.Read;

        /// <summary>
        /// An object schema with no properties, so ExecuteAsync never reads its parameters
        /// argument.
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
                logger.Info(LogMessage.Create("Listing tags"));

                var tagTree = await context.GetThoughtTagTreeAsync();
                // Items are returned in the order GetItems yields them. parentId is taken from
                // TypeId and is null when TypeId is null, so the hierarchy has to be rebuilt from
                // these IDs.
                var tags = tagTree.GetItems().Select(t => new
                {
                    id = t.Id.ToString(),
                    name = t.CleanedUpName,
                    label = t.CachedLabel,
                    parentId = t.TypeId?.ToString()
                }).ToList();

                logger.Info(LogMessage.Create($"Found {tags.Count} tag(s)"));

                // count and summary both come from the same list, so a tree with no items yields
                // count 0 and "Found 0 tag(s)".
                return ToolResult.Success(new
                {
                    count = tags.Count,
                    tags = tags,
                    summary = $"Found {tags.Count} tag(s)"
                });
            }
            catch (Exception ex)
            {
                // Failures in the tree fetch or the mapping are logged and returned as an error
                // result holding the exception message.
                logger.Error(LogMessage.Create($"Exception listing tags: {ex.Message}"));
                return ToolResult.Error($"Exception: {ex.Message}");
            }
        }
    }
}
