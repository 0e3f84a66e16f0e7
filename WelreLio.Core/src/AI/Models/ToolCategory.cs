namespace WelreLio.Core.AI.Models
{
	/// <summary>
	/// Kind of effect a tool has on brain data
	/// </summary>
	public enum ToolCategory
	{
		/// <summary>
		/// Explicit values keep stored or serialized numbers stable if members are reordered.
		/// </summary>
		Read = 0,
		Write = 1,
		Delete = 2
	}
}
