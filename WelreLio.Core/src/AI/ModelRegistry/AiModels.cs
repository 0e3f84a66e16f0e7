/*
 * Defines a fixed registry of model definitions as static properties, each built once, plus
 * lookups over them. GetById, GetByProvider and GetReasoningModels all scan AllModels, so a new
 * model is invisible to them until it is added there. Some entries set IsEnabled false, but no
 * lookup here filters on that flag.
 */
using System.Collections.Generic;
using System.Linq;

namespace WelreLio.Core.AI.ModelRegistry
{
	public static class AiModels
	{
		/// <summary>
		/// Anthropic entry with reasoning off and output capped at 8192 tokens; its capability
		/// block is identical to the other two Claude entries.
		/// </summary>
		public static AiModel ClaudeSonnet45 { get; } = new AiModel
		{
			IsEnabled = false,
			Id = "claude-sonnet-4-5",
			DisplayName = "Claude Sonnet 4.5",
			DisplayGroup = "Anthropic (Coming soon)",
			ProviderType = AiProviderType.Anthropic,
			Capabilities = new ModelCapabilities
			{
				SupportsReasoning = false,  // Explicitly disable reasoning for this model
				MaxOutputTokens = 8192,
				DefaultTemperature = 0.7,
				SupportsStreaming = true,
				SupportsTools = true
			}
		};

		/// <summary>
		/// Same capability block as ClaudeSonnet45; only the id and display name differ.
		/// </summary>
		public static AiModel ClaudeHaiku45 { get; } = new AiModel
		{
			IsEnabled = false,
			Id = "claude-haiku-4-5",
			DisplayName = "Claude Haiku 4.5",
			DisplayGroup = "Anthropic (Coming soon)",
			ProviderType = AiProviderType.Anthropic,
			Capabilities = new ModelCapabilities
			{
				SupportsReasoning = false,  // Explicitly disable reasoning for this model
				MaxOutputTokens = 8192,
				DefaultTemperature = 0.7,
				SupportsStreaming = true,
				SupportsTools = true
			}
		};

		public static AiModel ClaudeOpus41 { get; } = new AiModel
		{
			IsEnabled = false,
			Id = "claude-opus-4-1",
			DisplayName = "Claude Opus 4.1",
			DisplayGroup = "Anthropic (Coming soon)",
			ProviderType = AiProviderType.Anthropic,
			Capabilities = new ModelCapabilities
			{
				SupportsReasoning = false,  // Explicitly disable reasoning for this model
				MaxOutputTokens = 8192,
				DefaultTemperature = 0.7,
				SupportsStreaming = true,
				SupportsTools = true
			}
		};

		// OpenAI Responses API Models
		public static AiModel Gpt51 { get; } = new AiModel
		{
			Id = "gpt-5.1",
			DisplayName = "GPT-5.1",
			DisplayGroup = "OpenAI",
			ProviderType = AiProviderType.OpenAIResponses,
			Capabilities = new ModelCapabilities
			{
				SupportsReasoning = true,
				SupportedReasoningLevels = new[]
				{
					ReasoningEffortLevel.None,
					ReasoningEffortLevel.Low,
					ReasoningEffortLevel.Medium,
					ReasoningEffortLevel.High
				},
				DefaultReasoningLevel = ReasoningEffortLevel.None,
				DefaultTemperature = 1.0,
				SupportsStreaming = true,
				SupportsTools = true,
				SupportsWebSearch = true
			}
		};

		/// <summary>
		/// Disabled and hidden, yet still listed in AllModels, so GetById("gpt-5") still returns
		/// it.
		/// </summary>
		public static AiModel Gpt5 { get; } = new AiModel
		{
			IsEnabled = false,
			IsHidden = true,
			Id = "gpt-5",
			DisplayName = "GPT-5",
			DisplayGroup = "OpenAI",
			ProviderType = AiProviderType.OpenAIResponses,
			Capabilities = new ModelCapabilities
			{
				SupportsReasoning = true,
				// Note: GPT-5 does NOT support ReasoningEffortLevel.None
				SupportedReasoningLevels = new[]
				{
					ReasoningEffortLevel.Minimal,
					ReasoningEffortLevel.Low,
					ReasoningEffortLevel.Medium,
					ReasoningEffortLevel.High
				},
				DefaultReasoningLevel = ReasoningEffortLevel.Minimal,
				DefaultTemperature = 1.0,
				SupportsStreaming = true,
				SupportsTools = true,
				SupportsWebSearch = true
			}
		};

