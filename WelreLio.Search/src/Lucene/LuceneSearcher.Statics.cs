using Lucene.Net.Search;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Index;
using HtmlAgilityPack;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Client;
using Lucene.Net.Documents;
using Lucene.Net.QueryParsers.Flexible.Standard;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Util;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using DocumentFormat.OpenXml.Packaging;
using Lucene.Net.Analysis;
using System.Text.Json;
using System.Xml.Serialization;
using WelreLio.Core.DataExchange;
using Lucene.Net.Support.Threading;
using Lucene.Net.Search.Spans;
using System.Runtime.CompilerServices;
using Lucene.Net.QueryParsers.Flexible.Core.Builders;
using Lucene.Net.QueryParsers.Flexible.Standard.Builders;
using Lucene.Net.QueryParsers.Flexible.Core.Util;
using Lucene.Net.QueryParsers.Flexible.Standard.Config;
using Lucene.Net.QueryParsers.Flexible.Core.Processors;
using Lucene.Net.QueryParsers.Flexible.Core;
using Lucene.Net.QueryParsers.Flexible.Standard.Parser;


namespace WelreLio.Search.Lucene
{
	/// <summary>
	/// Lucene-based implementation of <see cref="ISearcher"/> using <see cref="IndexWriter"/> and <see cref="IndexSearcher"/>
	/// to index and query thoughts and attachments stored in an Apache Lucene index on disk.
	/// </summary>
	public partial class LuceneSearcher : ISearcher, IAsyncDisposable
	{
		private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Search.Lucene.LuceneSearcher");
		/// <summary>
		/// Writer ids older than five minutes are treated as stale.
		/// </summary>
		private static readonly TimeSpan WRITER_ID_STALE_THRESHOLD = TimeSpan.FromMinutes(5);

		private static readonly HashSet<string> _englishStopWords = new HashSet<string>()
		{
			"a", "an", "and", "are", "as", "at", "be", "but", "by", "for", "if", "in", "into", "is", "it", "no", "not", "of", "on", "or",
			"such", "that", "the", "their", "then", "there", "these", "they", "this", "to", "was", "will", "with"
		};

		private static readonly HashSet<char> _luceneStartGroupingChars = new HashSet<char>() { '(', '{', '[' };
		private static readonly HashSet<char> _luceneEndGroupingChars = new HashSet<char>() { ')', '}', ']' };

		/// <summary>
		/// Matches the literal text "!FILTER-ID=" that prefixes filter placeholders inside a query
		/// string; the backslashes only escape characters for the regex.
		/// </summary>
		private static Regex _filterPlaceholderPrefixRegex = new Regex("\\!FILTER\\-ID=", RegexOptions.Compiled);
		/// <summary>
		/// Matches a GUID in 8-4-4-4-12 hex form, case-insensitive on the hex digits and without
		/// braces, anywhere in the input since it is unanchored.
		/// </summary>
		private static readonly Regex _guidRegex = new Regex("[a-fA-F\\d]{8}-(?:[a-fA-F\\d]{4}-){3}[a-fA-F\\d]{12}", RegexOptions.Compiled);

		private static readonly TimeSpan FORCE_INDEX_PRIOR_CANCELLATION_TIMEOUT = TimeSpan.FromSeconds(30);

		/// <summary>
		/// Filter prefixes that apply only to thoughts; compared case-insensitively, so "TagIds:"
		/// matches "tagids:".
		/// </summary>
		private static readonly HashSet<string> ThoughtOnlyFilterPrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"tagids:", "typeid:", "thoughtkind:", "linkkind:", "forgottendate:", "isorphan:", "isparentless:"
		};
		
		/// <summary>
		/// Test-only method to perform internal Lucene searches and return full documents.
		/// </summary>
		/// <param name="query">The Lucene query to execute</param>
		/// <returns>List of Lucene documents matching the query</returns>
		/// <remarks>
		/// This method is intended for testing purposes only and should not be used in production code.
		/// It provides access to the internal Lucene document structure for validation and debugging.
		/// </remarks>
		public List<global::Lucene.Net.Documents.Document> PerformInternalSearchForTesting(global::Lucene.Net.Search.Query query)
		{
			// The acquired searcher must be handed back through Release in the finally block even
			// when Search throws; otherwise the manager keeps the reader referenced and its files
			// cannot be closed or replaced on refresh.
			IndexSearcher searcher = _searcherManager.Acquire();
			try
			{
				// At most ATTACHMENT_BATCH_SIZE top-scoring hits are returned, so a query matching
				// more documents is silently truncated to that count.
				var topdocs = searcher.Search(query, ATTACHMENT_BATCH_SIZE);
				var hits = topdocs.ScoreDocs;
                logger.Debug(LogMessage.Create($"Internal search for query \"{query}\" completed with {hits.Length} hits."), 4500);

				if (hits.Length == 0)
				{
					return new List<global::Lucene.Net.Documents.Document>();
				}

				var foundAttachmentDocuments = new List<global::Lucene.Net.Documents.Document>();
				foreach (ScoreDoc scoreDoc in hits)
				{
					// Doc loads the stored fields only, so fields indexed without storing will be
					// absent from the returned documents.
					global::Lucene.Net.Documents.Document doc = searcher.Doc(scoreDoc.Doc);
					foundAttachmentDocuments.Add(doc);
				}

				return foundAttachmentDocuments;
			}
			finally
			{
				_searcherManager.Release(searcher);
			}
		}

		#region Helper Methods for Search Checks

		/// <summary>
		/// Checks if the attachment source is not indexed or is stale.
		/// </summary>
		private bool IsAttachmentSourceNotIndexedOrStale(IAttachmentSource attachmentSource)
		{
			// A null source yields false, meaning "nothing to reindex" rather than "stale", so
			// callers do not queue a rebuild for a missing source.
			return attachmentSource != null && !IsEntityCurrentInIndex(attachmentSource.Id, attachmentSource.ModificationDateTime.Ticks);
		}

		/// <summary>
		/// Checks if the attachment is not indexed or is stale.
		/// </summary>
		private bool IsAttachmentNotIndexedOrStale(Attachment attachment)
		{
			// Freshness is judged by the entity id plus the modification time in ticks; any change
			// to ModificationDateTime, even one tick, marks the entry stale.
			return !IsEntityCurrentInIndex(attachment.Id, attachment.ModificationDateTime.Ticks);
		}

		/// <summary>
		/// Checks if the calendar event is not indexed or is stale.
		/// </summary>
		private bool IsCalendarEventNotIndexedOrStale(CalendarEvent calendarEvent)
		{
			return !IsEntityCurrentInIndex(calendarEvent.Id, calendarEvent.ModificationDateTime.Ticks);
		}

		#endregion
	}
}
