namespace Keza.Model
{
	public enum LineHeading
	{
		/// <summary>
		/// Unknown is -1 so that it stays outside the range of heading levels.
		/// </summary>
		Unknown = -1, // For split marker lines, used as a placeholder, "---------"
		Normal = 0, // Not a heading, normal paragraph...
		H1 = 1,
		H2 = 2,
		H3 = 3,
		H4 = 4,
		H5 = 5,
		H6 = 6,
	}
}
