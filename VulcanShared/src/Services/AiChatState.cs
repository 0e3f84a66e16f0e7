using WelreLio.Core.AI;
using WelreLio.Core.AI.ModelRegistry;
using VulcanShared.Model;

namespace VulcanShared.Services;

/// <summary>
/// A display message combining the representation-layer AI message with UI-only tool summary data.
/// </summary>
public class AiChatDisplayMessage
{
	public AiMessage Message { get; set; } = null!;
	public List<AiChatContentItem> DisplayContent { get; set; } = new();

	/// <summary>Range of ConversationHistory entries this bubble stands for; -1 = not linked yet.</summary>
	public int HistoryStartIndex { get; set; } = -1;
	public int HistoryEndIndex { get; set; } = -1;
}

/// <summary>
/// Base class for abstract display items within an AI chat message.
/// </summary>
public abstract class AiChatContentItem;

/// <summary>
/// A text display item.
/// </summary>
public class AiChatTextContentItem : AiChatContentItem
{
	public string Text { get; set; } = null!;

	/// <summary>
	/// HTML-formatted version of the text (if different from Text).
	/// </summary>
	public string? Html { get; set; }
}

/// <summary>
/// A tool invocation display item with animation-state tracking.
/// </summary>
public class AiChatToolContentItem : AiChatContentItem
{
	public string ToolName { get; set; } = null!;

	/// <summary>The registry tool that produced this item.</summary>
	public WelreLio.Client.AI.Tooling.IBrainTool? Tool { get; set; }
	public string InProgressLabel { get; set; } = null!;
	public string? InProgressLabelPlural { get; set; }
	public string CompletedLabel { get; set; } = null!;
	public string? CompletedLabelPlural { get; set; }
	public string? FailedLabel { get; set; }
	public string? FailedLabelPlural { get; set; }
	public string? BlockedLabel { get; set; }
	public string? BlockedLabelPlural { get; set; }

	/// <summary>
	/// Format string used to render the completed header (e.g. "Retrieved {0} attribute trait information").
	/// Number formatting and inline markdown are applied by the UI layer.
	/// Falls back to CompletedLabel when not set.
	/// </summary>
	public string? CompletedLabelWithCountFormat { get; set; }

	/// <summary>
	/// Format string used to render the in-progress header (e.g. "Retrieving {0} attribute trait information").
	/// Falls back to InProgressLabel when not set.
	/// </summary>
	public string? InProgressLabelWithCountFormat { get; set; }

	/// <summary>
	/// Total number of calls for this tool item during this agentic loop.
	/// </summary>
	public int TotalCount { get; set; }

	/// <summary>
	/// Number of times this tool has completed during this agentic loop.
	/// </summary>
	public int CompletedCount { get; set; }

	/// <summary>
	/// True when all pending calls for this tool have finished executing.
	/// </summary>
	public bool IsComplete { get; set; }

	/// <summary>
	/// True when the most recently executed instance of this tool succeeded (only meaningful when IsComplete).
	/// </summary>
	public bool IsSuccess { get; set; }

	/// <summary>
	/// True when at least one instance of this tool was blocked by policy (only meaningful when IsComplete).
	/// </summary>
	public bool WasBlocked { get; set; }

	/// <summary>
	/// Brief result summary for the last call of this tool (only meaningful when IsComplete).
	/// </summary>
	public string? ResultSummary { get; set; }

	/// <summary>
	/// FontAwesome icon class for the most recently executed instance of this tool.
	/// </summary>
	public string? FaIcon { get; set; }

	/// <summary>
	/// Tool call IDs belonging to this aggregated item, used to match pending/complete updates from the controller.
	/// </summary>
	public List<string> ToolCallIds { get; set; } = [];

	/// <summary>
	/// Accumulated result data objects for each completed call of this tool.
	/// </summary>
	public List<object> ResultDataList { get; set; } = [];

	/// <summary>
	/// Whether this item is currently shown as expanded.
	/// Toggled by the user clicking the collapsed header.
	/// </summary>
	public bool IsExpanded { get; set; }

	/// <summary>
	/// Whether this tool produces result-derived text lines in expanded view.
	/// Tools that do not support summaries show only the collapsed header.
	/// </summary>
	public bool SupportsSummaries { get; set; }

