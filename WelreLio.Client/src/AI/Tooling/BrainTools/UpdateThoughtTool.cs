/*
 * Lets the AI change a thought's name, label, kind, background colour and text colour through the
 * BrainContext, and renders HTML both for the confirmation step and for the summary afterwards.
 * The input schema tells the model that only thoughtId is required. ExecuteAsync looks the thought
 * up, refuses private thoughts that are blocked for AI, applies each supplied property in a fixed
 * order and records a short description of each change. Those descriptions, with the id and name,
 * form the success payload that GetSummaryHtml later reads back through its thoughtName and
 * updatedProperties keys. GetConfirmationDetailsHtmlAsync previews the same parameters without
 * changing anything.
 */
namespace WelreLio.Client.AI.Tooling.BrainTools;

using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net;
using Core.AI.Models;
using Core.Model;
using Core.Response;
using System.Text;
using System.Text.Json;
using Graphics;
using Sys.Logging;

/// <summary>
/// Tool for updating thought properties including name, label, kind, and colors
/// </summary>
public class UpdateThoughtTool : IBrainTool
{
	#region Algorithms

	/// <inheritdoc />
	public string Name => "update_thought";

	/// <inheritdoc />
	public string DisplayName => "Update Thought";

	/// <inheritdoc />
	public string Description => "Update thought properties including name, label, kind, and colors";

	/// <inheritdoc />
	public bool RequiresConfirmation => true;

	/// <inheritdoc />
	public string InProgressLabel => "Updating thought...";

	/// <inheritdoc />
	public string CompletedLabel => "Updated thought";

	/// <inheritdoc />
	public string InProgressLabelPlural => "Updating thoughts...";

	/// <inheritdoc />
	public string CompletedLabelPlural => "Updated thoughts";

	/// <inheritdoc />
	public string FailedLabel => "Failed to update thought";

	/// <inheritdoc />
	public string FailedLabelPlural => "Failed to update thoughts";

	/// <inheritdoc />
	public string BlockedLabel => "Access denied: Update thought";

	/// <inheritdoc />
	public string BlockedLabelPlural => "Access denied: Update thoughts";

	/// <inheritdoc />
	public string CompletedLabelWithCountFormat => "Updated {0} thoughts";

	/// <inheritdoc />
	public string InProgressLabelWithCountFormat => "Updating {0} thoughts...";

	/// <inheritdoc />
	public string FaIcon => "fa-edit";

	/// <inheritdoc />
	public bool SupportsSummaries => true;

	/// <inheritdoc />
	public string? GetSummaryHtml(List<object> resultDataList)
	{
		// A null or empty list yields a placeholder line instead of an empty flex container.
		if(resultDataList == null || !resultDataList.Any())
		{
			return "<div class='text-vapp-text-dim'>No details available</div>";
		}

		var html = new StringBuilder();
		html.Append("<div class='flex flex-col gap-1'>");

		foreach(var resultData in resultDataList)
		{
			// Entries that are not JSON objects are skipped, so a list made only of such entries
			// renders as an empty wrapper div.
			if(resultData is JsonElement jsonElement && jsonElement.ValueKind == JsonValueKind.Object)
			{
				// Extract thought name
				var thoughtName = jsonElement.TryGetProperty("thoughtName", out var nameProp) ? nameProp.GetString() : "Unknown";

				html.Append("<div class='flex items-center gap-2 mb-1'>");
				html.Append("<i class='fa-solid fa-fw fa-edit text-[0.65rem] text-vapp-accent-primary'></i>");
				// Names and property texts come from tool results, so each is HTML-encoded before
				// it is inserted into markup.
				html.Append($"<span class='font-semibold text-vapp-text-primary'>{WebUtility.HtmlEncode(thoughtName)}</span>");
				html.Append("</div>");

				// Show updated properties
				if(jsonElement.TryGetProperty("updatedProperties", out var propsList) && propsList.ValueKind == JsonValueKind.Array)
				{
					// Each array entry is one of the strings ExecuteAsync built, such as "name to
					// 'Ideas'", shown indented under the thought's name.
					html.Append("<div class='flex flex-col gap-0.5 ml-6'>");
					foreach(var prop in propsList.EnumerateArray())
					{
						var propStr = prop.GetString();
						// Null or empty entries are dropped rather than rendered as blank arrow
						// rows.
						if(!string.IsNullOrEmpty(propStr))
						{
							html.Append("<div class='flex items-center gap-2 text-[0.65rem]'>");
							html.Append("<i class='fa-solid fa-fw fa-arrow-right text-[0.55rem] text-vapp-text-dim'></i>");
							html.Append($"<span class='text-vapp-text-primary'>{WebUtility.HtmlEncode(propStr)}</span>");
							html.Append("</div>");
						}
					}
					html.Append("</div>");
				}
			}
		}

		html.Append("</div>");
		return html.ToString();
	}

