/*
 * Describes a named web search by a URL template and supplies a static default list of twelve
 * entries. Every default Url contains PLACEHOLDER_STRING exactly once, inside its query string or
 * path.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WelreLio.Client
{
	public class SearchEngineInfo
	{
		public const string PLACEHOLDER_STRING = "TARGETSTRING";

		/// <summary>
		/// Only the reference is readonly. The list and its entries are mutable and shared by every
		/// caller, so changing them changes the defaults everywhere.
		/// </summary>
		public static readonly List<SearchEngineInfo> DEFAULT_ENGINES = new()
		{
			new SearchEngineInfo("Google", "http://www.google.com/search?q=" + PLACEHOLDER_STRING),
			new SearchEngineInfo("Bing", "http://www.bing.com/search?q=" + PLACEHOLDER_STRING),
			new SearchEngineInfo("DuckDuckGo", "https://duckduckgo.com/?q=" + PLACEHOLDER_STRING),
			new SearchEngineInfo("Images - Google", "https://www.google.com/search?q=" + PLACEHOLDER_STRING + "&safe=off&source=lnms&tbm=isch&sa=X"),
			new SearchEngineInfo("Images - Bing", "http://www.bing.com/images/search?q=" + PLACEHOLDER_STRING),
			new SearchEngineInfo("Twitter", "https://twitter.com/search?q=" + PLACEHOLDER_STRING),
			new SearchEngineInfo("YouTube", "https://www.youtube.com/results?search_query=" + PLACEHOLDER_STRING),
			new SearchEngineInfo("Vimeo", "http://vimeo.com/search?q=" + PLACEHOLDER_STRING),
			new SearchEngineInfo("Amazon", "http://www.amazon.com/s?field-keywords=" + PLACEHOLDER_STRING),
			new SearchEngineInfo("eBay", "http://search.ebay.com/search/search.dll?satitle=" + PLACEHOLDER_STRING),
			new SearchEngineInfo("Yahoo", "http://search.yahoo.com/search?p=" + PLACEHOLDER_STRING),
			new SearchEngineInfo("Wikipedia", "http://en.wikipedia.org/wiki/Special:Search/" + PLACEHOLDER_STRING),
		};

		public SearchEngineInfo(string name, string url)
		{
			Name = name;
			Url = url;
		}

		/// <summary>
		/// Explicit JsonProperty names keep the serialized keys fixed as Name and Url, even if the
		/// properties are renamed.
		/// </summary>
		[JsonProperty("Name")]
		public string Name { get; set; }

		[JsonProperty("Url")]
		public string Url { get; set; }

	}
}
