/*
 * Enumerates provider streaming event kinds with explicit values 0 through 12, so reordering
 * members keeps every existing number unchanged.
 */
namespace WelreLio.Core.AI
{
	/// <summary>
	/// Provider-level streaming event types
	/// </summary>
	public enum AiStreamEventType
	{
		MessageStart = 0,
		ReasoningStart = 1,
		ReasoningDelta = 2,
		ReasoningComplete = 3,
		TextDelta = 4,
		ToolUseStart = 5,
		ToolInputDelta = 6,
		ToolUseComplete = 7,
		MessageComplete = 8,
		WebSearchStart = 9,
		WebSearchSearching = 10,
		WebSearchComplete = 11,
		Citation = 12
	}
}
