namespace WelreLio.Core.AI.ModelRegistry
{
	/// <summary>
	/// AI vendor API used to serve a model
	/// </summary>
	public enum AiProviderType
	{
		/// <summary>
		/// Explicit values keep persisted provider numbers stable.
		/// </summary>
		Anthropic = 0,
		OpenAI = 1,
		OpenAIResponses = 2,
		/// <summary>
		/// Models reached through OpenRouter's OpenAI-compatible API rather than their vendor's own.
		/// </summary>
		OpenRouter = 3
	}
}
