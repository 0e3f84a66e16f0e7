/*
 * Holds English labels for the clipboard and spelling menu commands as static strings.
 */
using System.Collections.Generic;

namespace Keza.Core
{
	public static class Localization
	{
		/// <summary>
		/// These are plain static fields, not constants, so code can replace them at run time.
		/// </summary>
		public static string Copy = "Copy";
		public static string Cut = "Cut";
		public static string Paste = "Paste";
		public static string IgnoreAll = "Ignore All";
		public static string AddToDictionary = "Add to Dictionary";
		public static string NoSuggestions = "(No Spelling Suggestions)";
	}
}
