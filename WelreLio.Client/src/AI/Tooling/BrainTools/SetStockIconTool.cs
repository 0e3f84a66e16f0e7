/*
 * Implements the set_stock_icon tool, which puts a bundled SVG stock icon on one thought. The host
 * must call SetServiceProvider first, because ExecuteAsync resolves the stock icon folder through
 * ApplicationFilePathResolver from that provider. ExecuteAsync validates the GUID and icon path,
 * normalizes ampersand variants, and appends ".svg" when missing. It then loads the file at 200 by
 * 200, encodes it to PNG in memory and passes the stream to the context. Its success payload holds
 * thoughtName and iconPath, the same keys GetSummaryHtml reads back.
 * GetConfirmationDetailsHtmlAsync previews the same two parameters before the call runs.
 */
using System.Text;
using System.Text.Json;
using System.Linq;
using WelreLio.Core.AI.Models;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using SkiaSharp;
using System.Net;
using WelreLio.SkiaCommon;

namespace WelreLio.Client.AI.Tooling.BrainTools
{
    /// <summary>
    /// AI tool for setting a stock icon on a thought
    /// </summary>
    public class SetStockIconTool : IBrainTool, IServiceAwareBrainTool
    {
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainTools.SetStockIconTool");

        /// <summary>
        /// Stays null until SetServiceProvider runs; while it is null, ExecuteAsync returns "File
        /// path resolver not available" rather than throwing.
        /// </summary>
        private IServiceProvider? _serviceProvider;

        public string Name => "set_stock_icon";
        public string DisplayName => "Set Stock Icon";
        /// <summary>
        /// The 'Category/name' format described here is resolved relative to the stock icons
        /// directory, with ".svg" added by ExecuteAsync when absent.
        /// </summary>
        public string Description => "Set a stock icon on a thought. Use search_stock_icons first to find available icons. The iconPath should be in format 'Category/name' (e.g., 'Animals/dog', 'Business & Finance/briefcase-24').";
        public string DisplayDescription => "Set a stock icon on a thought.";
        /// <summary>
        /// Because confirmation is required, GetConfirmationDetailsHtmlAsync supplies the HTML that
        /// describes the pending change.
        /// </summary>
        public bool RequiresConfirmation => true;
        public string InProgressLabel => "Setting icon...";
        public string CompletedLabel => "Set icon";
        public string InProgressLabelPlural => "Setting icons...";
        public string CompletedLabelPlural => "Set icons";
        public string FailedLabel => "Failed to set icon";
        public string FailedLabelPlural => "Failed to set icons";
        public string BlockedLabel => "Access denied: Set icon";
        public string BlockedLabelPlural => "Access denied: Set icons";
        public string CompletedLabelWithCountFormat => "Set {0} icons";
        public string InProgressLabelWithCountFormat => "Setting {0} icons...";
        public string FaIcon => "fa-image";
        public ToolCategory Category => ToolCategory.Write;
        public bool SupportsSummaries => true;

        public void SetServiceProvider(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Each row is added only when its parameter is present, so a call with neither parameter
        /// yields just the empty wrapper div. Every value is passed through WebUtility.HtmlEncode
        /// before it goes into the markup.
        /// </summary>
        public async Task<string?> GetConfirmationDetailsHtmlAsync(JsonElement parameters, BrainContext context)
        {
            var html = new StringBuilder();
            html.Append("<div class='space-y-1 text-xs'>");

            if (parameters.TryGetProperty("thoughtId", out var thoughtIdProp))
            {
                var thoughtIdStr = thoughtIdProp.GetString();
                // An empty or non-GUID thoughtId leaves out the Thought row entirely instead of
                // showing an error.
                if (!string.IsNullOrEmpty(thoughtIdStr) && Guid.TryParse(thoughtIdStr, out var thoughtId))
                {
                    var thought = await context.GetThoughtAsync(thoughtId, false);
                    // When the thought cannot be fetched, it falls back to the first eight
                    // characters of the id, e.g. "Unknown (3f2a9c1d...)". Math.Min keeps Substring
                    // from throwing on shorter strings.
                    var thoughtName = thought?.Thought?.Name ?? "Unknown (" + thoughtIdStr.Substring(0, Math.Min(8, thoughtIdStr.Length)) + "...)";
                    html.Append("<div><span class='text-vapp-text-dim'>Thought:</span> ");
                    html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(thoughtName)}</span></div>");
                }
            }

            if (parameters.TryGetProperty("iconPath", out var iconPathProp))
            {
                var iconPath = iconPathProp.GetString();
                html.Append("<div><span class='text-vapp-text-dim'>Icon:</span> ");
                html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(iconPath)}</span></div>");
            }

