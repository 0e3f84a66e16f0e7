namespace Keza
{
	/// <summary>
	/// Determines what the left and right arrow keys do at page breaks and section breaks.
	/// 
	/// NOTE: This is hidden to users, it is for power users, developers, software engineers to
	/// study atomic text edit behavior at section breaks and page breaks, etc.
	/// </summary>
	public enum DirectionPreference
	{
		None = 0, // Do nothing, simply like the old days.
		Left = 1, // Pull to the left
		Right = 2, // Pull to the right
	}
}