	/// <summary>
	/// Description of the tool originator when a sub-agent issued this tool call.
	/// Null when the tool was issued by the main assistant.
	/// </summary>
	public string? ToolDisplayName { get; set; }
}

/// <summary>
/// A web search display item shown when the AI triggers a web search.
/// </summary>
public class AiChatWebSearchContentItem : AiChatContentItem
{
	public string? ItemId { get; set; }
	public AiChatWebSearchStatus Status { get; set; }
	public List<AiChatWebSearchCitation> Citations { get; set; } = [];
	public bool IsComplete { get; set; }

	/// <summary>
	/// True when the web search completed successfully.
	/// Only meaningful when IsComplete is true.
	/// </summary>
	public bool IsSuccess { get; set; } = true;

	/// <summary>
	/// Whether the detail panel is currently shown.
	/// Toggled by the user clicking the collapsed header.
	/// </summary>
	public bool IsExpanded { get; set; }
}

/// <summary>
/// A citation linking a passage in the AI response to a source URL.
/// </summary>
public class AiChatWebSearchCitation
{
	public string? Url { get; set; }
	public string? Title { get; set; }
}

/// <summary>
/// Scoped state container for the AI chat component.
/// Holds all mutable state produced by the agentic loop so that
/// it survives component destroy-and-recreate cycles (e.g. tab switching).
/// </summary>
public class AiChatState
{
	/// <summary>Accumulated conversation history for multi-turn context.</summary>
	public List<AiMessage> ConversationHistory { get; set; } = [];

	/// <summary>Rich display messages including tool summaries, streamed into the UI.</summary>
	public List<AiChatDisplayMessage> DisplayMessages { get; set; } = [];

	/// <summary>Current user input bound to the textarea.</summary>
	public string UserInput { get; set; } = string.Empty;

	/// <summary>Currently selected AI model.</summary>
	public AiModel SelectedModel { get; set; } = AiModels.DefaultModel;

	/// <summary>Non-fatal error message shown inline.</summary>
	public string ErrorMessage { get; set; } = string.Empty;

	/// <summary>Whether the input bar is shown centered.</summary>
	public bool IsInputBarCentered { get; set; } = true;

	/// <summary>Reasoning effort level for the AI model.</summary>
	public ReasoningEffortLevel ReasoningEffort { get; set; }

	/// <summary>Whether web search is enabled for the AI model (provider-level flag for models with web search capability).</summary>
	public bool WebSearchEnabled { get; set; }

	/// <summary>Database ID of the persisted conversation this state is tied to.
	/// Null until the user sends their first message or loads an existing conversation.</summary>
	public Guid? ConversationId { get; set; }

	/// <summary>Whether this conversation runs locally (no cloud persistence).</summary>
	public bool IsLocalConversation { get; set; }

	/// <summary>Provider-specific continuation state needed to resume a paused conversation.</summary>
	public WelreLio.Core.AI.AiProviderContinuationState? ProviderContinuationState { get; set; }

	/// <summary>Stop reason reported by the AI provider for the most recently completed turn.
	/// Read by the UI layer to restore provider-aware completion messages after cross-platform navigation.</summary>
	public string? LastStopReason { get; set; }

	/// <summary>Completion message for the most recently completed turn, kept so it can be
	/// restored after destroy-and-recreate cycles.</summary>
	public string? LastCompletionMessage { get; set; }

	/// <summary>Max-iterations value for the last completed turn. Set alongside LastCompletionMessage.</summary>
	public int LastMaxIterations { get; set; }

	/// <summary>Reasoning text from the final assistant response, captured from the stream callback.</summary>
	public string? LastCompletedReasoningText { get; set; }

	/// <summary>Whether the welcome screen has been hidden by the user for this session.</summary>
	public bool IsWelcomeScreenHidden { get; set; }

	/// <summary>Number of tools with side effects in the most recent response.
	/// Zero means no undoable actions were performed.</summary>
	public int AiUndoActionCount { get; set; }

	/// <summary>Whether the AI made any undo calls in the current session.</summary>
	public bool AiChangesUndone { get; set; }

	/// <summary>Whether the AI executed a tool with side effects (e.g. create/delete thought) in the current response.
	/// <c>false</c> for read-only/query responses.
	/// </summary>
	public bool AiExecutedWriteTools { get; set; }

