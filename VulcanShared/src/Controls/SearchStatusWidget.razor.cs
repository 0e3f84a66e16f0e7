/*
 * Shows a search server's health as display strings and picks a color class for each. On
 * initialization it checks connectivity first. Only when connected does it run the index, memory,
 * subscription, integrity-time and start-time queries against the injected ISearcher concurrently.
 * Each check helper turns a boolean or number into one of the Status constants and maps an
 * HttpRequestException to its own "Failed" value, so one failed request does not stop the others.
 * Results are collected in locals and copied into the display fields in one final step, and
 * GetColorClass then rates any of those strings as good or bad.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using WelreLio.Search;

namespace VulcanShared.Controls
{
    public partial class SearchStatusWidget : ComponentBase
    {
        [Inject] private SearchStatusTracker SearchStatusTracker { get; set; } = null!;
        [Inject] private ISearcher Searcher { get; set; } = null!;

        /// <summary>
        /// All display fields start as "...", the same text as Status.Loading, so the markup has a
        /// value to show before the async refresh finishes.
        /// </summary>
        private string _serverConnectionStatus = "...";
        private string _indexStatus = "...";
        private string _memoryStatus = "...";
        private string _subscriptionStatus = "...";
        private string _indexCheckingRespSpeed = "...";
        private string _avgIndexIntegrityCheckTime = "...";
        private string _serverStarted = "...";
        private string _runtime = "...";

        /// <summary>
        /// Contains constants for data values returned by ISearcher methods,
        /// ensuring they match the server-side logic.
        /// </summary>
        private static class Status
        {
            // Connection Status
            public const string Connected = "Connected";
            public const string Disconnected = "Disconnected";

            // Index Health Status (from IsIndexCorruptAsync)
            public const string Healthy = "Healthy";
            public const string Corrupt = "Corrupt";
            /// <summary>
            /// Each of the *CheckFailed values contains "Failed", which GetColorClass uses to mark
            /// them bad without listing them anywhere else.
            /// </summary>
            public const string CorruptCheckFailed = "CorruptCheckFailed";

            // Memory Status (from IsOutOfMemoryAsync)
            public const string MemoryAvailable = "MemoryAvailable";
            public const string OutOfMemory = "OutOfMemory";
            public const string MemoryCheckFailed = "MemoryCheckFailed";

            // Subscription Status (from IsEventBusSubscriptionHealthy)
            public const string Working = "Working";
            public const string Broken = "Broken";
            public const string SubscriptionCheckFailed = "SubscriptionCheckFailed";

            // Speed Status
            public const string Fast = "Fast";
            public const string Slow = "Slow";
            public const string IntegrityTimeCheckFailed = "IntegrityTimeCheckFailed";

            // Other
            public const string Loading = "...";

            // A set of all "good" statuses for quick lookup
            public static readonly HashSet<string> GoodValues = new HashSet<string>
            {
                Connected, Healthy, MemoryAvailable, Working, Fast, "0"
            };
        }

        // UI color classes
        private const string GoodColorClass = "text-vapp-accent-success";
        private const string BadColorClass = "text-vapp-accent-danger";

        /// <summary>
        /// Determines the appropriate color class based on the status message.
        /// It checks for numeric values (like response times) or known string values.
        /// </summary>
        private string GetColorClass(string status)
        {
            // Strip the " ms" suffix for parsing to handle cases like "2.5 ms"
            string statusToParse = status.EndsWith(" ms", System.StringComparison.Ordinal) ? status[..^3] : status;

            // Numeric strings are checked first: "2.5 ms" becomes "2.5", parses to 2.5 and is
            // good, while "250.0 ms" is bad because anything at or above 200 counts as bad.
            if (double.TryParse(statusToParse, NumberStyles.Float, CultureInfo.InvariantCulture, out var timeNum))
            {
                return timeNum >= 200 ? BadColorClass : GoodColorClass;
            }

            // Non-numeric strings containing "Error" or "Failed" are bad, which covers every
            // *CheckFailed constant.
            if (status.Contains("Error") || status.Contains("Failed"))
            {
                return BadColorClass;
            }

            // Anything else is good only if it exactly matches an entry in GoodValues, so
            // "Disconnected", "Corrupt", the "..." loading value, "N/A" and the formatted start
            // time all come out bad.
            return Status.GoodValues.Contains(status) ? GoodColorClass : BadColorClass;
        }

        protected override async Task OnInitializedAsync()
        {
            // The refresh runs once, during component initialization.
            await RefreshStatusData();
        }

        private async Task RefreshStatusData()
        {
            // Unlike the helpers, this call and GetServerStartTimeAsync have no try block, so an
            // exception from either leaves this method before the fields at the end are assigned,
            // and they keep their previous values.
            bool isServerConnected = await Searcher.PerformConnectionHealthCheckAsync();
            var serverConnectionStatus = isServerConnected ? Status.Connected : Status.Disconnected;

            // Initialize with default loading states
            var indexStatus = Status.Loading;
            // When the server is disconnected these all stay at the loading value, so every detail
            // row reads "..." and is colored bad.
            var memoryStatus = Status.Loading;
            var subscriptionStatus = Status.Loading;
            var indexCheckingRespSpeed = Status.Loading;
            var avgIndexIntegrityCheckTime = Status.Loading;
            var serverStarted = Status.Loading;
            var runtime = Status.Loading;

            // Only run subsequent checks if the server is reachable
            if (isServerConnected)
            {
                // Run all data-fetching checks concurrently
                var indexTask = CheckIndexStatusAsync();
                var memoryTask = CheckMemoryStatusAsync();
                var subscriptionTask = CheckSubscriptionStatusAsync();
                var integrityTimeTask = CheckIntegrityTimeAsync();
                var startTimeTask = Searcher.GetServerStartTimeAsync();

                // Wait for all tasks to complete
                await Task.WhenAll(indexTask, memoryTask, subscriptionTask, integrityTimeTask, startTimeTask);

                // Retrieve results from completed tasks
                indexStatus = indexTask.Result;
                // Task.WhenAll has already finished every task, so Result returns at once without
                // blocking.
                memoryStatus = memoryTask.Result;
                subscriptionStatus = subscriptionTask.Result;

                (avgIndexIntegrityCheckTime, indexCheckingRespSpeed) = integrityTimeTask.Result;

                var startTime = startTimeTask.Result;
                // A start time equal to DateTime.MinValue, such as a default value, makes both
                // start time and runtime read "N/A".
                if (startTime > System.DateTime.MinValue)
                {
                    serverStarted = startTime.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
                    // The start time is treated as UTC: it is labeled UTC and subtracted from
                    // DateTime.UtcNow.
                    var uptime = System.DateTime.UtcNow - startTime;
                    var days = (int)uptime.TotalDays;
                    // Whole days are split off and the rest kept as fractional hours; an uptime of
                    // 2 days 5.5 hours gives TotalDays 2.23, so days is 2, and TotalHours 53.5
                    // minus 48 gives 5.5, so runtime reads "2d 5.5h".
                    var hours = uptime.TotalHours - days * 24;
                    runtime = $"{days}d {hours:F1}h";
                }
                else
                {
                    serverStarted = "N/A";
                    runtime = "N/A";
                }
            }

            // Update component state
            _serverConnectionStatus = serverConnectionStatus;
            // The fields are written together only after all awaits, so a render during this
            // refresh never shows a mix of old and new results.
            _indexStatus = indexStatus;
            _memoryStatus = memoryStatus;
            _subscriptionStatus = subscriptionStatus;
            _indexCheckingRespSpeed = indexCheckingRespSpeed;
            _avgIndexIntegrityCheckTime = avgIndexIntegrityCheckTime;
            _serverStarted = serverStarted;
            _runtime = runtime;
        }

        /// <summary>
        /// Only HttpRequestException becomes CorruptCheckFailed; any other exception faults the
        /// task and is rethrown by Task.WhenAll in RefreshStatusData.
        /// </summary>
        private async Task<string> CheckIndexStatusAsync()
        {
            try
            {
                var isCorrupt = await Searcher.IsIndexCorruptAsync();
                return isCorrupt ? Status.Corrupt : Status.Healthy;
            }
            catch (HttpRequestException) { return Status.CorruptCheckFailed; }
        }

        /// <summary>
        /// Same pattern as the index check: a boolean maps to OutOfMemory or MemoryAvailable, and
        /// an HttpRequestException maps to MemoryCheckFailed.
        /// </summary>
        private async Task<string> CheckMemoryStatusAsync()
        {
            try
            {
                var isOutOfMemory = await Searcher.IsOutOfMemoryAsync();
                return isOutOfMemory ? Status.OutOfMemory : Status.MemoryAvailable;
            }
            catch (HttpRequestException) { return Status.MemoryCheckFailed; }
        }
        
        /// <summary>
        /// A healthy subscription gives Working and an unhealthy one Broken; an
        /// HttpRequestException gives SubscriptionCheckFailed.
        /// </summary>
        private async Task<string> CheckSubscriptionStatusAsync()
        {
            try
            {
                var isSubscriptionHealthy = await Searcher.IsEventBusSubscriptionHealthy();
                return isSubscriptionHealthy ? Status.Working : Status.Broken;
            }
            catch (HttpRequestException) { return Status.SubscriptionCheckFailed; }
        }

        private async Task<(string avgTime, string speed)> CheckIntegrityTimeAsync()
        {
            try
            {
                var avgCheckTime = await Searcher.GetAverageIndexIntegrityCheckTimeAsync();
                // The average is formatted with one decimal in invariant culture plus " ms", so
                // 42.37 becomes "42.4 ms", which GetColorClass strips and parses back.
                var avgTimeStr = avgCheckTime.ToString("F1", CultureInfo.InvariantCulture) + " ms";
                // Values below 200 are Fast, the same cutoff GetColorClass applies to the numeric
                // string.
                var speedStr = avgCheckTime < 200 ? Status.Fast : Status.Slow;
                return (avgTimeStr, speedStr);
            }
            catch (HttpRequestException) { return (Status.IntegrityTimeCheckFailed, Status.IntegrityTimeCheckFailed); }
        }
    }
}
