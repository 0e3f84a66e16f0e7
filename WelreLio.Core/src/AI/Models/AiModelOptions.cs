using WelreLio.Core.AI.ModelRegistry;

namespace WelreLio.Core.AI.Models
{
	/// <summary>
	/// Options for configuring a model request
	/// </summary>
	public class AiModelOptions
	{
		/// <summary>
		/// Full model definition from registry
		/// </summary>
		public AiModel Model { get; set; }

		/// <summary>
		/// Model ID string
		/// </summary>
		public string ModelId { get; set; }

		/// <summary>
		/// Maximum tokens to generate
		/// </summary>
		public int? MaxTokens { get; set; }

		/// <summary>
		/// Temperature for sampling (0.0 = deterministic, 1.0 = creative)
		/// </summary>
		public double Temperature { get; set; } = 1.0;

		/// <summary>
		/// Optional system prompt
		/// </summary>
		public string SystemPrompt { get; set; }

		/// <summary>
		/// Reasoning effort level (for reasoning-capable models)
		/// </summary>
		public ReasoningEffortLevel? ReasoningEffort { get; set; }

		/// <summary>
		/// Enable web search (OpenAI Responses API only)
		/// </summary>
		public bool EnableWebSearch { get; set; }
	}
}