	/// <inheritdoc />
	public async Task<string> GetConfirmationDetailsHtmlAsync(JsonElement parameters, BrainContext context)
	{
		var html = new StringBuilder();
		html.Append("<div class='space-y-1 text-xs'>");

		// Show thought name
		if(parameters.TryGetProperty("thoughtId", out var thoughtIdProp))
		{
			var thoughtId = thoughtIdProp.GetString();
			// An id that is missing, empty or not a GUID adds no Thought row, and the preview
			// still lists the requested changes.
			if(!string.IsNullOrEmpty(thoughtId) && Guid.TryParse(thoughtId, out var thoughtGuid))
			{
				// The second argument matches the lookup in ExecuteAsync, so the preview resolves
				// the same thought that the update will act on.
				var thought = await context.GetThoughtAsync(thoughtGuid, false);
				// If the lookup finds no name, a shortened id is shown instead. For "3f2a9c10-…"
				// this gives "Unknown (3f2a9c10...)", and Math.Min keeps Substring in range for
				// strings shorter than 8.
				var thoughtName = thought?.Thought?.Name ?? $"Unknown ({thoughtId.Substring(0, Math.Min(8, thoughtId.Length))}...)";
				html.Append("<div><span class='text-vapp-text-dim'>Thought:</span> ");
				html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(thoughtName)}</span></div>");
			}
		}

