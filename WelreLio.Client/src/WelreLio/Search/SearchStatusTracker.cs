/*
 * Judges whether search is working from a run of failed searches, and once failures pile up it
 * fires a test search and reports what to do next. LogSearchFailed counts failures,
 * LogSearchCompleted resets the count, and at the threshold a test search starts and its time is
 * recorded. SearchRequestReceived records that the request arrived. CurrentStatus and Message read
 * this state to give a status and a readable report.
 */
using Humanizer;
using WelreLio.Core.Model;
using WelreLio.Sys;


namespace WelreLio.Search
{

	public class SearchResultsAndInfo
	{
		public List<Core.SearchResult> SearchResults { get; private set; }

		public List<string> SearchInfo { get; private set; }

		public SearchResultsAndInfo(List<Core.SearchResult> searchResults, List<string> searchInfo)
		{
			this.SearchResults = searchResults;
			this.SearchInfo = searchInfo;
		}
	}

	public class SearchStatusTracker
	{
		public enum Status
		{
			Working,
			PossiblyWorking,
			NotWorking
		}

		private static int CONSEC_ERROR_COUNT_THRESHOLD = 30;
		private static int MINUTES_BETWEEN_TEST_SEARCHES = 2;
		private static int MINUTES_TO_RECEIVE_REQUEST = 5;

		private readonly ISearcher _searcher;

		private Guid _testSearchRequestUserId;

		private DateTime _testSearchRequestDateTime;

		private bool _wasTestSearchRequestReceived;

		/// <summary>
		/// The field starts at DateTime.MinValue, so this stays false and the elapsed time stays
		/// huge until the first test search is sent.
		/// </summary>
		private bool TestRequestMade => _testSearchRequestDateTime > DateTime.MinValue;

		private TimeSpan TimeSinceTestRequest => DateTime.UtcNow - _testSearchRequestDateTime;

		private bool RequestShouldHaveBeenReceived => TimeSinceTestRequest > TimeSpan.FromMinutes(MINUTES_TO_RECEIVE_REQUEST);

		/// <summary>
		/// Time left in the five-minute window, so a test sent 1.5 minutes ago gives "3.5 minutes".
		/// </summary>
		private string WaitTime => $"{(TimeSpan.FromMinutes(MINUTES_TO_RECEIVE_REQUEST) - TimeSinceTestRequest).TotalMinutes:N1} minutes";

		private string RecommendedAction
		{
			get
			{
				if (_wasTestSearchRequestReceived)
				{
					return "Restart Vulcan. Then, if issue is not resolved, terminate search server (if possible) and restart search server.";
				}
				else if (RequestShouldHaveBeenReceived)
				{
					return "Terminate search server (if possible) and restart search server.";
				}
				else
				{
					return "Wait " + this.WaitTime + " and refresh this page.";
				}
			}
		}

		public int ConsecutiveSearchErrorCount { get; private set; }

		/// <summary>
		/// With the threshold of 30, a count of 0 is Working, 1 to 29 is PossiblyWorking, and 30 or
		/// more is NotWorking.
		/// </summary>
		public Status CurrentStatus => true switch
		{
			_ when ConsecutiveSearchErrorCount < CONSEC_ERROR_COUNT_THRESHOLD && ConsecutiveSearchErrorCount <= 0 => Status.Working,
			_ when ConsecutiveSearchErrorCount < CONSEC_ERROR_COUNT_THRESHOLD && ConsecutiveSearchErrorCount > 0 => Status.PossiblyWorking,
			_ => Status.NotWorking
		};

		public string Message
		{
			get
			{
				var message = new System.Text.StringBuilder();
				message.Append(CurrentStatus.ToString().Humanize(LetterCasing.Sentence));
				if (CurrentStatus == Status.Working)
				{
					return message.ToString();
				}

				// Working stops at the status word, PossiblyWorking adds the test request details,
				// and only NotWorking also adds the recommended action.
				message.Append("\n");
				message.Append($"Search requests from Vulcan were {(_wasTestSearchRequestReceived ? "" : "NOT ")}received.\n");
				if (TestRequestMade)
				{
					message.Append($"Test request was made {TimeSinceTestRequest.TotalMinutes:N1} minutes ago at {_testSearchRequestDateTime}.\n");
				}
				else
				{
					message.Append("Test request has not been sent.\n");
				}

				if (CurrentStatus == Status.PossiblyWorking)
				{
					return message.ToString();
				}

				message.Append($"Recommended Action: {RecommendedAction}");
				return message.ToString();
			}
		}

		public SearchStatusTracker(ISearcher searcher)
		{
			this._searcher = searcher;
		}

		public void SearchRequestReceived()
		{
			_wasTestSearchRequestReceived = true;
		}

		public void LogSearchCompleted()
		{
			ConsecutiveSearchErrorCount = 0;
		}

		public void LogSearchFailed()
		{
			ConsecutiveSearchErrorCount++;
			// A test goes out only after 30 straight failures and more than two minutes after the
			// last test: one at the 30th failure, none for a failure a minute later, another after
			// two and a half minutes.
			if (ConsecutiveSearchErrorCount >= CONSEC_ERROR_COUNT_THRESHOLD && TimeSinceTestRequest > TimeSpan.FromMinutes(MINUTES_BETWEEN_TEST_SEARCHES))
			{
				// State is reset before the search starts, so Message reports the new test as not
				// yet received; the search is not awaited and its errors go to
				// EnableExceptionLogging.
				_wasTestSearchRequestReceived = false;
				_testSearchRequestUserId = Guid.Empty;
				_testSearchRequestDateTime = DateTime.UtcNow;

				_searcher.PerformSearchInPublicBrainsAsync(
					"\"brain\"",
					100,
					_testSearchRequestUserId,
					null,
					null,
					null,
					SearchMode.Default,
					null,
					null)
					.EnableExceptionLogging($"{nameof(SearchStatusTracker)}.{nameof(LogSearchFailed)}");
			}
		}
	}
}
