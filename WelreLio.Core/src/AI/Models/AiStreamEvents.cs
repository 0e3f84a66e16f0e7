using System.Collections.Generic;
using WelreLio.Core.AI;
using WelreLio.Core.AI.ModelRegistry;

namespace WelreLio.Core.AI.Models
{
	/// <summary>
	/// Agent stream event types (higher-level than provider streaming events)
	/// </summary>
	public enum AgentStreamEventType
	{
		/// <summary>
		/// Member order gives the implicit values, so append new members at the end to keep stored
		/// or serialized numbers stable.
		/// </summary>
		IterationStart,
		ReasoningStart,
		ReasoningDelta,
		ReasoningComplete,
		TextDelta,
		ToolPreparing,
		ToolExecutionStart,
		ToolExecutionComplete,
		Complete,
		WebSearchStart,
		WebSearchSearching,
		WebSearchComplete,
		Citation
	}

	/// <summary>
	/// Platform-agnostic streaming event from agent
	/// </summary>
	public abstract class AgentStreamEvent
	{
		/// <summary>
		/// Set only by each subclass constructor; consumers switch on it instead of type checks, so
		/// a new subclass must assign its own value.
		/// </summary>
		public AgentStreamEventType EventType { get; set; }
	}

	/// <summary>
	/// Agent starting a new iteration
	/// </summary>
	public class AgentIterationStartEvent : AgentStreamEvent
	{
		public AgentIterationStartEvent()
		{
			EventType = AgentStreamEventType.IterationStart;
		}

		/// <summary>
		/// One-based or zero-based numbering is decided by the agent loop, not here; compare
		/// against MaxIterations accordingly.
		/// </summary>
		public int IterationNumber { get; set; }
		public int MaxIterations { get; set; }
	}

	/// <summary>
	/// AI reasoning chain-of-thought beginning (reasoning-capable models only)
	/// </summary>
	public class AgentReasoningStartEvent : AgentStreamEvent
	{
		public AgentReasoningStartEvent()
		{
			EventType = AgentStreamEventType.ReasoningStart;
		}
	}

	/// <summary>
	/// Incremental reasoning text delta
	/// </summary>
	public class AgentReasoningDeltaEvent : AgentStreamEvent
	{
		public AgentReasoningDeltaEvent()
		{
			EventType = AgentStreamEventType.ReasoningDelta;
		}

		/// <summary>
		/// A fragment to append to earlier deltas, not the full reasoning text so far.
		/// </summary>
		public string ReasoningDelta { get; set; }
	}

	/// <summary>
	/// AI reasoning chain-of-thought complete
	/// </summary>
	public class AgentReasoningCompleteEvent : AgentStreamEvent
	{
		public AgentReasoningCompleteEvent()
		{
			EventType = AgentStreamEventType.ReasoningComplete;
		}

		/// <summary>
		/// May hold a summary rather than the concatenated deltas.
		/// </summary>
		public string ReasoningSummary { get; set; }
	}

	/// <summary>
	/// Incremental text delta
	/// </summary>
	public class AgentTextDeltaEvent : AgentStreamEvent
	{
		public AgentTextDeltaEvent()
		{
			EventType = AgentStreamEventType.TextDelta;
		}

		/// <summary>
		/// A fragment to append in arrival order; the full reply is the concatenation.
		/// </summary>
		public string TextDelta { get; set; }
	}

	/// <summary>
	/// AI is preparing to execute a tool (streaming from provider)
	/// </summary>
	public class AgentToolPreparingEvent : AgentStreamEvent
	{
		public AgentToolPreparingEvent()
		{
			EventType = AgentStreamEventType.ToolPreparing;
		}

		/// <summary>
		/// Joins this event to the later execution start and complete events for the same call.
		/// </summary>
		public string ToolCallId { get; set; }
		public string ToolName { get; set; }
		/// <summary>
		/// Position of the tool call block within the provider message, used to keep concurrent
		/// calls apart.
		/// </summary>
		public int BlockIndex { get; set; }

		/// <summary>
		/// Client-resolved in-progress label (e.g., "Searching notes") to show while the tool runs
		/// </summary>
		public string InProgressLabel { get; set; }

		/// <summary>
		/// Client-resolved plural in-progress label (e.g., "Searching notes") used when multiple
		/// calls of this tool have been grouped into a single display pill. Null falls back to InProgressLabel.
		/// </summary>
		public string InProgressLabelPlural { get; set; }

		/// <summary>
		/// Client-resolved completion label (e.g., "Searched notes") for the pill when done
		/// </summary>
		public string CompletedLabel { get; set; }

		/// <summary>
		/// Client-resolved plural completion label (e.g., "Loaded attachments") used when multiple
		/// calls of this tool have been grouped into a single display pill. Null falls back to CompletedLabel.
		/// </summary>
		public string CompletedLabelPlural { get; set; }

		/// <summary>
		/// Client-resolved failure label (e.g., "Couldn't search notes") shown when the tool fails outright
		/// </summary>
		public string FailedLabel { get; set; }

		/// <summary>
		/// Client-resolved plural failure label used when multiple failed calls are grouped into one pill
		/// </summary>
		public string FailedLabelPlural { get; set; }

		/// <summary>
		/// Client-resolved blocked label (e.g., "Did not search notes") shown when the tool was intentionally
		/// skipped (e.g., empty query, invalid input) rather than attempted
		/// </summary>
		public string BlockedLabel { get; set; }

		/// <summary>
		/// Client-resolved plural blocked label used when multiple blocked calls are grouped into one pill
		/// </summary>
		public string BlockedLabelPlural { get; set; }