		// Show what will be updated
		if(parameters.TryGetProperty("name", out var nameProp) && !string.IsNullOrEmpty(nameProp.GetString()))
		{
			html.Append("<div><span class='text-vapp-text-dim'>New Name:</span> ");
			html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(nameProp.GetString())}</span></div>");
		}

		// The label row is shown even for an empty value, displayed as "(clear)", because
		// ExecuteAsync applies an empty label to clear it.
		if(parameters.TryGetProperty("label", out var labelProp))
		{
			string? labelValue = labelProp.GetString();
			var labelDisplay = string.IsNullOrEmpty(labelValue) ? "(clear)" : labelValue;
			html.Append("<div><span class='text-vapp-text-dim'>New Label:</span> ");
			html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(labelDisplay)}</span></div>");
		}

		// The raw kind text is shown as given; ExecuteAsync maps it case-insensitively and ignores
		// values it does not recognise.
		if(parameters.TryGetProperty("kind", out var kindProp) && !string.IsNullOrEmpty(kindProp.GetString()))
		{
			html.Append("<div><span class='text-vapp-text-dim'>New Kind:</span> ");
			html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(kindProp.GetString())}</span></div>");
		}

		if(parameters.TryGetProperty("backgroundColor", out var bgColorProp) && !string.IsNullOrEmpty(bgColorProp.GetString()))
		{
			var bgColor = bgColorProp.GetString();
			html.Append("<div><span class='text-vapp-text-dim'>Background:</span> ");
			// The colour text becomes inline CSS for a small swatch, encoded like the visible
			// label.
			html.Append($"<span class='inline-block w-3 h-3 rounded border border-vapp-text-primary/20' style='background-color: {WebUtility.HtmlEncode(bgColor)}'></span> ");
			html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(bgColor)}</span></div>");
		}

		if(parameters.TryGetProperty("textForegroundColor", out var textColorProp) && !string.IsNullOrEmpty(textColorProp.GetString()))
		{
			var textColor = textColorProp.GetString();
			html.Append("<div><span class='text-vapp-text-dim'>Text Color:</span> ");
			// The text colour is also drawn as the swatch background so that the colour itself is
			// visible in the preview.
			html.Append($"<span class='inline-block w-3 h-3 rounded border border-vapp-text-primary/20' style='background-color: {WebUtility.HtmlEncode(textColor)}'></span> ");
			html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(textColor)}</span></div>");
		}

		html.Append("</div>");
		return html.ToString();
	}

	/// <summary>
	/// Get input validation specifications for this tool
	/// </summary>
	public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
	{
		type = "object",
		properties = new
		{
			thoughtId = new { type = "string", description = "The GUID of the thought to update" },
			name = new { type = "string", description = "New name for the thought (optional)" },
			label = new { type = "string", description = "New label for the thought (optional)" },
			kind = new { type = "string", @enum = new[] { "Normal", "Tag", "Type" }, description = "Thought kind (optional)" },
			backgroundColor = new { type = "string", description = "Background color as hex code (e.g., '#FF5733') (optional)" },
			textForegroundColor = new { type = "string", description = "Text (foreground) color as hex code (e.g., '#FFFFFF') (optional)" }
		},
		required = new[] { "thoughtId" }
	}));

	/// <inheritdoc />
	public ToolCategory Category => ToolCategory.Write;

	/// <summary>
	/// Execute the tool with the given parameters
	/// </summary>
	public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
	{
		try
		{
			// Get required parameters
			if(!parameters.TryGetProperty("thoughtId", out var thoughtIdProp))
				return ToolResult.Error("Missing required parameter: thoughtId");

			// A JSON null gives a null string, which Guid.TryParse rejects, so it ends in the
			// invalid-id error.
			var thoughtIdString = thoughtIdProp.GetString();
			if(!Guid.TryParse(thoughtIdString, out var thoughtId))
				return ToolResult.Error($"Invalid thought ID: {thoughtIdString}");

			logger.Info(LogMessage.Create($"Updating thought: {thoughtId}"));

			// Find the thought to make sure it exists
			var filterPrivateThoughts = AiToolSettings.ShouldFilterPrivateThoughts;
			// The lookup confirms the thought exists and also supplies the object used for the
			// privacy check and for the name in the result.
			var thoughtResponse = await context.GetThoughtAsync(thoughtId, false);
			if(!thoughtResponse.IsSuccess() || thoughtResponse.Thought == null)
			{
				// Service errors are joined into the message when present; otherwise it reads
				// "Thought not found".
				var errorMsg = thoughtResponse.HasErrors() ? string.Join(", ", thoughtResponse.Errors) : "Thought not found";
				return ToolResult.Error($"Thought not found with ID: {thoughtId}. {errorMsg}");
			}

			var thought = thoughtResponse.Thought;

			// Check if thought is private and should be blocked from AI
			if(context.IsPrivateAndBlockedForAi(thought, filterPrivateThoughts))
			{
				// Nothing has been changed at this point, so a blocked thought is left untouched.
				logger.Info(LogMessage.Create($"Blocked updating private thought: {thoughtId}"));
				return ToolResult.Error("Cannot update private thought");
			}

			// Holds one description for each change actually applied; an empty list at the end
			// turns the call into an error, and a filled list becomes the summary payload.
			var updatedProperties = new List<string>();

			// Update name if provided
			if(parameters.TryGetProperty("name", out var nameProp))
			{
				var newName = nameProp.GetString();
				// Null, empty or whitespace-only names are ignored rather than applied.
				if(!string.IsNullOrWhiteSpace(newName))
				{
					await context.SetThoughtNameAsync(newName, thoughtId);
					updatedProperties.Add($"name to '{newName}'");
					logger.Info(LogMessage.Create($"Updated thought name to: {newName}"));
				}
			}

			// Update label if provided
			if(parameters.TryGetProperty("label", out var labelProp))
			{
				var newLabel = labelProp.GetString();
				if(newLabel != null) // Allow empty string to clear label
				{
					// Unlike name, an empty label string is passed through and clears the label;
					// only a JSON null skips it.
					await context.SetThoughtLabelAsync(newLabel, thoughtId);
					updatedProperties.Add($"label to '{newLabel}'");
					logger.Info(LogMessage.Create($"Updated thought label to: {newLabel}"));
				}
			}

			// Update kind if provided
			if(parameters.TryGetProperty("kind", out var kindProp))
			{
				// Matching is case-insensitive, so "TAG" maps to Tag; an unknown string or null
				// becomes null and is silently ignored, unlike a bad colour.
				var newKind = kindProp.GetString()?.ToLowerInvariant() switch
				{
					"normal" => ThoughtKind.Normal,
					"tag" => ThoughtKind.Tag,
					"type" => ThoughtKind.Type,
					_ => (ThoughtKind?)null
				};

				if(newKind.HasValue)
				{
					await context.SetThoughtKindAsync(newKind.Value, thoughtId);
					updatedProperties.Add($"kind to {newKind.Value}");
					logger.Info(LogMessage.Create($"Updated thought kind to: {newKind.Value}"));
				}
			}

			// Update background color if provided
			if(parameters.TryGetProperty("backgroundColor", out var bgColorProp))
			{
				var bgColor = bgColorProp.GetString();
				if(!string.IsNullOrWhiteSpace(bgColor))
				{
					// A colour that fails to parse returns an error at once, but any name, label
					// or kind change made above has already been applied and stays.
					var parsedBgColor = ParseColor(bgColor!);
					if(parsedBgColor.HasValue)
					{
						// The boolean selects the target: false here for the background, true
						// below for the text colour.
						await context.SetThoughtColorAsync(thoughtId, parsedBgColor.Value, false);
						updatedProperties.Add($"background color to {bgColor}");
						logger.Info(LogMessage.Create($"Updated background color to: {bgColor}"));
					}
					else
					{
						return ToolResult.Error($"Invalid background color format: {bgColor}. Use hex format like '#FF5733'");
					}
				}
			}

			// Update text/foreground color if provided
			if(parameters.TryGetProperty("textForegroundColor", out var textColorProp))
			{
				var textColor = textColorProp.GetString();
				if(!string.IsNullOrWhiteSpace(textColor))
				{
					var parsedTextColor = ParseColor(textColor!);
					if(parsedTextColor.HasValue)
					{
						await context.SetThoughtColorAsync(thoughtId, parsedTextColor.Value, true);
						updatedProperties.Add($"foreground color to {textColor}");
						logger.Info(LogMessage.Create($"Updated foreground color to: {textColor}"));
					}
					else
					{
						return ToolResult.Error($"Invalid foreground color format: {textColor}. Use hex format like '#FFFFFF'");
					}
				}
			}

			// Reached for example when only thoughtId is given, or when every optional value was
			// blank or an unrecognised kind.
			if(updatedProperties.Count == 0)
				return ToolResult.Error("No properties provided to update");

			var updatesText = string.Join(", ", updatedProperties);
			logger.Info(LogMessage.Create($"Successfully updated thought '{thought.Name}': {updatesText}"));

			// thought.Name comes from the lookup made before the update, so after a rename
			// thoughtName and the message show the previous name.
			return ToolResult.Success(new
			{
				thoughtId = thoughtId.ToString(),
				thoughtName = thought.Name,
				updatedProperties = updatedProperties,
				message = $"Updated thought '{thought.Name}': {updatesText}"
			});
		}
		catch(Exception ex)
		{
			// Any exception, including one from a context call, becomes an error result carrying
			// only its message.
			logger.Error(LogMessage.Create($"Exception updating thought: {ex.Message}"));
			return ToolResult.Error($"Exception: {ex.Message}");
		}
	}

	/// <summary>
	/// Parse a color string in hex format (with or without #) to a Color
	/// </summary>
	private Color? ParseColor(string colorStr)
	{
		try
		{
			// Remove # if present
			if(string.IsNullOrWhiteSpace(colorStr))
				return null;

			// TrimStart removes every leading '#', so "##FF5733" parses the same as "FF5733".
			colorStr = colorStr.TrimStart('#');

			// Parse 6-digit hex (RGB)
			if(colorStr.Length == 6)
			{
				// Each pair is read as base-16, e.g. "FF5733" gives r=255, g=87, b=51.
				var r = Convert.ToInt32(colorStr.Substring(0, 2), 16);
				var g = Convert.ToInt32(colorStr.Substring(2, 2), 16);
				var b = Convert.ToInt32(colorStr.Substring(4, 2), 16);
				return Color.FromArgb(r, g, b);
			}
			// Parse 8-digit hex (ARGB)
			else if(colorStr.Length == 8)
			{
				// In eight digits alpha comes first, e.g. "80FF5733" gives a=128, then r=255,
				// g=87, b=51.
				var a = Convert.ToInt32(colorStr.Substring(0, 2), 16);
				var r = Convert.ToInt32(colorStr.Substring(2, 2), 16);
				var g = Convert.ToInt32(colorStr.Substring(4, 2), 16);
				var b = Convert.ToInt32(colorStr.Substring(6, 2), 16);
				return Color.FromArgb(a, r, g, b);
			}

			// Other lengths, such as the short form "FFF", are rejected, and the caller reports an
			// invalid format.
			return null;
		}
		catch
		{
			// Convert.ToInt32 throws on non-hex pairs such as "GG", and that exception is turned
			// into null here.
			return null;
		}
	}

	/// <summary>
	/// The logger is static, so every instance of the tool writes through the same named logger.
	/// </summary>
	private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsUpdateThoughtTool");
	#endregion
}
