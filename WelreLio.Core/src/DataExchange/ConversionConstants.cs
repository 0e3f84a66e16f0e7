namespace WelreLio.Core.DataExchange
{
	/// <summary>
	/// Constants used by both conversion and import that don't belong to a specific class
	/// </summary>
	public static class ConversionConstants
	{
		/// <summary>
		/// Shared by conversion and import, so both sides must read and write the same file name.
		/// </summary>
		public const string ThoughtsGuidMapFileName = "ImportGuidMapThoughts.txt";
		public const string LinksGuidMapFileName = "ImportGuidMapLinks.txt";
	}
}
