namespace WelreLio.Core.AI.ModelRegistry
{
	/// <summary>
	/// Reasoning effort requested from reasoning-capable models
	/// </summary>
	public enum ReasoningEffortLevel
	{
		/// <summary>
		/// None and Minimal differ: some GPT-5 models accept only Minimal as the lowest level.
		/// </summary>
		None = 0,
		Minimal = 1,
		Low = 2,
		Medium = 3,
		High = 4
	}
}
