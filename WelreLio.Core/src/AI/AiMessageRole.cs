namespace WelreLio.Core.AI
{
	/// <summary>
	/// Role of a message in a conversation
	/// </summary>
	public enum AiMessageRole
	{
		/// <summary>
		/// Explicit values keep persisted message roles stable.
		/// </summary>
		System = 0,
		User = 1,
		Assistant = 2,
		Tool = 3
	}
}
