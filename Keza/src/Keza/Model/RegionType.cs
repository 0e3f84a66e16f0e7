namespace Keza.Model
{
    /// <summary>
	/// When we evaluate a line to see if it is one of these types a change of that type
	/// always regenerates the whole document.
	/// </summary>
	public enum RegionType
	{
		/// <summary>
		/// A change to a line of any of these types regenerates the whole document.
		/// </summary>
		Heading, // All lines of all levels...
		Code, // Primary and additional markdown code lines
		OrderedList, // 1. , 11. , 2.  , a. , aa. ,   I.  , i.  , 
		Table, // | Both ||||| and --------- formats
		Macro,
	}
}
