namespace Keza
{
	/// <summary>
	/// Records who caused an edit.
	/// </summary>
	public enum ActionSource
	{
		User = 1, // The user did this through the UI
		Undo = 2, // Undo feature
		Redo = 3, // Redo feature
		Auto = 4, // LiveAssist like spell correction
		System = 5, // Inside LiveAssist callbacks...
		Automation = 6, // If the user did this through a plugin
	}
}
