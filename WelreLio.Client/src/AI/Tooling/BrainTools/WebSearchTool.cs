namespace WelreLio.Client.AI.Tooling.BrainTools;

using System.Text.Json;
using Core.AI.Models;

/// <summary>
/// Virtual tool for web search functionality.
/// This tool is never actually executed - web search is handled internally by the AI Agent
/// before tool calls are even analyzed. The agent includes this tool in the available tools
/// passed to the AI provider, but the searches are pre-fetched.
/// </summary>
public class WebSearchTool : IBrainTool
{
	/// <inheritdoc />
	public string Name => "web_search";

	/// <inheritdoc />
	public string DisplayName => "Web Search";

	/// <inheritdoc />
	public string Description => "Search the internet for information.";

	/// <inheritdoc />
	public bool RequiresConfirmation => false;

	/// <inheritdoc />
	public ToolCategory Category => ToolCategory.Read;

	/// <inheritdoc />
	public string InProgressLabel => "Searching the web...";

	/// <inheritdoc />
	public string CompletedLabel => "Searched the web";

	/// <inheritdoc />
	public string InProgressLabelPlural => "Searching the web...";

	/// <inheritdoc />
	public string CompletedLabelPlural => "Searched the web";

	/// <inheritdoc />
	public string FailedLabel => "Web search failed";

	/// <inheritdoc />
	public string FailedLabelPlural => "Web searches failed";

	/// <inheritdoc />
	public string BlockedLabel => "Web search blocked";

	/// <inheritdoc />
	public string BlockedLabelPlural => "Web searches blocked";

	/// <inheritdoc />
	public string FaIcon => "fa-globe";

	/// <summary>
	/// Virtual tool flag - this tool never gets executed
	/// </summary>
	public bool IsVirtual => true;

	/// <summary>
	/// Get the input schema for web_search tool (empty - follows web_fetch pattern)
	/// Provider needs this to know the tool exists, but no parameters needed
	/// </summary>
	public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
	{
		type = "object",
		properties = new { },
		required = Array.Empty<string>()
	}));

	/// <summary>
	/// This method should NEVER be called - web search is virtual and handled before execution
	/// </summary>
	public Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
	{
		// Throwing rather than returning an error makes any call that reaches here fail loudly
		// instead of reporting an empty search.
		throw new NotSupportedException("WebSearchTool is a virtual tool and cannot be executed directly. Web search is handled internally by the AI Agent.");
	}
}
