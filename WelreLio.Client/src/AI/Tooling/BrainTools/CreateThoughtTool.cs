/*
 * Provides a write tool, gated by confirmation, that creates a new thought linked to an existing
 * one and can give it an SVG icon from a stock icon folder. ExecuteAsync reads the JSON arguments
 * and falls back to the active thought and a child link when those arguments are absent or
 * unusable. It then asks the BrainContext to create the thought and only afterwards tries the icon
 * through SetStockIconAsync, so a failed icon changes the success message instead of failing the
 * call. The icon step needs the service provider passed in through SetServiceProvider first.
 * GetConfirmationDetailsHtmlAsync previews the same arguments as HTML, and GetSummaryHtml renders
 * the name and thoughtId fields that ExecuteAsync returns.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelreLio.Core.AI.Models;
using WelreLio.Core.Model;
using WelreLio.SkiaCommon;
using SkiaSharp;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

/// <summary>
/// Tool that creates a Thought in WelreLio with optional parent link and stock icon.
/// </summary>
public class CreateThoughtTool : IBrainTool, IServiceAwareBrainTool
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsCreateThoughtTool");
    /// <summary>
    /// Stays null until SetServiceProvider is called; while it is null, SetStockIconAsync returns
    /// "File path resolver not available" and the thought is still created without an icon.
    /// </summary>
    private IServiceProvider? _serviceProvider;

    public void SetServiceProvider(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }
    
    public string Name => "create_thought";
    public string DisplayName => "Create Thought";
    /// <summary>
    /// The model-facing text tells the model to look up icon paths first, because SetStockIconAsync
    /// only accepts a path that exists as an .svg file under the stock icons directory.
    /// </summary>
    public string Description => "Creates a thought with optional parent link and stock icon. Use search_stock_icons first to find icon paths.";
    public string DisplayDescription => "Create a new thought.";
    public bool RequiresConfirmation => true;
    
    // Status labels
    public string InProgressLabel => "Creating thought...";
    public string CompletedLabel => "Created thought";
    public string InProgressLabelPlural => "Creating thoughts...";
    public string CompletedLabelPlural => "Created thoughts";
    public string FailedLabel => "Failed to create thought";
    public string FailedLabelPlural => "Failed to create thoughts";
    public string BlockedLabel => "Access denied: Create thought";
    public string BlockedLabelPlural => "Access denied: Create thoughts";
    
    // Count variants for concurrency (Created 8 Thoughts)
    public string CompletedLabelWithCountFormat => "Created {0} thoughts";
    public string InProgressLabelWithCountFormat => "Creating {0} thoughts...";
    
    // UI Helpers
    public string FaIcon => "fa-lightbulb"; // Default icon for create_thought

    public bool SupportsSummaries => true;
    
    /// <summary>
    /// Builds one row per result object that has a non-empty "name", adding the "thoughtId" in
    /// brackets when present; items that are not JSON objects, or that lack a name, add nothing, so
    /// a list of such items yields an empty flex container rather than the "No details available"
    /// fallback.
    /// </summary>
    public string GetSummaryHtml(List<object> resultDataList)
    {
        if (resultDataList == null || !resultDataList.Any())
            return "<div class='text-vapp-text-dim'>No details available</div>";
        
        var sb = new StringBuilder();
        sb.Append("<div class='flex flex-col gap-1'>");
        
        foreach (var item in resultDataList)
        {
            if (item is JsonElement { ValueKind: JsonValueKind.Object } element)
            {
                var name = element.TryGetProperty("name", out var n) ? n.GetString() : "";
                var thoughtId = element.TryGetProperty("thoughtId", out var t) ? t.GetString() : "";
                
                if (!string.IsNullOrEmpty(name))
                {
                    sb.Append("<div class='flex items-center gap-2'>");
                    sb.Append("<i class='fa-solid fa-fw fa-lightbulb text-[0.65rem] text-vapp-text-dim'></i>");
                    // Names and IDs come from model and user input, so both are HTML-encoded
                    // before being placed in the markup.
                    sb.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(name)}</span>");
                    
                    if (!string.IsNullOrEmpty(thoughtId))
                    {
                        sb.Append($"<span class='text-vapp-text-dim text-[0.65rem] font-mono'>(ID: {WebUtility.HtmlEncode(thoughtId)})</span>");
                    }
                    
                    sb.Append("</div>");
                }
            }
        }
        
        sb.Append("</div>");
        
        return sb.ToString();
    }

    /// <summary>
    /// Previews only the arguments that are present; a link target that is missing, empty or not a
    /// GUID adds no "Link To" row, even though ExecuteAsync would then link to the active thought.
    /// </summary>
    public async Task<string> GetConfirmationDetailsHtmlAsync(JsonElement parameters, BrainContext context)
    {
        var html = new StringBuilder();
        html.Append("<div class='space-y-1 text-xs'>");
        
        if (parameters.TryGetProperty("name", out var nameProp))
        {
            html.Append("<div><span class='text-vapp-text-dim'>Name:</span> ");
            html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(nameProp.GetString())}</span></div>");
        }
        
        if (parameters.TryGetProperty("linkToThoughtId", out var targetProp))
        {
            string? linkId = targetProp.GetString();
            if (!string.IsNullOrEmpty(linkId) && Guid.TryParse(linkId, out var guid))
            {
                var targetThought = await context.GetThoughtAsync(guid);
                // When the lookup yields no name, shows at most the first 8 characters of the ID,
                // followed by "...", inside "Unknown (...)"; Math.Min keeps Substring in range for
                // IDs shorter than 8 characters.
                var targetName = targetThought?.Thought?.Name ?? $"Unknown ({linkId.Substring(0, Math.Min(8, linkId.Length))}...)";
                html.Append("<div><span class='text-vapp-text-dim'>Link To:</span> ");
                html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(targetName)}</span></div>");
            }
        }
        
        if (parameters.TryGetProperty("linkDirection", out var directionProp))
        {
            // This match is case-sensitive, so "Child" is shown exactly as given, while
            // ExecuteAsync lowercases the value first and treats it as a child link.
            var direction = directionProp.GetString() switch
            {
                "child" => "Child thought",
                "parent" => "Parent thought",
                "jump" => "Jump link",
                _ => directionProp.GetString()
            };
            html.Append("<div><span class='text-vapp-text-dim'>As:</span> ");
            html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(direction)}</span></div>");
        }
        
        if (parameters.TryGetProperty("activate", out var activateProp) && activateProp.GetBoolean())
        {
            html.Append("<div><span class='text-vapp-text-dim'>Navigate:</span> ");
            html.Append("<span class='font-medium text-vapp-text-primary'>Yes</span></div>");
        }
        
        if (parameters.TryGetProperty("stockIconPath", out var iconProp))
        {
            string? iconPath = iconProp.GetString();
            if (!string.IsNullOrEmpty(iconPath))
            {
                html.Append("<div><span class='text-vapp-text-dim'>Icon:</span> ");
                html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(iconPath)}</span></div>");
            }
        }
        
        html.Append("</div>");
        return html.ToString();
    }
    
    public ToolCategory Category => ToolCategory.Write;
    
    public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
    {
        type = "object",
        properties = new
        {
            name = new { type = "string", description = "Thought name" },
            linkToThoughtId = new { type = "string", description = "GUID of thought to link to" },
            linkDirection = new { type = "string", @enum = new[] { "child", "parent", "jump" }, description = "Link type: child, parent, or jump" },
            activate = new { type = "boolean", description = "Navigate to new thought" },
            stockIconPath = new { type = "string", description = "Stock icon path (e.g., 'Animals/dog', 'Business & Finance/briefcase-24'). Use search_stock_icons to find paths." }
        },
        required = new[] { "name" }
    }));
    
    public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
    {
        try
        {
            if (!parameters.TryGetProperty("name", out var nameProp))
            {
                return ToolResult.Error("Missing required parameter: name");
            }
            
            var name = nameProp.GetString();
            
            if (string.IsNullOrWhiteSpace(name))
            {
                return ToolResult.Error("Thought name cannot be empty");
            }
            
            // Determine target thought for linking
            var targetThoughtId = context.ActiveThoughtId;
            if (parameters.TryGetProperty("linkToThoughtId", out var targetProp))
            {
                var targetIdStr = targetProp.GetString();
                if (!string.IsNullOrEmpty(targetIdStr) && Guid.TryParse(targetIdStr, out var parsedId))
                {
                    targetThoughtId = parsedId;
                }
            }
            
            // Determine link relation type
            var linkDirection = LinkRelation.Child;
            if (parameters.TryGetProperty("linkDirection", out var directionProp))
            {
                var directionStr = directionProp.GetString()?.ToLowerInvariant();
                linkDirection = directionStr switch
                {
                    "child" => LinkRelation.Child,
                    "parent" => LinkRelation.Parent,
                    "jump" => LinkRelation.Jump,
                    _ => LinkRelation.Child
                };
            }
            
            // Check for activate flag
            var activate = false;
            if (parameters.TryGetProperty("activate", out var activateProp))
            {
                // GetBoolean throws when "activate" is not a JSON true or false, and the catch
                // block below turns that into an "Exception:" error result.
                activate = activateProp.GetBoolean();
            }
            
            logger.Info(LogMessage.Create($"Creating thought: '{name}', link direction: {linkDirection}"));
            
            var response = await context.CreateThoughtAsync(
                targetThoughtId,
                linkDirection,
                name,
                ThoughtKind.Normal,
                null,
                false,
                false,
                activate);
            
            // Creation counts as successful only when the response reports success and carries at
            // least one thought; only the first returned thought is used for the icon and the
            // result.
            if (response.IsSuccess() && response.Thoughts != null && response.Thoughts.Count > 0)
            {
                var thought = response.Thoughts[0];
                logger.Info(LogMessage.Create($"Successfully created thought: '{thought.Name}' (ID: {thought.Id})"));
                
                // Check for optional stock icon
                string? iconPath = null;
                bool iconSuccess = false;
                string? iconError = null;
                
                // The icon is attempted only after the thought exists, because SetStockIconAsync
                // needs its ID; a blank icon path skips the step, leaving iconSuccess false and
                // iconPath blank, so the message gets no icon suffix.
                if (parameters.TryGetProperty("stockIconPath", out var iconProp))
                {
                    iconPath = iconProp.GetString();
                    
                    if (!string.IsNullOrWhiteSpace(iconPath))
                    {
                        var iconResult = await SetStockIconAsync(thought.Id, iconPath, context);
                        iconSuccess = iconResult.Success;
                        iconError = iconResult.Error;
                        
                        if (iconSuccess)
                        {
                            logger.Info(LogMessage.Create($"Set icon '{iconPath}' on thought '{thought.Name}'"));
                        }
                        else
                        {
                            logger.Warn(LogMessage.Create($"Failed to set icon '{iconPath}' on thought '{thought.Name}': {iconError}"));
                        }
                    }
                }
                
                // For example, with name "Dogs" and a missing icon, the message becomes "Created
                // thought 'Dogs' (icon failed: Icon not found: '...')" while the result still
                // reports success.
                var message = $"Created thought '{thought.Name}'";
                if (iconSuccess)
                {
                    message += $" with icon '{iconPath}'";
                }
                else if (!string.IsNullOrEmpty(iconPath) && !iconSuccess)
                {
                    message += $" (icon failed: {iconError})";
                }
                
                // Property names here match what GetSummaryHtml reads ("name", "thoughtId");
                // stockIconPath is reported only when the icon was applied.
                return ToolResult.Success(new 
                {
                    thoughtId = thought.Id.ToString(),
                    name = thought.Name,
                    stockIconPath = iconSuccess ? iconPath : null,
                    iconSet = iconSuccess,
                    message = message
                });
            }
            else
            {
                // A response that failed without any listed errors, or succeeded without returning
                // a thought, is reported as "Unknown error creating thought".
                var error = response.HasErrors() ? string.Join(", ", response.Errors) : "Unknown error creating thought";
                logger.Warn(LogMessage.Create($"Failed to create thought: {error}"));
                return ToolResult.Error($"Failed to create thought: {error}");
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Exception creating thought: {ex.Message}"));
            return ToolResult.Error($"Exception: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Turns an icon path into an encoded image and hands it to the context; every failure,
    /// including exceptions, comes back as (false, reason), so the caller never has to catch
    /// anything here.
    /// </summary>
    private async Task<(bool Success, string? Error)> SetStockIconAsync(Guid thoughtId, string iconPath, BrainContext context)
    {
        try
        {
            iconPath = NormalizeIconPath(iconPath);
            
            var pathResolver = _serviceProvider?.GetService(typeof(ApplicationFilePathResolver)) as ApplicationFilePathResolver;
            if (pathResolver == null)
            {
                return (false, "File path resolver not available");
            }
            
            var stockIconsDir = pathResolver.ResolveStockIconsDir();
            
            var relativePath = iconPath;
            // Paths may be given with or without the extension: "Animals/dog" becomes
            // "Animals/dog.svg", and "Animals/dog.SVG" is kept as it is because the check ignores
            // case.
            if (!relativePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            {
                relativePath += ".svg";
            }
            
            var fullPath = Path.Combine(stockIconsDir, relativePath);
            
            if (!File.Exists(fullPath))
            {
                return (false, $"Icon not found: '{iconPath}'");
            }
            
            // The SVG is rasterized at 200 by 200, and a null bitmap is reported as a load failure
            // instead of being encoded.
            var bitmap = SvgLoader.Load(fullPath, 200, 200);
            
            if (bitmap == null)
            {
                return (false, $"Failed to load icon: '{iconPath}'");
            }
            
            using (bitmap)
            {
                var encodedData = SKImage.FromBitmap(bitmap).Encode();
                await using var stream = new MemoryStream();
                encodedData.SaveTo(stream);
                // The stream is rewound after writing so that SetThoughtIconAsync reads the
                // encoded image from its start rather than from the end.
                stream.Position = 0;
                
                await context.SetThoughtIconAsync(thoughtId, stream);
            }
            
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
    
    /// <summary>
    /// Replaces look-alike ampersand characters with a plain "&amp;" so that paths such as folder
    /// names containing "&amp;" match the file names on disk; null or empty input is returned
    /// unchanged.
    /// </summary>
    private string NormalizeIconPath(string iconPath)
    {
        if (string.IsNullOrEmpty(iconPath)) return iconPath;
        return iconPath
            .Replace("\u00026", "&")
            .Replace("＆", "&")
            .Replace("﹠", "&");
    }
}
