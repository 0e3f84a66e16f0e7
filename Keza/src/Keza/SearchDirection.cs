namespace Keza
{
    // PUB ENUM: Used by the search to determine next or previous item
	//
	public enum SearchDirection
	{
		/// <summary>
		/// The direction of a search step.
		/// </summary>
		Next,
		Previous,
	}
}
