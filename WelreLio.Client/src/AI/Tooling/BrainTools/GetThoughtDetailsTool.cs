/*
 * Looks up one thought by its GUID and returns its properties, and optionally its parent, child
 * and jump neighbours, as an anonymous object wrapped in a ToolResult. ExecuteAsync validates the
 * parameters, fetches the thought through BrainContext and refuses it if the context reports it
 * private and blocked for AI. It then calls GetRelationshipsAsync, which filters each neighbour
 * list through the same context using the same filter flag. GetSummaryHtml reads those same
 * camelCase property names back out of JsonElements and renders one compact HTML card per result,
 * using GetRelationshipCount for the neighbour totals. Failures come back as ToolResult.Error
 * values instead of escaping as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using WelreLio.Core.AI.Models;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

    public class GetThoughtDetailsTool : IBrainTool
    {
        public string Name => "get_thought_details";
        public string DisplayName => "Get Thought Details";
        public string Description => "Get comprehensive details about a specific thought including its properties and relationships";
        public bool RequiresConfirmation => false;

        public string InProgressLabel => "Reading thought...";
        public string CompletedLabel => "Read thought";
        public string InProgressLabelPlural => "Reading thoughts...";
        public string CompletedLabelPlural => "Read thoughts";
        public string FailedLabel => "Failed to read thought";
        public string FailedLabelPlural => "Failed to read thoughts";
        public string BlockedLabel => "Access denied: Read thought";
        public string BlockedLabelPlural => "Access denied: Read thoughts";
        public string FaIcon => "fa-eye";

        public bool SupportsSummaries => false;

        /// <summary>
        /// Entries that are not JSON objects are skipped without output, so a non-empty list
        /// holding only such entries yields an empty outer div rather than the "No details
        /// available" message.
        /// </summary>
        public string GetSummaryHtml(List<object> resultDataList)
        {
            if (resultDataList == null || !resultDataList.Any())
            {
                return "<div class='text-vapp-text-dim'>No details available</div>";
            }

            var html = new StringBuilder();
            html.Append("<div class='flex flex-col gap-2'>");

            foreach (var result in resultDataList)
            {
                if (result is JsonElement element && element.ValueKind == JsonValueKind.Object)
                {
                    // Thought name
                    var name = element.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : "";
                    // A missing or empty name omits the heading entirely; the text is HTML-encoded
                    // because it comes from stored thought data.
                    if (!string.IsNullOrEmpty(name))
                    {
                        html.Append($"<div class='font-semibold text-vapp-text-primary'>{WebUtility.HtmlEncode(name)}</div>");
                    }

                    // This two-column grid holds the kind, flags, created and modified cells and
                    // is closed after the dates.
                    html.Append("<div class='grid grid-cols-2 gap-1 text-[0.65rem]'>");

                    // Kind
                    var kind = element.TryGetProperty("kind", out var kindEl) ? kindEl.GetString() : "";
                    if (!string.IsNullOrEmpty(kind))
                    {
                        html.Append("<div class='flex items-center gap-1'>");
                        html.Append("<span class='text-vapp-text-dim'>Kind:</span>");
                        html.Append($"<span class='text-[0.6rem] px-1.5 py-0.5 rounded bg-vapp-accent-primary/20 text-vapp-accent-primary'>{WebUtility.HtmlEncode(kind)}</span>");
                        html.Append("</div>");
                    }

                    // Flags
                    html.Append("<div class='flex items-center gap-1 flex-wrap'>");
                    // Each flag must be a JSON true or false when present, since GetBoolean throws
                    // for any other value kind and nothing in this method catches it.
                    if (element.TryGetProperty("isPrivate", out var isPrivateEl) && isPrivateEl.GetBoolean())
                    {
                        html.Append($"<span class='text-[0.6rem] px-1.5 py-0.5 rounded bg-vapp-surface-3 text-vapp-accent-warning'>Private</span>");
                    }
                    if (element.TryGetProperty("isForgotten", out var isForgottenEl) && isForgottenEl.GetBoolean())
                    {
                        html.Append($"<span class='text-[0.6rem] px-1.5 py-0.5 rounded bg-vapp-surface-3 text-vapp-text-secondary'>Forgotten</span>");
                    }
                    if (element.TryGetProperty("hasNotes", out var hasNotesEl) && hasNotesEl.GetBoolean())
                    {
                       html.Append($"<i class='fa-solid fa-fw fa-note-sticky text-[0.6rem] text-vapp-accent-primary' title='Has notes'></i>");
                    }
                    html.Append("</div>");

                    // Dates
                    var createdStr = element.TryGetProperty("creationDateTime", out var createdEl) ? createdEl.GetString() : "";
                    // A date string that is missing or fails to parse drops its row silently.
                    // ExecuteAsync writes dates in round-trip "o" format, which TryParse accepts.
                    if (!string.IsNullOrEmpty(createdStr) && DateTime.TryParse(createdStr, out var createdDt))
                    {
                        html.Append("<div class='flex items-center gap-1'>");
                        html.Append($"<span class='text-vapp-text-dim'>Created:</span>");
                        html.Append($"<span class='text-vapp-text-primary'>{createdDt:MMM d, yyyy}</span>");
                        html.Append("</div>");
                    }

                    var modifiedStr = element.TryGetProperty("modificationDateTime", out var modifiedEl) ? modifiedEl.GetString() : "";
                    if (!string.IsNullOrEmpty(modifiedStr) && DateTime.TryParse(modifiedStr, out var modifiedDt))
                    {
                        html.Append("<div class='flex items-center gap-1'>");
                        html.Append($"<span class='text-vapp-text-dim'>Modified:</span>");
                        html.Append($"<span class='text-vapp-text-primary'>{modifiedDt:MMM d, yyyy}</span>");
                        html.Append("</div>");
                    }

                    html.Append("</div>");

                    // Relationships
                    if (element.TryGetProperty("relationships", out var relEl) && relEl.ValueKind == JsonValueKind.Object)
                    {
                        html.Append("<div class='mt-1 pt-1 border-t border-vapp-border-subtle text-[0.65rem]'>");

                        var parentCount = GetRelationshipCount(relEl, "parents");
                        var childCount = GetRelationshipCount(relEl, "children");
                        var jumpCount = GetRelationshipCount(relEl, "jumps");

                        html.Append("<div class='flex items-center gap-3 text-vapp-text-secondary'>");
                        html.Append($"<span><i class='fa-solid fa-fw fa-level-up-alt text-[0.6rem]'></i> {parentCount} parent(s)</span>");
                        html.Append($"<span><i class='fa-solid fa-fw fa-level-down-alt text-[0.6rem]'></i> {childCount} child(ren)</span>");
                        html.Append($"<span><i class='fa-solid fa-fw fa-link text-[0.6rem]'></i> {jumpCount} jump(s)</span>");
                        html.Append("</div>");

                        html.Append("</div>");
                    }
                }
            }

            html.Append("</div>");
            return html.ToString();
        }

        /// <summary>
        /// Returns 0 when the property is absent or is not an array; for example, {"parents":[a,b]}
        /// gives 2 for "parents" and 0 for "jumps".
        /// </summary>
        private int GetRelationshipCount(JsonElement relationships, string propertyName)
        {
            if (relationships.TryGetProperty(propertyName, out var relArray) && relArray.ValueKind == JsonValueKind.Array)
            {
                return relArray.GetArrayLength();
            }
            return 0;
        }

        public ToolCategory Category => ToolCategory.Read;
        private static readonly ILogger logger = LogManager.GetLogger(typeof(GetThoughtDetailsTool).FullName);

        /// <summary>
        /// Each read of this property serializes and parses a new JsonDocument describing a JSON
        /// Schema object where only thoughtId is required.
        /// </summary>
        public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            type = "object",
            properties = new
            {
                thoughtId = new { type = "string", description = "The GUID of the thought to retrieve" },
                includeRelationships = new { type = "boolean", description = "Include parent, child, and jump link information (default: true)" }
            },
            required = new[] { "thoughtId" }
        }));

        public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
        {
            try
            {
                // Get thought ID (required)
                if (!parameters.TryGetProperty("thoughtId", out var idEl))
                {
                    return ToolResult.Error("Missing required parameter: thoughtId");
                }

                // GetString throws if thoughtId is not a JSON string, for example a number. The
                // outer catch then turns that into an "Exception: ..." error result.
                var thoughtIdStr = idEl.GetString();
                // Both a null and a malformed string end here, and the raw text is echoed in the
                // error message.
                if (!Guid.TryParse(thoughtIdStr, out var thoughtId))
                {
                    return ToolResult.Error($"Invalid thought ID: {thoughtIdStr}");
                }

                // Get include relationships flag (default: true)
                bool includeRelationships = true;
                // An omitted flag keeps the default of true; a non-boolean value throws and is
                // reported through the outer catch.
                if (parameters.TryGetProperty("includeRelationships", out var relEl))
                {
                    includeRelationships = relEl.GetBoolean();
                }

                logger.Info($"Getting details for thought: {thoughtId}, includeRelationships: {includeRelationships}".AsLogMessage());

                // The setting is read once so that the block check on the thought and the
                // filtering of its neighbours use the same value.
                bool shouldFilter = AiToolSettings.ShouldFilterPrivateThoughts;

                ThoughtResponse baseResponse = await context.GetThoughtAsync(thoughtId, false);

                // A failed response and a successful one with no thought are both reported as not
                // found. The joined server errors are appended when present, otherwise a fixed
                // fallback text.
                if (baseResponse.IsSuccess() == false || baseResponse.Thought == null)
                {
                    var errorMsg = baseResponse.HasErrors() ? string.Join(", ", baseResponse.Errors) : "Thought not found";
                    return ToolResult.Error($"Thought not found with ID: {thoughtId}. {errorMsg}");
                }

                var thought = baseResponse.Thought;

                // Check if this thought is private and blocked for AI
                if (context.IsPrivateAndBlockedForAi(thought, shouldFilter))
                {
                    logger.Info($"Blocked access to private thought details: {thoughtId}".AsLogMessage());
                    return ToolResult.Error("Cannot access details for private thought");
                }

                // When relationships are excluded, this stays null, and GetSummaryHtml's object
                // check then skips the relationships section.
                object? relationships = null;
                if (includeRelationships)
                {
                    relationships = await GetRelationshipsAsync(context, thoughtId, shouldFilter);
                }

                // These property names must match what GetSummaryHtml reads: name, kind,
                // isPrivate, isForgotten, hasNotes, both dates and relationships. Dates use
                // round-trip "o" format so they parse back there. activationDateTime and the two
                // colours may be null.
                var thoughtData = new
                {
                    id = thought.Id.ToString(),
                    name = thought.Name,
                    label = thought.Label,
                    kind = thought.Kind.ToString(),
                    creationDateTime = thought.CreationDateTime.ToString("o"),
                    modificationDateTime = thought.ModificationDateTime.ToString("o"),
                    activationDateTime = thought.ActivationDateTime?.ToString("o"),
                    isPrivate = thought.IsPrivate,
                    isForgotten = thought.IsForgotten,
                    hasNotes = thought.ThoughtIconInfo.HasNotes,
                    backgroundColor = thought.BackgroundColor?.ToString(),
                    foregroundColor = thought.ForegroundColor?.ToString(),
                    relationships,
                    message = $"Retrieved details for thought '{thought.Name}'"
                };

                logger.Info($"Successfully retrieved thought details: '{thought.Name}'".AsLogMessage());

                return ToolResult.Success(thoughtData);
            }
            catch (Exception ex)
            {
                // Any exception not handled earlier, including bad parameter types, ends as an
                // error result rather than propagating to the caller.
                logger.Error($"Exception getting thought details: {ex.Message}".AsLogMessage());
                return ToolResult.Error($"Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns one of three shapes: the filtered lists of parents, children and jumps; the same
        /// three keys with empty arrays when the response failed or had no data; or an object with
        /// only "error" when an exception occurred.
        /// </summary>
        private async Task<object> GetRelationshipsAsync(BrainContext context, Guid thoughtId, bool shouldFilter)
        {
            try
            {
                ThoughtGraphResponse graphResponse = await context.GetRelatedAsync(thoughtId);

                if (graphResponse.IsSuccess() && graphResponse.Data != null)
                {
                    var graph = graphResponse.Data;

                    // A null collection becomes an empty list. The projection below reads this
                    // same list after the filter call, so any removal of private thoughts has to
                    // happen in place on it.
                    List<Thought> parentThoughts = graph.Parents?.ToList() ?? new List<Thought>();
                    context.FilterPrivateThoughtsForAi(parentThoughts, shouldFilter);

                    List<Thought> childThoughts = graph.Children?.ToList() ?? new List<Thought>();
                    context.FilterPrivateThoughtsForAi(childThoughts, shouldFilter);

                    List<Thought> jumpThoughts = graph.Jumps?.ToList() ?? new List<Thought>();
                    context.FilterPrivateThoughtsForAi(jumpThoughts, shouldFilter);

                    // Each neighbour is reduced to id, name and kind, so private flags and dates
                    // of related thoughts are not returned.
                    return new
                    {
                        parents = parentThoughts.Select(t => new
                        {
                            id = t.Id.ToString(),
                            name = t.Name,
                            kind = t.Kind.ToString()
                        }).Cast<object>().ToList(),
                            children = childThoughts.Select(t => new
                            {
                                id = t.Id.ToString(),
                                name = t.Name,
                                kind = t.Kind.ToString()
                            }).Cast<object>().ToList(),
                            jumps = jumpThoughts.Select(t => new
                            {
                                id = t.Id.ToString(),
                                name = t.Name,
                                kind = t.Kind.ToString()
                            }).Cast<object>().ToList()
                    };
                }
                
                // An unsuccessful response looks the same to the caller as a thought with no
                // neighbours.
                return new
                {
                    parents = new object[0],
                    children = new object[0],
                    jumps = new object[0]
                };
            }
            catch (Exception ex)
            {
                logger.Warn($"Error getting relationships: {ex.Message}".AsLogMessage());
                // A failure here does not fail the tool; ExecuteAsync still returns success, with
                // this error object as the relationships value.
                return new { error = $"Could not retrieve relationships: {ex.Message}" };
            }
        }
    }
