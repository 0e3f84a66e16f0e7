/*
 * Finds the link that joins two thoughts given by GUID and returns its relation, kind, direction
 * and endpoint names. Input is validated first: both properties must be present and both must
 * parse as GUIDs. The context then looks the link up and reports whether it was found reversed.
 * Both endpoint thoughts are loaded next; when private filtering is on, a link that touches a
 * blocked thought is refused, and otherwise names are filled in, with "Unknown" for any endpoint
 * that fails to load.
 */
using System.Text.Json;
using WelreLio.Core.AI.Models;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

public class GetLinkBetweenThoughtsTool : IBrainTool
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsGetLinkBetweenThoughtsTool");

    public string Name => "get_link_between_thoughts";

    public string DisplayName => "Get Link Between Thoughts";

    public string Description => "Get the link (if any) that connects two thoughts.";

    public bool RequiresConfirmation => false;

    public string InProgressLabel => "Getting link...";

    public string CompletedLabel => "Got link";

    public string InProgressLabelPlural => "Getting links...";

    public string CompletedLabelPlural => "Got links";

    public string FailedLabel => "Failed to get link";

    public string FailedLabelPlural => "Failed to get links";

    public string BlockedLabel => "Access denied: Get link";

    public string BlockedLabelPlural => "Access denied: Get links";

    public string FaIcon => "fa-link";

    public ToolCategory Category => ToolCategory.Read;

    /// <summary>
    /// Schema for the two required GUID strings. ExecuteAsync repeats the presence check itself and
    /// returns an error naming the first missing one.
    /// </summary>
    public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
    {
        type = "object",
        properties = new
        {
            thoughtIdA = new { type = "string", description = "The GUID of the first thought" },
            thoughtIdB = new { type = "string", description = "The GUID of the second thought" }
        },
        required = new[] { "thoughtIdA", "thoughtIdB" }
    }));

    public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
    {
        try
        {
            if (!parameters.TryGetProperty("thoughtIdA", out var idAElement))
            {
                return ToolResult.Error("Missing required parameter: thoughtIdA");
            }
            if (!parameters.TryGetProperty("thoughtIdB", out var idBElement))
            {
                return ToolResult.Error("Missing required parameter: thoughtIdB");
            }

            // The ! only silences the nullable warning. A JSON null yields a null string, which
            // Guid.TryParse rejects, giving "Invalid thoughtIdA: "; a non-string value makes
            // GetString throw and ends in the catch block.
            string thoughtAIdStr = idAElement.GetString()!;
            string thoughtBIdStr = idBElement.GetString()!;

            if (!Guid.TryParse(thoughtAIdStr, out var thoughtAId))
            {
                return ToolResult.Error($"Invalid thoughtIdA: {thoughtAIdStr}");
            }
            if (!Guid.TryParse(thoughtBIdStr, out var thoughtBId))
            {
                return ToolResult.Error($"Invalid thoughtIdB: {thoughtBIdStr}");
            }

            logger.Info(LogMessage.Create($"Getting link between thoughts {thoughtAId} and {thoughtBId}"));

            bool shouldFilter = AiToolSettings.ShouldFilterPrivateThoughts;

            // The lookup returns a pair: the link, or null when none exists, and a flag that is
            // passed through to the result as isReversed.
            var link = await context.GetLinkBetweenThoughtsAsync(thoughtAId, thoughtBId);
            var linkItem = link.Item1;
            var isReversed = link.Item2;
            if (linkItem == null)
            {
                return ToolResult.Error($"No link exists between thoughts {thoughtAId} and {thoughtBId}");
            }

            // Endpoints are loaded from the link's own ThoughtIdA and ThoughtIdB, not from the
            // request's ids, so thoughtA and thoughtB in the result follow the stored link.
            var thoughtAResponse = await context.GetThoughtAsync(linkItem.ThoughtIdA);
            var thoughtBResponse = await context.GetThoughtAsync(linkItem.ThoughtIdB);

            // Only an endpoint that loads successfully can block the link; one that fails to load
            // is not checked here and is shown as "Unknown" below. A is checked before B, and both
            // branches return the same message.
            if (shouldFilter)
            {
                if (thoughtAResponse.IsSuccess() && thoughtAResponse.Thought != null &&
                    context.IsPrivateAndBlockedForAi(thoughtAResponse.Thought, shouldFilter))
                {
                    logger.Info(LogMessage.Create($"Blocked access to link involving private thought A: {linkItem.ThoughtIdA}"));
                    return ToolResult.Error("Cannot access link involving private thought");
                }
                if (thoughtBResponse.IsSuccess() && thoughtBResponse.Thought != null &&
                    context.IsPrivateAndBlockedForAi(thoughtBResponse.Thought, shouldFilter))
                {
                    logger.Info(LogMessage.Create($"Blocked access to link involving private thought B: {linkItem.ThoughtIdB}"));
                    return ToolResult.Error("Cannot access link involving private thought");
                }
            }

            var thoughtAName = thoughtAResponse.IsSuccess() && thoughtAResponse.Thought != null
                ? thoughtAResponse.Thought.Name
                : "Unknown";
            var thoughtBName = thoughtBResponse.IsSuccess() && thoughtBResponse.Thought != null
                ? thoughtBResponse.Thought.Name
                : "Unknown";

            logger.Info(LogMessage.Create($"Found link {linkItem.Id} ({linkItem.Relation}) between '{thoughtAName}' and '{thoughtBName}', reversed={isReversed}"));

            // direction is passed through as stored, while relation and kind are converted to
            // strings.
            return ToolResult.Success(new
            {
                linkId = linkItem.Id.ToString(),
                relation = linkItem.Relation.ToString(),
                kind = linkItem.Kind.ToString(),
                direction = linkItem.Direction,
                isReversed,
                thoughtA = new { id = linkItem.ThoughtIdA.ToString(), name = thoughtAName },
                thoughtB = new { id = linkItem.ThoughtIdB.ToString(), name = thoughtBName },
                description = $"Found {linkItem.Relation} link between '{thoughtAName}' and '{thoughtBName}'"
            });
        }
        catch (Exception ex)
        {
            // Catches throws from GetString and from the context calls, and returns the exception
            // message as an error result.
            logger.Error(LogMessage.Create($"Exception getting link between thoughts: {ex.Message}"));
            return ToolResult.Error($"Exception: {ex.Message}");
        }
    }
}
