namespace Keza
{
    /// <summary>
	/// Unused: { "Both", "BothHoldShift" }
	/// </summary>
	public enum ClickingLinksInNotesPreferences
    {
		/// <summary>
		/// Decides what a click on a link in a note does.
		/// </summary>
		MovesCursor = 0,
		FollowsLink = 1,
	}
}
