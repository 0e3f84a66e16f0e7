/*
 * Finds the thoughts linked to one thought. It validates JSON parameters, fetches the immediate
 * parents, children and jumps through the BrainContext and, when maxDistance is above 1, runs a
 * breadth-first crawl out to that many levels. Each immediate thought is projected once into an
 * object holding display fields plus a nested compact form. ExecuteAsync turns those lists into
 * two payloads, a compact paginated one and a full one with the crawl graph, and hands both to
 * ToolResult.Success. The crawl tracks each thought's shortest depth and the immediate direction
 * it came through, and that direction groups the deeper thoughts in the compact payload.
 * GetSummaryHtml renders HTML from JSON elements shaped like the full payload.
 */
using System.Linq;
using WelreLio.Core.AI.Models;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

public class GetRelatedThoughtsTool : IBrainTool
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsGetRelatedThoughtsTool");
    /// <summary>
    /// Default cap on immediate thoughts per relationship section. It is also interpolated into the
    /// input schema description, so the documented default and the applied default stay equal.
    /// </summary>
    private const int MaxImmediateThoughtsInModelPayload = 12;
    /// <summary>
    /// One thought found at depth 2 or more by the crawl. RootDirection is the relationship
    /// ("parent", "child" or "jump") of the depth-1 thought it was reached through, and
    /// CreateCompactCrawlGraph groups summaries by that value.
    /// </summary>
    private class FrontierNodeSummary
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Kind { get; set; }
        public int Depth { get; set; }
        public string? RootDirection { get; set; }
    }

    /// <summary>
    /// Outcome of CrawlThoughtGraphAsync, built only through the Success and Error factories. The
    /// factories keep the collections set on both paths.
    /// </summary>
    private class CrawlGraphResult
    {
        public bool IsSuccess { get; private set; }
        public string? ErrorMessage { get; private set; }
        public List<object> Nodes { get; private set; }
        public List<object> Edges { get; private set; }
        public List<object> Levels { get; private set; }
        public List<FrontierNodeSummary> FrontierNodes { get; private set; } = [];
        public int MaxDepthReached { get; private set; }

        public static CrawlGraphResult Success(
            List<object> nodes,
            List<object> edges,
            List<object> levels,
            List<FrontierNodeSummary> frontierNodes,
            int maxDepthReached)
        {
            return new CrawlGraphResult
            {
                IsSuccess = true,
                Nodes = nodes,
                Edges = edges,
                Levels = levels,
                FrontierNodes = frontierNodes,
                MaxDepthReached = maxDepthReached
            };
        }

        /// <summary>
        /// Sets every collection to an empty list and the depth to 0, so a caller that reads the
        /// lists after a failure gets no null.
        /// </summary>
        public static CrawlGraphResult Error(string errorMessage)
        {
            return new CrawlGraphResult
            {
                IsSuccess = false,
                ErrorMessage = errorMessage,
                Nodes = [],
                Edges = [],
                Levels = [],
                FrontierNodes = [],
                MaxDepthReached = 0
            };
        }
    }

    #region IBrainTool Implementation

    public string Name => "get_related_thoughts";
    public string DisplayName => "Get Related Thoughts";
    public string Description => "Get parent, child, and jump thoughts related to a specific thought. Can crawl relationships multiple levels deep with `maxDistance` - ideal for exploring thought connections.";
    public string DisplayDescription => "Get related thoughts for a specific thought in welreLio.";

    public bool RequiresConfirmation => false;

    public string InProgressLabel => "Getting relationships...";
    public string CompletedLabel => "Got relationships";
    public string InProgressLabelPlural => "Getting relationships...";
    public string CompletedLabelPlural => "Got relationships";
    public string FailedLabel => "Failed to get relationships";
    public string FailedLabelPlural => "Failed to get relationships";
    public string BlockedLabel => "Access denied: Get relationships";
    public string BlockedLabelPlural => "Access denied: Get relationships";
    public string FaIcon => "fa-project-diagram";

    public bool SupportsSummaries => true;

    /// <summary>
    /// Each element is expected to be a JsonElement with the keys of the full responseData object
    /// from ExecuteAsync: parents, children, jumps and an optional crawl. Non-JsonElement entries
    /// and non-object elements are skipped silently, so a list with only such entries still yields
    /// the outer wrapper div with nothing in it.
    /// </summary>
    public string GetSummaryHtml(List<object> resultDataList)
    {
        if (resultDataList == null || !resultDataList.Any())
            return "<div class='text-vapp-text-dim'>No details available</div>";

        var html = new System.Text.StringBuilder();

        html.Append("<div class='flex flex-col gap-2'>");

        foreach (var resultData in resultDataList)
        {
            // Entries that are not JsonElement values, such as live objects, are ignored rather
            // than serialized.
            if (resultData is not System.Text.Json.JsonElement data) continue;

            // Check if it's a structured response
            if (data.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                // Try to get parents
                if (data.TryGetProperty("parents", out var parentsObj))
                {
                    RenderRelationshipSection(html, parentsObj, "Parents", "fa-up");
                }

                // Try to get children
                if (data.TryGetProperty("children", out var childrenObj))
                {
                    RenderRelationshipSection(html, childrenObj, "Children", "fa-down");
                }

                // Try to get jumps
                if (data.TryGetProperty("jumps", out var jumpsObj))
                {
                    RenderRelationshipSection(html, jumpsObj, "Jumps", "fa-left");
                }

                // The full payload always has a crawl key, and it holds JSON null when no crawl
                // ran (maxDistance 1). The null check keeps the footer off for single-level
                // requests.
                if (data.TryGetProperty("crawl", out var crawlObj) && crawlObj.ValueKind != System.Text.Json.JsonValueKind.Null)
                {
                    // GetInt32 throws if the property exists but is not an integer. A missing
                    // property counts as 0, which gives text such as "Explored 0 thought(s) across
                    // 0 level(s)".
                    int depthReached = crawlObj.TryGetProperty("depthReached", out var depthProp)
                        ? depthProp.GetInt32()
                        : 0;
                    int totalThoughts = crawlObj.TryGetProperty("totalThoughts", out var totalProp)
                        ? totalProp.GetInt32()
                        : 0;

                    html.Append("<div class='mt-2 pt-2 border-t border-vapp-border-subtle'>");
                    html.Append("<div class='flex items-center gap-2 text-vapp-text-secondary text-[0.65rem]'>");
                    html.Append("<i class='fa-solid fa-fw fa-sitemap text-[0.6rem]'></i>");
                    html.Append($"<span>Explored {totalThoughts} thought(s) across {depthReached} level(s)</span>");
                    html.Append("</div>");
                    html.Append("</div>");
                }
            }
        }

        html.Append("</div>");
        return html.ToString();
    }

    /// <summary>
    /// Renders one relationship object of the form { count, thoughts[] }. Sections whose element is
    /// not an object, or whose count is missing or 0, produce no markup at all, so an empty
    /// relationship adds no header.
    /// </summary>
    private void RenderRelationshipSection(
        System.Text.StringBuilder html,
        System.Text.Json.JsonElement relationElement,
        string sectionTitle,
        string icon)
    {
        if (relationElement.ValueKind != System.Text.Json.JsonValueKind.Object) return;

        int count = relationElement.TryGetProperty("count", out var countProp) ? countProp.GetInt32() : 0;
        if (count == 0) return;

        html.Append("<div class='flex flex-col gap-1'>");

        // Section header
        html.Append("<div class='flex items-center gap-2 text-[0.7rem] font-semibold'>");
        html.Append($"<i class='fa-solid fa-fw {icon} text-[0.6rem]'></i>");
        // The header shows the stored count, not the number of array entries. The full payload
        // sets both from the same list, so they agree there.
        html.Append($"<span>{System.Net.WebUtility.HtmlEncode(sectionTitle)} ({count})</span>");
        html.Append("</div>");

        // Thoughts
        if (relationElement.TryGetProperty("thoughts", out var thoughtsObj) &&
            thoughtsObj.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var thought in thoughtsObj.EnumerateArray())
            {
                RenderThought(html, thought);
            }
        }

        html.Append("</div>");
    }

    /// <summary>
    /// Thoughts with an empty or missing name are skipped entirely. Names and kinds are
    /// HTML-encoded because they come from user data.
    /// </summary>
    private void RenderThought(System.Text.StringBuilder html, System.Text.Json.JsonElement thought)
    {
        string name = thought.TryGetProperty("name", out var nameProp) ? nameProp.GetString() ?? "" : "";
        string id = thought.TryGetProperty("id", out var idProp) ? idProp.GetString() ?? "" : "";
        string kind = thought.TryGetProperty("kind", out var kindProp) ? kindProp.GetString() ?? "" : "";
        bool hasNotes = thought.TryGetProperty("hasNotes", out var notesProp) && notesProp.GetBoolean();

        if (!string.IsNullOrEmpty(name))
        {
            html.Append("<div class='flex items-center gap-2 ml-4'>");

            html.Append("<i class='fa-solid fa-fw fa-lightbulb text-[0.65rem] text-vapp-text-dim'></i>");
            html.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(name)}</span>");

            // "Normal" is treated as the default kind and gets no badge. The same rule drops it in
            // CreateCompactThought.
            if (!string.IsNullOrEmpty(kind) && kind != "Normal")
            {
                html.Append($"<span class='text-2xs px-1.5 border border-vapp-border rounded-full'>{System.Net.WebUtility.HtmlEncode(kind)}</span>");
            }

            if (hasNotes)
            {
                html.Append("<i class='fa-solid fa-fw fa-note-sticky text-[0.6rem]' title='Has notes'></i>");
            }

            html.Append("</div>");
        }
    }

    /// <summary>
    /// Builds the compact form of a thought: always id and name, plus kind only when it is
    /// non-blank and not "Normal". A normal thought therefore serializes as {"id":…,"name":…} with
    /// no kind key.
    /// </summary>
    private static object CreateCompactThought(string id, string name, string kind)
    {
        var compact = new Dictionary<string, object?>
        {
            ["id"] = id,
            ["name"] = name
        };

        if (!string.IsNullOrWhiteSpace(kind) && kind != "Normal")
        {
            compact["kind"] = kind;
        }

        return compact;
    }

    /// <summary>
    /// Pages one relationship list. Negative offsets clamp to 0 and the page size to at least 1,
    /// even though ExecuteAsync already rejects out-of-range values. With 30 thoughts, offset 24
    /// and max 12, Skip/Take returns 6 and hasMore is 24+6&lt;30, false. With offset 40 it returns
    /// 0 and hasMore is false. total is always the unpaged count.
    /// </summary>
    private static object CreateCompactRelationshipSection(List<object> thoughts, int offset, int maxImmediatePerRelationship)
    {
        var safeOffset = Math.Max(offset, 0);
        var safeMax = Math.Max(maxImmediatePerRelationship, 1);
        var returnedThoughts = thoughts.Skip(safeOffset).Take(safeMax).ToList();

        return new
        {
            total = thoughts.Count,
            returned = returnedThoughts.Count,
            offset = safeOffset,
            hasMore = safeOffset + returnedThoughts.Count < thoughts.Count,
            thoughts = returnedThoughts
        };
    }

    /// <summary>
    /// Fixes the order parent, child, jump. Any other value, including the empty root direction of
    /// the starting thought, sorts after all three.
    /// </summary>
    private static int GetRelationshipPriority(string? relationship)
    {
        return relationship switch
        {
            "parent" => 0,
            "child" => 1,
            "jump" => 2,
            _ => int.MaxValue
        };
    }

    /// <summary>
    /// Picks the highest-priority relationship from a set, so {"jump","parent"} gives "parent". An
    /// empty set gives an empty string, because FirstOrDefault yields null there.
    /// </summary>
    private static string GetPrimaryRelationship(IEnumerable<string> relationships)
    {
        return relationships.OrderBy(GetRelationshipPriority).FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Builds the compact view of the deeper crawl levels. It returns null when there are no
    /// frontier nodes, so a single-level request or a crawl that found nothing past depth 1 sends
    /// crawlGraph as null.
    /// </summary>
    private static object? CreateCompactCrawlGraph(List<FrontierNodeSummary>? frontierNodes, int depthRequested, int depthReached, int totalThoughts, int maxFrontierThoughtsPerDirectionPerDepth)
    {
        if (frontierNodes == null || frontierNodes.Count == 0)
            return null;

        var safeMax = Math.Max(maxFrontierThoughtsPerDirectionPerDepth, 1);

        // Frontier nodes are grouped by root direction in parent/child/jump order, then by depth
        // ascending. Each direction therefore lists its levels from nearest to farthest.
        var directions = frontierNodes
            .GroupBy(node => node.RootDirection ?? string.Empty)
            .OrderBy(group => GetRelationshipPriority(group.Key))
            .Select(group => new
            {
                direction = group.Key,
                levels = group
                    .GroupBy(node => node.Depth)
                    .OrderBy(depthGroup => depthGroup.Key)
                    .Select(depthGroup =>
                    {
                        // Sorting by name and then id, both case-insensitive, fixes which thoughts
                        // survive the Take below, so repeated calls return the same subset.
                        var orderedNodes = depthGroup
                            .OrderBy(node => node.Name, StringComparer.OrdinalIgnoreCase)
                            .ThenBy(node => node.Id, StringComparer.OrdinalIgnoreCase)
                            .ToList();

                        // Trims each depth group to the cap. For example, 5 child-direction
                        // thoughts at depth 2 with a cap of 3 give total 5, returned 3, hasMore
                        // true.
                        var returnedNodes = orderedNodes
                            .Take(safeMax)
                            .Select(node => (object)CreateCompactThought(node.Id ?? string.Empty, node.Name ?? string.Empty, node.Kind ?? string.Empty))
                            .ToList();

                        return new
                        {
                            depth = depthGroup.Key,
                            total = orderedNodes.Count,
                            returned = returnedNodes.Count,
                            hasMore = orderedNodes.Count > returnedNodes.Count,
                            thoughts = returnedNodes
                        };
                    })
                    .ToList()
            })
            .ToList();

        if (directions.Count == 0)
            return null;

        return new
        {
            depthRequested,
            depthReached,
            totalThoughts,
            directions
        };
    }

    public ToolCategory Category => ToolCategory.Read;

    /// <summary>
    /// The schema is re-serialized and re-parsed on every property access, so each caller gets a
    /// new JsonDocument. The numeric ranges enforced in ExecuteAsync (maxDistance 1–5,
    /// maxImmediatePerRelationship 1–50, maxFrontier 1–10, offsets ≥ 0) are not expressed here.
    /// </summary>
    public System.Text.Json.JsonDocument InputSchema => System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(new
    {
        type = "object",
        properties = new
        {
            thoughtId = new { type = "string", description = "The GUID of the thought to get relationships for" },
            includeParents = new { type = "boolean", description = "Include parent thoughts (default: true)" },
            includeChildren = new { type = "boolean", description = "Include child thoughts (default: true)" },
            includeJumps = new { type = "boolean", description = "Include jump thoughts (default: true)" },
            maxDistance = new { type = "integer", description = "Maximum relationship distance to traverse (default: 1). Values >1 will crawl welrelio multiple levels deep." },
            parentsOffset = new { type = "integer", description = "Offset into the immediate parent list for pagination (default: 0)" },
            childrenOffset = new { type = "integer", description = "Offset into the immediate child list for pagination (default: 0)" },
            jumpsOffset = new { type = "integer", description = "Offset into the immediate jump list for pagination (default: 0)" },
            maxImmediatePerRelationship = new { type = "integer", description = $"Maximum number of immediate thoughts returned for each relationship type (default: {MaxImmediateThoughtsInModelPayload})" },
            maxFrontierThoughtsPerDirectionPerDepth = new { type = "integer", description = "Maximum number of deeper frontier thoughts returned for each root direction at each depth (default: 3)" }
        },
        required = new[] { "thoughtId" }
    }));

    /// <summary>
    /// Steps in order: validate parameters, load and privacy-check the starting thought, load the
    /// immediate relationships, optionally crawl, then build both payloads. Any exception,
    /// including GetBoolean or GetInt32 called on a value of the wrong JSON kind, lands in the
    /// outer catch and becomes an "Exception: …" error result.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(
        System.Text.Json.JsonElement parameters,
        BrainContext context)
    {
        try
        {
            if (!parameters.TryGetProperty("thoughtId", out var thoughtIdProp))
            {
                return ToolResult.Error("Missing required parameter: thoughtId");
            }

            // GetString throws if thoughtId is present but not a JSON string. A null string makes
            // TryParse fail, which gives the "Invalid thought ID" error.
            var thoughtIdStr = thoughtIdProp.GetString();
            if (!Guid.TryParse(thoughtIdStr, out var thoughtId))
            {
                return ToolResult.Error($"Invalid thought ID: {thoughtIdStr}");
            }

            bool includeParents = true;
            if (parameters.TryGetProperty("includeParents", out var parentsProp))
            {
                includeParents = parentsProp.GetBoolean();
            }

            bool includeChildren = true;
            if (parameters.TryGetProperty("includeChildren", out var childrenProp))
            {
                includeChildren = childrenProp.GetBoolean();
            }

            bool includeJumps = true;
            if (parameters.TryGetProperty("includeJumps", out var jumpsProp))
            {
                includeJumps = jumpsProp.GetBoolean();
            }

            // maxDistance 1 means immediate relationships only. Values 2–5 also trigger
            // CrawlThoughtGraphAsync further down.
            int maxDistance = 1;
            if (parameters.TryGetProperty("maxDistance", out var maxDistanceProp))
            {
                maxDistance = maxDistanceProp.GetInt32();
                if (maxDistance < 1 || maxDistance > 5)
                {
                    return ToolResult.Error("maxDistance must be between 1 and 5");
                }
            }

            int parentsOffset = 0;
            if (parameters.TryGetProperty("parentsOffset", out var parentsOffsetProp))
            {
                parentsOffset = parentsOffsetProp.GetInt32();
                if (parentsOffset < 0)
                {
                    return ToolResult.Error("parentsOffset must be 0 or greater");
                }
            }

            int childrenOffset = 0;
            if (parameters.TryGetProperty("childrenOffset", out var childrenOffsetProp))
            {
                childrenOffset = childrenOffsetProp.GetInt32();
                if (childrenOffset < 0)
                {
                    return ToolResult.Error("childrenOffset must be 0 or greater");
                }
            }

            int jumpsOffset = 0;
            if (parameters.TryGetProperty("jumpsOffset", out var jumpsOffsetProp))
            {
                jumpsOffset = jumpsOffsetProp.GetInt32();
                if (jumpsOffset < 0)
                {
                    return ToolResult.Error("jumpsOffset must be 0 or greater");
                }
            }

            int maxImmediatePerRelationship = MaxImmediateThoughtsInModelPayload;
            if (parameters.TryGetProperty("maxImmediatePerRelationship", out var maxImmediateProp))
            {
                maxImmediatePerRelationship = maxImmediateProp.GetInt32();
                if (maxImmediatePerRelationship < 1 || maxImmediatePerRelationship > 50)
                {
                    return ToolResult.Error("maxImmediatePerRelationship must be between 1 and 50");
                }
            }

            int maxFrontierThoughtsPerDirectionPerDepth = 3;
            if (parameters.TryGetProperty("maxFrontierThoughtsPerDirectionPerDepth", out var maxFrontierProp))
            {
                maxFrontierThoughtsPerDirectionPerDepth = maxFrontierProp.GetInt32();
                if (maxFrontierThoughtsPerDirectionPerDepth < 1 || maxFrontierThoughtsPerDirectionPerDepth > 10)
                {
                    return ToolResult.Error("maxFrontierThoughtsPerDirectionPerDepth must be between 1 and 10");
                }
            }

            logger.Info(LogMessage.Create($"Getting related thoughts for: {thoughtId}, parents={includeParents}, children={includeChildren}, jumps={includeJumps}, maxDistance={maxDistance}"));

            // Read once and passed through to every filter and blocking check below, so the whole
            // call applies one privacy setting.
            var shouldFilter = AiToolSettings.ShouldFilterPrivateThoughts;

            // First get the thought to check if it exists and get its name
            var thoughtResponse = await context.GetThoughtAsync(thoughtId, false);

            // Both a failed response and a successful one without a thought are treated as not
            // found. Errors from the response are appended when present.
            if (!thoughtResponse.IsSuccess() || thoughtResponse.Thought == null)
            {
                var errorDetails = thoughtResponse.HasErrors()
                    ? string.Join(", ", thoughtResponse.Errors)
                    : "Thought not found";
                return ToolResult.Error($"Thought not found with ID: {thoughtId}. {errorDetails}");
            }

            var thought = thoughtResponse.Thought;

            // Check if private and blocked
            if (context.IsPrivateAndBlockedForAi(thought, shouldFilter))
            {
                logger.Info(LogMessage.Create($"Blocked access to relationships for private thought: {thoughtId}"));
                return ToolResult.Error("Cannot access relationships for private thought");
            }

            // Only whether this list is empty is used. A null or empty result skips the
            // GetRelatedAsync call and leaves all three immediate lists empty.
            var relatedIds = await context.GetRelatedThoughtIdsAsync(
                thoughtId,
                includeChildren,
                includeParents,
                includeJumps,
                false,
                true,
                false,
                false,
                maxDistance);

            // Now get the thoughts using the fetched IDs
            List<object> parents = new List<object>();
            // These lists start empty so the counts and payloads below work when a relationship is
            // excluded or the graph lookup fails.
            List<object> children = new List<object>();
            List<object> jumps = new List<object>();

            if (relatedIds != null && relatedIds.Count > 0)
            {
                var graphResponse = await context.GetRelatedAsync(thoughtId);

                // A failed graph response is not reported as an error here. The call goes on and
                // reports zero immediate relationships.
                if (graphResponse.IsSuccess() && graphResponse.Data != null)
                {
                    var graph = graphResponse.Data;

                    if (includeParents && graph.Parents != null)
                    {
                        // The graph's collection is copied with ToList before
                        // FilterPrivateThoughtsForAi is given the list, so the filtering works on
                        // this copy and not on graphResponse.Data.
                        var filteredParents = graph.Parents.ToList();
                        context.FilterPrivateThoughtsForAi(filteredParents, shouldFilter);
                        // Each entry carries the display fields plus a nested "model" compact
                        // form. GetModelThought and SerializeToUiThought later split these back
                        // out into the two payloads.
                        parents = filteredParents.Select(t => (object)new
                        {
                            id = t.Id.ToString(),
                            name = t.Name,
                            label = t.Label,
                            kind = t.Kind.ToString(),
                            hasNotes = t.ThoughtIconInfo.HasNotes,
                            model = CreateCompactThought(t.Id.ToString(), t.Name, t.Kind.ToString())
                        }).ToList();
                    }

                    if (includeChildren && graph.Children != null)
                    {
                        var filteredChildren = graph.Children.ToList();
                        context.FilterPrivateThoughtsForAi(filteredChildren, shouldFilter);
                        children = filteredChildren.Select(t => (object)new
                        {
                            id = t.Id.ToString(),
                            name = t.Name,
                            label = t.Label,
                            kind = t.Kind.ToString(),
                            hasNotes = t.ThoughtIconInfo.HasNotes,
                            model = CreateCompactThought(t.Id.ToString(), t.Name, t.Kind.ToString())
                        }).ToList();
                    }

                    if (includeJumps && graph.Jumps != null)
                    {
                        var filteredJumps = graph.Jumps.ToList();
                        context.FilterPrivateThoughtsForAi(filteredJumps, shouldFilter);
                        jumps = filteredJumps.Select(t => (object)new
                        {
                            id = t.Id.ToString(),
                            name = t.Name,
                            label = t.Label,
                            kind = t.Kind.ToString(),
                            hasNotes = t.ThoughtIconInfo.HasNotes,
                            model = CreateCompactThought(t.Id.ToString(), t.Name, t.Kind.ToString())
                        }).ToList();
                    }
                }
            }

            // Counts the filtered but unpaged lists, so totalRelatedThoughts can exceed what the
            // paged sections return.
            int totalCount = parents.Count + children.Count + jumps.Count;

            CrawlGraphResult? crawlResult = null;
            object? crawlData = null;
            int maxDepthReached = 0;
            int totalThoughts = 0;

            // If crawling enabled, get more levels of related thoughts
            if (maxDistance > 1)
            {
                logger.Info(LogMessage.Create($"Crawling related thoughts up to distance {maxDistance} from '{thought.Name}'"));

                crawlResult = await CrawlThoughtGraphAsync(
                    context,
                    thoughtId,
                    includeChildren,
                    includeParents,
                    includeJumps,
                    maxDistance,
                    shouldFilter);

                // A crawl failure fails the whole call, even though the immediate relationships
                // were already loaded.
                if (!crawlResult.IsSuccess)
                {
                    return ToolResult.Error(crawlResult.ErrorMessage!);
                }

                maxDepthReached = crawlResult.MaxDepthReached;
                // Nodes includes the starting thought at depth 0. For example, a root with 3
                // reachable thoughts reports totalThoughts 4.
                totalThoughts = crawlResult.Nodes.Count;

                crawlData = new
                {
                    maxDistance,
                    depthReached = maxDepthReached,
                    totalThoughts = totalThoughts,
                    nodes = crawlResult.Nodes,
                    edges = crawlResult.Edges,
                    levels = crawlResult.Levels
                };
            }

            logger.Info(LogMessage.Create($"Found {totalCount} related thought(s) for '{thought.Name}' (Parents: {parents.Count}, Children: {children.Count}, Jumps: {jumps.Count})"));

            // The full payload keeps every immediate thought, unpaged, with only the display
            // fields, plus the raw crawl nodes, edges and levels. GetSummaryHtml reads this shape.
            var responseData = new
            {
                thoughtId = thoughtId.ToString(),
                thoughtName = thought.Name,
                totalRelatedThoughts = totalCount,
                parents = new
                {
                    count = parents.Count,
                    thoughts = parents.Select(t => SerializeToUiThought(t)).ToList()
                },
                children = new
                {
                    count = children.Count,
                    thoughts = children.Select(t => SerializeToUiThought(t)).ToList()
                },
                jumps = new
                {
                    count = jumps.Count,
                    thoughts = jumps.Select(t => SerializeToUiThought(t)).ToList()
                },
                crawl = crawlData,
                message = crawlData == null
                    ? $"Found {totalCount} related thought(s) for '{thought.Name}'"
                    : $"Found {totalCount} immediate related thought(s) for '{thought.Name}' and mapped {totalThoughts} total thought(s) within {maxDepthReached} level(s)"
            };

            // The compact payload applies per-relationship offsets and page sizes, uses the
            // compact thought forms and swaps the raw crawl for the grouped frontier view. Its
            // message is shared with the full payload.
            return ToolResult.Success(new
            {
                thoughtId = thoughtId.ToString(),
                thoughtName = thought.Name,
                totalRelatedThoughts = totalCount,
                parents = CreateCompactRelationshipSection(parents.Select(GetModelThought).ToList(), parentsOffset, maxImmediatePerRelationship),
                children = CreateCompactRelationshipSection(children.Select(GetModelThought).ToList(), childrenOffset, maxImmediatePerRelationship),
                jumps = CreateCompactRelationshipSection(jumps.Select(GetModelThought).ToList(), jumpsOffset, maxImmediatePerRelationship),
                crawlGraph = CreateCompactCrawlGraph(crawlResult?.FrontierNodes, maxDistance, maxDepthReached, totalThoughts, maxFrontierThoughtsPerDirectionPerDepth),
                message = responseData.message
            }, responseData);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Exception getting related thoughts: {ex.Message}"));
            return ToolResult.Error($"Exception: {ex.Message}");
        }
    }

    /// <summary>
    /// Turns any object into a standalone JsonElement by serializing and reparsing it. Clone is
    /// needed because the element would otherwise be tied to the document disposed at the end of
    /// the using scope. Values that are already JsonElements pass through unchanged.
    /// </summary>
    private static System.Text.Json.JsonElement SerializeToJsonElement(object data)
    {
        if (data is System.Text.Json.JsonElement jsonElement)
        {
            return jsonElement;
        }

        using var document = System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(data));
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Pulls out the nested "model" compact form. An object without that property is returned
    /// unchanged, so entries built elsewhere still pass through.
    /// </summary>
    private static object GetModelThought(object thought)
    {
        var thoughtElement = SerializeToJsonElement(thought);

        return thoughtElement.TryGetProperty("model", out var modelProp)
            ? modelProp.Clone()
            : thought;
    }

    /// <summary>
    /// Rebuilds a thought with only id, name, label, kind and hasNotes, dropping the nested model.
    /// Missing string properties become empty strings and a missing hasNotes becomes false.
    /// </summary>
    private static object SerializeToUiThought(object thought)
    {
        var thoughtElement = SerializeToJsonElement(thought);

        var id = thoughtElement.TryGetProperty("id", out var idProp) ? idProp.GetString() : string.Empty;
        var name = thoughtElement.TryGetProperty("name", out var nameProp) ? nameProp.GetString() : string.Empty;
        var label = thoughtElement.TryGetProperty("label", out var labelProp) ? labelProp.GetString() : string.Empty;
        var kind = thoughtElement.TryGetProperty("kind", out var kindProp) ? kindProp.GetString() : string.Empty;
        var hasNotes = thoughtElement.TryGetProperty("hasNotes", out var hasNotesProp) && hasNotesProp.GetBoolean();

        return new
        {
            id,
            name,
            label,
            kind,
            hasNotes
        };
    }

    /// <summary>
    /// Crawls the thought graph starting from a specific thought and returns all reachable thoughts
    /// within the specified distance.
    /// </summary>
    /// <param name="context">Brain context for repository access.</param>
    /// <param name="startingThoughtId">Starting point for the crawl.</param>
    /// <param name="includeChildren">Whether to include child thoughts.</param>
    /// <param name="includeParents">Whether to include parent thoughts.</param>
    /// <param name="includeJumps">Whether to include jump thoughts.</param>
    /// <param name="maxDistance">Maximum number of relationship levels to traverse.</param>
    /// <param name="shouldFilter">Whether to filter private thoughts.</param>
    /// <returns>Crawl result containing nodes, edges, and level information.</returns>
    private async Task<CrawlGraphResult> CrawlThoughtGraphAsync(
        BrainContext context,
        Guid startingThoughtId,
        bool includeChildren,
        bool includeParents,
        bool includeJumps,
        int maxDistance,
        bool shouldFilter)
    {
        // Breadth-first search: each thought is dequeued once, and its depth is set when it is
        // first discovered. Because the queue handles all of depth d before d+1, that first depth
        // is the shortest distance from the start.
        try
        {
            var depthMap = new Dictionary<Guid, int>
            {
                [startingThoughtId] = 0
            };
            // The start maps to an empty direction. Direct neighbours get their own primary
            // relationship, and everything deeper inherits the direction of the thought that first
            // reached it.
            var rootDirectionMap = new Dictionary<Guid, string>
            {
                [startingThoughtId] = string.Empty
            };

            var edges = new List<object>();
            // Edge keys combine from, to and type, so A→B "parent" and B→A "child" are kept as two
            // edges, while the same triple found again is added once.
            var edgeKeys = new HashSet<string>();

            var queue = new Queue<Guid>();
            queue.Enqueue(startingThoughtId);

            while (queue.Count > 0)
            {
                var currentId = queue.Dequeue();
                var currentDepth = depthMap[currentId];

                // Thoughts at the distance limit are kept as nodes but never expanded. With
                // maxDistance 2, the neighbours of depth-2 thoughts are never looked up.
                if (currentDepth >= maxDistance)
                    continue;

                var neighbors = await GetNeighborRelationsAsync(
                    context,
                    currentId,
                    includeChildren,
                    includeParents,
                    includeJumps,
                    shouldFilter);

                // Neighbours are visited parent-first, then child, then jump, then by id. This
                // fixed order decides which direction a thought inherits when it can be reached
                // several ways at the same depth.
                foreach (var neighbor in neighbors
                    .OrderBy(n => GetRelationshipPriority(GetPrimaryRelationship(n.Value)))
                    .ThenBy(n => n.Key))
                {
                    var neighborId = neighbor.Key;
                    var relationships = neighbor.Value;
                    var neighborDepth = currentDepth + 1;
                    var primaryRelationship = GetPrimaryRelationship(relationships);

                    // Edges are recorded for every relationship to every neighbour, including
                    // neighbours already visited, so the edge list can hold links back to
                    // shallower thoughts.
                    foreach (var relationship in relationships)
                    {
                        var edgeKey = $"{currentId:N}-{neighborId:N}-{relationship}";
                        if (edgeKeys.Add(edgeKey))
                        {
                            edges.Add(new
                            {
                                from = currentId.ToString(),
                                to = neighborId.ToString(),
                                type = relationship
                            });
                        }
                    }

                    // Only the first discovery sets depth and direction. A thought reached again
                    // later keeps its earlier, shorter depth and its original direction.
                    if (neighborDepth <= maxDistance && !depthMap.ContainsKey(neighborId))
                    {
                        depthMap[neighborId] = neighborDepth;
                        // Example: root → P as parent, then P → X as child. P gets "parent"
                        // because it is at depth 1, and X at depth 2 inherits "parent" from P
                        // rather than taking "child".
                        rootDirectionMap[neighborId] = currentDepth == 0
                            ? primaryRelationship
                            : rootDirectionMap.TryGetValue(currentId, out var parentDirection)
                                ? parentDirection
                                : string.Empty;
                        queue.Enqueue(neighborId);
                    }
                }
            }

            // All discovered ids, including the start, are loaded in one request. Ids that fail
            // this lookup or the private filter below are missing from thoughtLookup and are
            // dropped from nodes and frontier nodes.
            var thoughtResponse = await context.GetThoughtsAsync(depthMap.Keys, context.IncludeForgottenThoughts, context.ShouldHidePrivateThoughts, false, null);
            if (!thoughtResponse.IsSuccess())
            {
                return CrawlGraphResult.Error(
                    thoughtResponse.Errors != null && thoughtResponse.Errors.Any()
                        ? string.Join(", ", thoughtResponse.Errors)
                        : "Unable to load thoughts during crawl");
            }

            var thoughts = thoughtResponse.Thoughts!.ToList();
            context.FilterPrivateThoughtsForAi(thoughts, shouldFilter);

            var thoughtLookup = thoughts.ToDictionary(t => t.Id, t => t);

            // Nodes keep the depth found by the search. isPrivate and isForgotten are reported as
            // flags on each node.
            var nodes = depthMap
                .Where(kvp => thoughtLookup.ContainsKey(kvp.Key))
                .Select(kvp =>
                {
                    var thought = thoughtLookup[kvp.Key];
                    return (object)new
                    {
                        id = thought.Id.ToString(),
                        name = thought.Name,
                        label = thought.Label,
                        kind = thought.Kind.ToString(),
                        depth = kvp.Value,
                        hasNotes = thought.ThoughtIconInfo.HasNotes,
                        isPrivate = thought.IsPrivate,
                        isForgotten = thought.IsForgotten
                    };
                })
                .ToList();

            // Taken from the search depths before the final filtering, so it counts levels that
            // may have lost every thought to filtering.
            var maxDepthReached = depthMap.Values.DefaultIfEmpty(0).Max();
            // Frontier nodes are depth 2 and deeper. Depth-1 thoughts already appear in the
            // immediate parents, children and jumps sections. The start thought is also left out
            // because its direction is blank.
            var frontierNodes = depthMap
                .Where(kvp =>
                    kvp.Value > 1 &&
                    thoughtLookup.ContainsKey(kvp.Key) &&
                    rootDirectionMap.TryGetValue(kvp.Key, out var rootDirection) &&
                    !string.IsNullOrWhiteSpace(rootDirection))
                .Select(kvp =>
                {
                    var thought = thoughtLookup[kvp.Key];
                    return new FrontierNodeSummary
                    {
                        Id = thought.Id.ToString(),
                        Name = thought.Name,
                        Kind = thought.Kind.ToString(),
                        Depth = kvp.Value,
                        RootDirection = rootDirectionMap[kvp.Key]
                    };
                })
                .ToList();

            // Groups node depths into per-level counts, leaving out the start at depth 0. Node
            // depths 0, 1, 1, 2 give [{distance 1, count 2}, {distance 2, count 1}]. The depth is
            // read back through a JSON round trip because the nodes are anonymous objects.
            var levels = nodes
                .Select(node => SerializeToJsonElement(node).TryGetProperty("depth", out var distanceProp)
                    ? distanceProp.GetInt32()
                    : 0)
                .Where(distance => distance > 0)
                .GroupBy(distance => distance)
                .OrderBy(group => group.Key)
                .Select(group => (object)new
                {
                    distance = group.Key,
                    count = group.Count()
                })
                .ToList();

            return CrawlGraphResult.Success(nodes, edges, levels, frontierNodes, maxDepthReached);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Exception while crawling thought graph: {ex.Message}"));
            return CrawlGraphResult.Error($"Exception while crawling: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns each neighbour id with the set of relationships that link it to thoughtId. A thought
    /// that is both parent and jump gets {"parent","jump"}. One id lookup is made per included
    /// relationship type, with forgotten thoughts included per the context setting.
    /// </summary>
    private async Task<Dictionary<Guid, HashSet<string>>> GetNeighborRelationsAsync(BrainContext context, Guid thoughtId, bool includeChildren, bool includeParents, bool includeJumps, bool shouldFilter)
    {
        var neighbors = new Dictionary<Guid, HashSet<string>>();

        // Merges relationships for ids already seen instead of adding duplicate entries.
        void AddNeighbor(Guid id, string relationship)
        {
            if (!neighbors.TryGetValue(id, out var set))
            {
                set = new HashSet<string>();
                neighbors[id] = set;
            }
            set.Add(relationship);
        }

        if (includeParents)
        {
            var parentIds = await context.GetRelatedThoughtIdsAsync(
                thoughtId,
                false,
                true,
                false,
                context.IncludeForgottenThoughts);
            // Ids are added in Guid order within each relationship type, so the result does not
            // depend on the order the context returns them in.
            foreach (var parentId in parentIds.OrderBy(id => id))
                AddNeighbor(parentId, "parent");
        }

        if (includeChildren)
        {
            var childIds = await context.GetRelatedThoughtIdsAsync(
                thoughtId,
                true,
                false,
                false,
                context.IncludeForgottenThoughts);
            foreach (var childId in childIds.OrderBy(id => id))
                AddNeighbor(childId, "child");
        }

        if (includeJumps)
        {
            var jumpIds = await context.GetRelatedThoughtIdsAsync(
                thoughtId,
                false,
                false,
                true,
                context.IncludeForgottenThoughts);
            foreach (var jumpId in jumpIds.OrderBy(id => id))
                AddNeighbor(jumpId, "jump");
        }

        var neighborIds = neighbors.Keys.ToList();
        // neighborIds is the list given to RemoveHiddenThoughtsAsync. Both branches below keep
        // only the neighbours still in scope after that call.
        await context.RemoveHiddenThoughtsAsync(neighborIds);

        // When filtering private thoughts, the remaining ids are loaded and filtered, and
        // neighbours not in the result are removed. If this lookup fails, the neighbour set is
        // returned without that pass.
        if (shouldFilter)
        {
            var thoughtResponse = await context.GetThoughtsAsync(neighborIds, context.IncludeForgottenThoughts, context.ShouldHidePrivateThoughts, false, null);
            if (thoughtResponse.IsSuccess() && thoughtResponse.Thoughts != null)
            {
                var thoughts = thoughtResponse.Thoughts.ToList();
                context.FilterPrivateThoughtsForAi(thoughts, shouldFilter);
                var accessibleIds = new HashSet<Guid>(thoughts.Select(t => t.Id));
                foreach (var id in neighbors.Keys.ToList())
                {
                    if (!accessibleIds.Contains(id))
                        neighbors.Remove(id);
                }
            }
        }
        else
        {
            // Without private filtering, only ids still present in neighborIds after
            // RemoveHiddenThoughtsAsync are kept.
            var neighborIdSet = new HashSet<Guid>(neighborIds);
            foreach (var id in neighbors.Keys.ToList())
            {
                if (!neighborIdSet.Contains(id))
                    neighbors.Remove(id);
            }
        }

        return neighbors;
    }

    #endregion
}