	/// <summary>Brain undo-stack size captured at the start of the current response.
	/// Used by the undo handler to compute the number of undo steps.</summary>
	public int PreAiUndoStackSize { get; set; } = -1;

	/// <summary>Actual number of undo steps needed to fully undo the current response.</summary>
	public int ActualUndoSteps { get; set; }

	/// <summary>Queryable action IDs produced by the most recent response, in execution order (first to last).</summary>
	public List<Guid> AiUndoActionIds { get; set; } = [];

	/// <summary>Queryable action IDs available for redo, in LIFO order (most recently undone first).</summary>
	public List<Guid> AiRedoActionIds { get; set; } = [];

	/// <summary>Whether the AI's actions can be undone right now.
	/// Cleared to false if the user made external changes after the last AI action.</summary>
	public bool IsAiUndoCurrentlyAvailable { get; set; } = true;

	/// <summary>Human-readable message shown when the AI's undo availability is lost.</summary>
	public string? AiUndoUnavailableMessage { get; set; }

	// ─── MetaBrain undo tracking ─────────────────────────────────────────────

	/// <summary>MetaBrain undo-stack size captured at the start of the current response.
	/// Used by the undo handler to compute the number of undo steps.</summary>
	public int MetaBrainPreAiUndoStackSize { get; set; } = -1;

	/// <summary>Number of MetaBrain tools with side effects in the most recent response.
	/// Zero means no MetaBrain write tools ran.</summary>
	public int MetaBrainAiUndoActionCount { get; set; }

	/// <summary>MetaBrain queryable action IDs produced by the most recent response, in execution order.</summary>
	public List<Guid> MetaBrainAiUndoActionIds { get; set; } = [];

	/// <summary>MetaBrain queryable action IDs available for redo, in LIFO order.</summary>
	public List<Guid> MetaBrainAiRedoActionIds { get; set; } = [];

	/// <summary>Actual number of undo steps needed to fully undo the current MetaBrain response.</summary>
	public int MetaBrainActualUndoSteps { get; set; }

	/// <summary>ID of the MetaBrain tied to this conversation. Empty until one is set.</summary>
	public Guid MetaBrainId { get; set; } = Guid.Empty;

	/// <summary>Raw tool execution data for the most recent agentic run.
	/// Key is tool name; value is the list of result-data objects from each invocation (may be empty lists for failed/blocked calls).</summary>
	public Dictionary<string, List<object>> ToolResultData { get; set; } = [];

	/// <summary>Pending script for Vulcan's scripting utility to pick up after navigating to utilities/scripts.</summary>
	private AiScript? _pendingScript;

	/// <summary>Fires when PendingScript is set so subscribers can react if they're already subscribed.</summary>
	public event EventHandler? PendingScriptSet;