		/// <summary>
		/// Same reasoning levels and defaults as Gpt5, but IsEnabled and IsHidden are left unset.
		/// </summary>
		public static AiModel Gpt5Mini { get; } = new AiModel
		{
			Id = "gpt-5-mini",
			DisplayName = "GPT-5 Mini",
			DisplayGroup = "OpenAI",
			ProviderType = AiProviderType.OpenAIResponses,
			Capabilities = new ModelCapabilities
			{
				SupportsReasoning = true,
				// Note: GPT-5 Mini does NOT support ReasoningEffortLevel.None
				SupportedReasoningLevels = new[]
				{
					ReasoningEffortLevel.Minimal,
					ReasoningEffortLevel.Low,
					ReasoningEffortLevel.Medium,
					ReasoningEffortLevel.High
				},
				DefaultReasoningLevel = ReasoningEffortLevel.Minimal,
				DefaultTemperature = 1.0,
				SupportsStreaming = true,
				SupportsTools = true,
				SupportsWebSearch = true
			}
		};

		/// <summary>
		/// Capabilities match Gpt5Mini exactly; only the id and display name differ.
		/// </summary>
		public static AiModel Gpt5Nano { get; } = new AiModel
		{
			Id = "gpt-5-nano",
			DisplayName = "GPT-5 Nano",
			DisplayGroup = "OpenAI",
			ProviderType = AiProviderType.OpenAIResponses,
			Capabilities = new ModelCapabilities
			{
				SupportsReasoning = true,
				// Note: GPT-5 Nano does NOT support ReasoningEffortLevel.None
				SupportedReasoningLevels = new[]
				{
					ReasoningEffortLevel.Minimal,
					ReasoningEffortLevel.Low,
					ReasoningEffortLevel.Medium,
					ReasoningEffortLevel.High
				},
				DefaultReasoningLevel = ReasoningEffortLevel.Minimal,
				DefaultTemperature = 1.0,
				SupportsStreaming = true,
				SupportsTools = true,
				SupportsWebSearch = true
			}
		};

		/// <summary>
		/// Static initializers run in textual order, so this array must stay below the model
		/// properties; moved above them, it would hold nulls. Array order is the order every lookup
		/// returns.
		/// </summary>
		public static IReadOnlyList<AiModel> AllModels { get; } = new[]
		{
			ClaudeSonnet45,
			ClaudeHaiku45,
			ClaudeOpus41,
			Gpt51,
			Gpt5,
			Gpt5Mini,
			Gpt5Nano
		};

		/// <summary>
		/// Returns null for a null or empty id without scanning; otherwise the first entry whose Id
		/// equals it exactly, or null if none does.
		/// </summary>
		public static AiModel GetById(string id)
		{
			if (string.IsNullOrEmpty(id))
				return null;

			// String == is ordinal and case-sensitive: "gpt-5" returns Gpt5, while "GPT-5" returns
			// null.
			return AllModels.FirstOrDefault(m => m.Id == id);
		}

		public static IEnumerable<AiModel> GetByProvider(AiProviderType providerType)
		{
			// Lazily filtered; OpenAI and OpenRouter currently have no entries and yield an empty
			// sequence, while Anthropic yields the three Claude models.
			return AllModels.Where(m => m.ProviderType == providerType);
		}

		/// <summary>
		/// Gets all models that support reasoning
		/// </summary>
		public static IEnumerable<AiModel> GetReasoningModels()
		{
			// With the current entries this yields the four GPT models; every entry sets
			// Capabilities, which this filter dereferences.
			return AllModels.Where(m => m.Capabilities.SupportsReasoning);
		}

		/// <summary>
		/// Returns the same Gpt51 instance on every read, not a copy.
		/// </summary>
		public static AiModel DefaultModel => Gpt51;
	}
}
