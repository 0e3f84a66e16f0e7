using WelreLio.Core.AI.Models;
using WelreLio.Core.AI.ModelRegistry;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WelreLio.Core.AI.Providers
{
	/// <summary>
	/// Interface for AI provider implementations (Anthropic, OpenAI, etc.)
	/// Allows platform services to call AI APIs regardless of which provider is being used
	/// </summary>
	public interface IAiModelProvider
	{
		/// <summary>
		/// Send a message to the AI model and get a response (non-streaming)
		/// </summary>
		/// <param name="messages">Conversation history</param>
		/// <param name="tools">Available tools</param>
		/// <param name="options">Request options</param>
		/// <param name="cancellationToken">Cancellation token</param>
		/// <returns>AI response with content and tool calls</returns>
		Task<AiResponse> SendMessageAsync(
			List<AiMessage> messages,
			List<AiTool> tools,
			AiModelOptions options,
			AiRequestMetadata metadata = null,
			CancellationToken cancellationToken = default);

		/// <summary>
		/// Send a message to the AI model with streaming response (IAsyncEnumerable)
		/// </summary>
		/// <param name="messages">Conversation history</param>
		/// <param name="tools">Available tools</param>
		/// <param name="options">Request options</param>
		/// <param name="metadata">Optional request metadata</param>
		/// <param name="cancellationToken">Cancellation token</param>
		/// <returns>Async enumerable of stream events</returns>
		IAsyncEnumerable<AiStreamEvent> SendMessageStreamingAsync(
			List<AiMessage> messages,
			List<AiTool> tools,
			AiModelOptions options,
			AiRequestMetadata metadata = null,
			CancellationToken cancellationToken = default);

		/// <summary>
		/// Provider name for logging and debugging (e.g., "Anthropic", "OpenAI")
		/// </summary>
		string ProviderName { get; }
	}

	/// <summary>
	/// Factory for creating AI provider instances based on model selection
	/// </summary>
	public interface IAiModelProviderFactory
	{
		/// <summary>
		/// Get provider instance for the specified model
		/// </summary>
		/// <param name="model">Model definition from registry</param>
		/// <returns>Appropriate provider (AnthropicProvider or OpenAIResponsesProvider)</returns>
		IAiModelProvider GetProvider(AiModel model);

		/// <summary>
		/// Get provider instance by model ID string
		/// </summary>
		/// <param name="modelId">Model ID (e.g., "gpt-5.1", "gpt-5")</param>
		/// <returns>Appropriate provider instance</returns>
		IAiModelProvider GetProvider(string modelId);
	}
}