	/// <summary>
	/// The event fires only for non-null values. Setting null clears the script silently, and
	/// setting the same script again fires the event a second time.
	/// </summary>
	public AiScript? PendingScript
	{
		get => _pendingScript;
		set
		{
			_pendingScript = value;
			if (value is not null)
				PendingScriptSet?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>Tracks whether a streaming response is in progress so that state
	/// survives cross-platform navigation (e.g. tab switch) and re-entry.</summary>
	public bool IsStreaming { get; private set; }

	/// <summary>Fires when the streaming state changes so the UI can update (e.g. enable/disable send button).</summary>
	public event EventHandler? StreamingStateChanged;

	/// <summary>Marks whether a streaming response is currently active.</summary>
	public void SetStreaming(bool streaming)
	{
		// Returns early when the value is unchanged, so subscribers see only real transitions and
		// repeated calls do not cause extra renders.
		if (IsStreaming == streaming) return;

		IsStreaming = streaming;
		StreamingStateChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Whether the AI chat view is currently active (desktop panel or mobile standalone page).
	/// Response attention tracking is fully bypassed when this is true.
	/// Set by the view's lifecycle.</summary>
	public bool IsViewActive { get; private set; }

	/// <summary>Whether a response completed while this view was not active.
	/// Cleared when the view becomes active (user has seen it).</summary>
	public bool HasUnreadResponse { get; private set; }

	/// <summary>Tracks whether the AI has raised a question inline and is waiting for user input.
	/// When <see langword="true"/> and the response is complete, the done-state signals
	/// are suppressed since the AI expects a reply.</summary>
	public bool IsAwaitingUserInput { get; private set; }

	/// <summary>Marks whether the AI has raised a question and is waiting for a reply.
	/// Used to suppress done-state signals while an inline question is pending.
	/// Fires <see cref="StreamingStateChanged"/> so the UI can react immediately
	/// (e.g. updating the notification reason before <c>CompleteAiResponse</c>).</summary>
	public void SetAwaitingUserInput(bool awaiting)
	{
		// Shares StreamingStateChanged with the streaming flag, so one subscription covers every
		// change to a status indicator. Handlers have to re-read all the flags, because the event
		// carries no detail about what changed.
		if (IsAwaitingUserInput == awaiting) return;

		IsAwaitingUserInput = awaiting;
		StreamingStateChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Marks the view as active or inactive. Activating the view clears
	/// <see cref="HasUnreadResponse"/>. Fires <see cref="StreamingStateChanged"/> when
	/// either flag changed.</summary>
	public void SetViewActive(bool active)
	{
		// Both flags can change in one call, for example when activating the view clears an unread
		// response. The event fires at most once even then.
		var changed = false;
		if (IsViewActive != active)
		{
			IsViewActive = active;
			changed = true;
		}

		// Deactivating the view never sets HasUnreadResponse. Only MarkResponseAwaitingAttention
		// does that, and only while the view is inactive.
		if (active && HasUnreadResponse)
		{
			HasUnreadResponse = false;
			changed = true;
		}

		if (changed)
			StreamingStateChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Records that a response just completed while the view was not active.
	/// The flag stays set until the view becomes active again.</summary>
	public void MarkResponseAwaitingAttention()
	{
		// Does nothing while the view is active, or when an unread response is already flagged, so
		// a second response before the user looks fires no second event.
		if (IsViewActive || HasUnreadResponse)
			return;

		HasUnreadResponse = true;
		StreamingStateChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Clears all transient chat state: conversation history, display messages,
	/// per-session undo flags, in-flight undo tracking, and the user's typed input.
	/// Preserves the user's selected model, reasoning effort and web search setting.
	/// This is the single source of truth for the clear operation; callers invoke this and
	/// then fire their own UI events and re-render. Must not be called mid-streaming.</summary>
	public void Clear()
	{
		// None of these resets fire StreamingStateChanged. IsStreaming, IsAwaitingUserInput,
		// IsViewActive, HasUnreadResponse and PendingScript are all left as they were.
		ConversationHistory.Clear();
		DisplayMessages.Clear();
		ToolResultData.Clear();
		UserInput          = string.Empty;
		ErrorMessage       = string.Empty;
		LastStopReason               = null;
		LastCompletionMessage        = null;
		LastMaxIterations            = 0;
		LastCompletedReasoningText   = null;
		IsInputBarCentered           = true;
		IsWelcomeScreenHidden        = false;

		// Undo / redo flags
		AiUndoActionCount      = 0;
		AiChangesUndone        = false;
		AiExecutedWriteTools   = false;
		// -1 means no stack size has been captured yet. A real size is never negative, so this
		// value also marks that no response has started since the last clear.
		PreAiUndoStackSize     = -1;
		ActualUndoSteps        = 0;
		AiUndoActionIds.Clear();
		AiRedoActionIds.Clear();
		// Reset to true to match the property's initial value, so a cleared state looks the same
		// as a newly created one.
		IsAiUndoCurrentlyAvailable = true;
		AiUndoUnavailableMessage   = null;

		// MetaBrain undo state (cleared on chat clear, same as brain undo state)
		MetaBrainPreAiUndoStackSize = -1;
		MetaBrainAiUndoActionCount  = 0;
		MetaBrainAiUndoActionIds.Clear();
		MetaBrainAiRedoActionIds.Clear();
		MetaBrainActualUndoSteps    = 0;
		// Guid.Empty means no MetaBrain is tied to this conversation, matching the property's
		// initial value.
		MetaBrainId                 = Guid.Empty;

		// Conversation database ID -- cleared so the next send creates a new record
		ConversationId = null;
		IsLocalConversation = false;
		// Continuation state belongs to the old conversation. Keeping it would let the next turn
		// try to resume the previous conversation under a new ConversationId.
		ProviderContinuationState = null;
	}
}