		/// <summary>
		/// Client-resolved Font Awesome icon class for this tool
		/// </summary>
		public string FaIcon { get; set; }

		/// <summary>
		/// Whether this tool displays results with a summary (empty string or no content)
		/// </summary>
		public bool SupportsSummaries { get; set; }
	}

	/// <summary>
	/// Backend is about to execute a tool
	/// </summary>
	public class AgentToolExecutionStartEvent : AgentStreamEvent
	{
		public AgentToolExecutionStartEvent()
		{
			EventType = AgentStreamEventType.ToolExecutionStart;
		}

		/// <summary>
		/// Matches ToolCallId from the earlier preparing event for this call.
		/// </summary>
		public string ToolCallId { get; set; }
		public string ToolName { get; set; }

		/// <summary>
		/// Client-resolved in-progress label (e.g., "Searching notes")
		/// </summary>
		public string InProgressLabel { get; set; }

		/// <summary>
		/// Human-readable parameter description (e.g., the search query). May be null.
		/// </summary>
		public string ParametersDescription { get; set; }
	}

	/// <summary>
	/// Backend finished executing a tool
	/// </summary>
	public class AgentToolExecutionCompleteEvent : AgentStreamEvent
	{
		public AgentToolExecutionCompleteEvent()
		{
			EventType = AgentStreamEventType.ToolExecutionComplete;
		}

		public string ToolCallId { get; set; }
		public string ToolName { get; set; }
		/// <summary>
		/// Both false with WasBlocked true means skipped; IsSuccess false alone means attempted and
		/// failed.
		/// </summary>
		public bool IsSuccess { get; set; }

		/// <summary>
		/// True when the tool was intentionally skipped by the agent (e.g., empty query, invalid input)
		/// rather than attempted and failed. Display-only classification.
		/// </summary>
		public bool WasBlocked { get; set; }

		/// <summary>
		/// Client-resolved completion label (e.g., "Searched notes")
		/// </summary>
		public string CompletedLabel { get; set; }

		/// <summary>
		/// Human-readable summary of results (e.g., "Found 5 notes"). May be null.
		/// </summary>
		public string ResultSummary { get; set; }

		/// <summary>
		/// Structured result payload for agent-side consumption (e.g., synthetic history pills).
		/// Kept separate from <see cref="ResultSummary"/> so the UI text contract stays simple and
		/// typed data can travel alongside the display string.
		/// </summary>
		public object ResultData { get; set; }
	}

	/// <summary>
	/// Response is complete
	/// </summary>
	public class AgentCompleteEvent : AgentStreamEvent
	{
		public AgentCompleteEvent()
		{
			EventType = AgentStreamEventType.Complete;
		}

		/// <summary>
		/// The Total counts cover the whole agent run, not one provider message.
		/// </summary>
		public int TotalIterations { get; set; }
		public int TotalToolCalls { get; set; }
		public AiUsage TotalUsage { get; set; }
		public string StopReason { get; set; }
		/// <summary>
		/// Full conversation including tool messages; callers replace their stored history with it.
		/// </summary>
		public List<AiMessage> UpdatedHistory { get; set; }
		public int MaxIterations { get; set; }

		/// <summary>
		/// Explains why the agent finished and any behavior the user might need to change.
		/// Present whenever the loop ended without the model cleanly concluding its turn
		/// (e.g., iteration cap hit, tools disabled after a failure).
		/// </summary>
		public string CompletionMessage { get; set; }

		/// <summary>
		/// Rate-limit/quota windows reported by the provider for this turn, or null when the provider
		/// doesn't surface any.
		/// </summary>
		public System.Collections.Generic.List<AiQuotaWindow> QuotaWindows { get; set; }

		/// <summary>
		/// Opaque per-provider state to carry into the next agent invocation in the same conversation.
		/// Null when the provider doesn't emit continuation state. Callers persist this on the
		/// conversation and pass it back via <see cref="AiRequestMetadata.ProviderContinuationState"/>
		/// on the next invocation.
		/// </summary>
		public AiProviderContinuationState ProviderContinuationState { get; set; }
	}

	/// <summary>
	/// OpenAI provider started searching the web
	/// </summary>
	public class AgentWebSearchStartEvent : AgentStreamEvent
	{
		public AgentWebSearchStartEvent()
		{
			EventType = AgentStreamEventType.WebSearchStart;
		}

		/// <summary>
		/// Provider item id that ties the start, searching and complete events of one search
		/// together.
		/// </summary>
		public string ItemId { get; set; }
	}

	/// <summary>
	/// OpenAI provider is actively searching the web
	/// </summary>
	public class AgentWebSearchSearchingEvent : AgentStreamEvent
	{
		public AgentWebSearchSearchingEvent()
		{
			EventType = AgentStreamEventType.WebSearchSearching;
		}

		public string ItemId { get; set; }
	}

	/// <summary>
	/// OpenAI provider completed web search
	/// </summary>
	public class AgentWebSearchCompleteEvent : AgentStreamEvent
	{
		public AgentWebSearchCompleteEvent()
		{
			EventType = AgentStreamEventType.WebSearchComplete;
		}

		public string ItemId { get; set; }
		/// <summary>
		/// False means the search item ended without results, so the pill should show failure.
		/// </summary>
		public bool IsSuccess { get; set; }
	}

	/// <summary>
	/// OpenAI provider added a citation (URL reference)
	/// </summary>
	public class AgentCitationEvent : AgentStreamEvent
	{
		public AgentCitationEvent()
		{
			EventType = AgentStreamEventType.Citation;
		}

		/// <summary>
		/// Citations can repeat across deltas, so consumers may need to dedupe by Url.
		/// </summary>
		public string Url { get; set; }
		public string Title { get; set; }
	}
}