            html.Append("</div>");
            return html.ToString();
        }

        /// <summary>
        /// The schema is serialized and parsed again on every get, so each read returns a new
        /// JsonDocument.
        /// </summary>
        public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            type = "object",
            properties = new
            {
                thoughtId = new { type = "string", description = "GUID of the thought to set the icon on" },
                iconPath = new { type = "string", description = "Path to the stock icon (e.g., 'Animals/dog', 'Business & Finance/briefcase-24')" }
            },
            required = new[] { "thoughtId", "iconPath" }
        }));

        public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
        {
            // Every failure path, including exceptions from JsonElement.GetString on non-string
            // values, ends as a ToolResult.Error rather than an exception reaching the caller.
            try
            {
                // Parse thoughtId
                if (!parameters.TryGetProperty("thoughtId", out var thoughtIdProp))
                {
                    return ToolResult.Error("Missing required parameter: thoughtId");
                }

                var thoughtIdStr = thoughtIdProp.GetString();
                // Whitespace-only and non-GUID strings are rejected together with one message.
                if (string.IsNullOrWhiteSpace(thoughtIdStr) || !Guid.TryParse(thoughtIdStr, out var thoughtId))
                {
                    return ToolResult.Error("Invalid thoughtId - must be a valid GUID");
                }

                // Parse iconPath
                if (!parameters.TryGetProperty("iconPath", out var iconPathProp))
                {
                    return ToolResult.Error("Missing required parameter: iconPath");
                }

                var iconPath = iconPathProp.GetString();
                if (string.IsNullOrWhiteSpace(iconPath))
                {
                    return ToolResult.Error("iconPath cannot be empty");
                }

                // Normalize the icon path (simple encoding fix for & characters)
                iconPath = NormalizeIconPath(iconPath);

                logger.Info(LogMessage.Create($"Setting stock icon on thought {thoughtId}: {iconPath}"));

                // Get the ApplicationFilePathResolver
                var filePathResolver = _serviceProvider?.GetService(typeof(ApplicationFilePathResolver)) as ApplicationFilePathResolver;
                if (filePathResolver == null)
                {
                    return ToolResult.Error("File path resolver not available");
                }

                // Get the stock icons directory
                var stockIconsDir = filePathResolver.ResolveStockIconsDir();
                
                // Build the icon file path - iconPath is like "Category/name" (e.g., "Business & Finance/briefcase-24")
                var relativePath = iconPath;
                // The check ignores case, so "Animals/dog" becomes "Animals/dog.svg" while
                // "Animals/dog.SVG" stays as given.
                if (!relativePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                {
                    relativePath += ".svg";
                }
                var fullIconPath = Path.Combine(stockIconsDir, relativePath);

                // A missing file is logged with its full path, but the error returned to the model
                // shows only the relative iconPath and points it to search_stock_icons.
                if (!File.Exists(fullIconPath))
                {
                    logger.Warn(LogMessage.Create($"Stock icon file not found: {fullIconPath}"));
                    return ToolResult.Error($"Stock icon not found: '{iconPath}'. Use search_stock_icons to find valid icon paths.");
                }

                // Load the SVG as a bitmap using SvgLoader
                var bitmap = SvgLoader.Load(fullIconPath, 200, 200);

                if (bitmap == null)
                {
                    return ToolResult.Error($"Failed to load icon: '{iconPath}'");
                }

                // Convert bitmap to PNG stream
                using (bitmap)
                {
                    // SKImage.Encode with no arguments produces PNG data, matching the conversion
                    // the comment above describes.
                    var data = SKImage.FromBitmap(bitmap).Encode();
                    await using var stream = new MemoryStream();
                    data.SaveTo(stream);
                    // The stream is rewound after writing so SetThoughtIconAsync reads the image
                    // from its first byte.
                    stream.Position = 0;

                    // Set the icon using the context method
                    await context.SetThoughtIconAsync(thoughtId, stream);
                }

                // Get the thought name for the result
                var thoughtResponse = await context.GetThoughtAsync(thoughtId, false);
                // If the thought cannot be fetched, the GUID string takes the place of the name.
                var thoughtNameResult = thoughtResponse?.Thought?.Name ?? thoughtId.ToString();

                logger.Info(LogMessage.Create($"Successfully set icon '{iconPath}' on thought '{thoughtNameResult}'"));

                return ToolResult.Success(new
                {
                    thoughtId = thoughtId.ToString(),
                    thoughtName = thoughtNameResult,
                    iconPath = iconPath,
                    summary = $"Set icon '{iconPath}' on thought '{thoughtNameResult}'"
                });
            }
            catch (Exception ex)
            {
                // Only the exception message is logged and returned; the stack trace is not kept.
                logger.Error(LogMessage.Create($"Exception setting stock icon: {ex.Message}"));
                return ToolResult.Error($"Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// This reads the thoughtName and iconPath keys that ExecuteAsync puts in its success
        /// payload. Entries that are not JSON objects, or that have no thoughtName, add no row. A
        /// null or empty list returns a "No details available" placeholder.
        /// </summary>
        public string? GetSummaryHtml(List<object> resultDataList)
        {
            if (resultDataList == null || !resultDataList.Any())
            {
                return "<div class='text-vapp-text-dim'>No details available</div>";
            }

            var html = new StringBuilder();
            html.Append("<div class='flex flex-col gap-1'>");

            foreach (var raw in resultDataList)
            {
                if (raw is JsonElement je && je.ValueKind == JsonValueKind.Object)
                {
                    var thoughtName = je.TryGetProperty("thoughtName", out var nProp) ? nProp.GetString() : "";
                    var iconPath = je.TryGetProperty("iconPath", out var iProp) ? iProp.GetString() : "";

                    if (!string.IsNullOrEmpty(thoughtName))
                    {
                        html.Append("<div class='flex items-center gap-2'>");
                        html.Append("<i class='fa-solid fa-fw fa-image text-[0.65rem] text-vapp-text-dim'></i>");
                        html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(thoughtName)}</span>");
                        // The icon path is shown only as an extra span after the thought name; a
                        // row is never made from the icon path alone.
                        if (!string.IsNullOrEmpty(iconPath))
                        {
                            html.Append($"<span class='text-vapp-text-dim text-[0.65rem]'>← {WebUtility.HtmlEncode(iconPath)}</span>");
                        }
                        html.Append("</div>");
                    }
                }
            }

            html.Append("</div>");
            return html.ToString();
        }

        /// <summary>
        /// Simple icon path normalization - fixes the & encoding issue
        /// </summary>
        private string NormalizeIconPath(string iconPath)
        {
            // A null or empty path is returned unchanged before any Replace is attempted.
            if (string.IsNullOrEmpty(iconPath))
                return iconPath;
            
            // Full-width and small-form ampersands become ASCII '&', so a path such as "Business ＆
            // Finance/briefcase-24" matches the "Business & Finance" folder name.
            return iconPath
                .Replace("\u00026", "&")
                .Replace("＆", "&")   // Full-width ampersand to halfwidth
                .Replace("﹠", "&");  // Small form ampersand to halfwidth
        }
    }
}
