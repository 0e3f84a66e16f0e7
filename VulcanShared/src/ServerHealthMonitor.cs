using System.Diagnostics;

using Microsoft.Extensions.Hosting;

using WelreLio.Client.Model.ActivityLogging;
using WelreLio.Sys.Logging;

using VulcanShared.Model;

namespace VulcanShared;

/// <summary>
/// Polls process memory once a minute and stops the host when private memory passes the configured
/// threshold. A threshold of zero or less turns the check off, though the loop keeps waking each
/// minute.
/// </summary>
public class ServerHealthMonitor : BackgroundService
{
    private readonly IHostApplicationLifetime _appLifetime;
    private readonly IActivityLogger _activityLogger;
    private readonly double _memoryRestartThresholdGB;

    public ServerHealthMonitor(IHostApplicationLifetime appLifetime, IActivityLogger activityLogger,
        VulcanConfiguration vulcanConfiguration)
    {
        _appLifetime = appLifetime;
        _activityLogger = activityLogger;
        _memoryRestartThresholdGB = vulcanConfiguration.MemoryRestartThresholdGB;
        // Created stopped on purpose: a non-running stopwatch marks the first check, which always
        // logs usage.
        logStopwatch = new Stopwatch();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // Errors are logged and the loop carries on, so one failed reading does not end
            // monitoring for the life of the server.
            try
            {
                // Check memory usage only if the threshold is a positive value
                if (_memoryRestartThresholdGB > 0)
                {
                    // Get current memory usage in bytes
                    var memoryUsageBytes = Process.GetCurrentProcess().PrivateMemorySize64;

                    // Convert threshold from GB to bytes
                    var thresholdBytes = (long)(_memoryRestartThresholdGB * 1_000_000_000);

                    // Log memory usage when over the threshold, every 10 minutes, or on the first check
                    if (memoryUsageBytes > thresholdBytes || logStopwatch.Elapsed.TotalMinutes > 10 ||
                        !logStopwatch.IsRunning)
                    {
                        // Logs on every check while over the limit, otherwise at most once per ten
                        // minutes. The threshold uses decimal units, so 1.5 GB becomes
                        // 1,500,000,000 bytes and is shown as 1,500 MB.
                        logger.Info(
                            LogMessage.Create(
                                $"Current memory usage: {memoryUsageBytes / 1_000_000:N0} MB. Threshold: {thresholdBytes / 1_000_000:N0} MB.",
                                []));
                        logStopwatch.Restart();
                    }

                    if (memoryUsageBytes > thresholdBytes)
                    {
                        // Log a message indicating the restart reason
                        logger.Info(
                            LogMessage.Create("Memory usage exceeded threshold to stop server. Server is stopping.",
                                []));
                        // Log the System Event
                        await _activityLogger
                            .SystemEventOccurredAsync(
                                ActivityType.ServerStoppedDueToMemoryUsageLimitReached);
                        // Both events are awaited before stopping so they are recorded while the
                        // host is still running.
                        await _activityLogger
                            .SystemEventOccurredAsync(
                                ActivityType.ServerStopping);

                        // Not tied to the stopping token, so this pause always lasts its full
                        // second before shutdown is requested.
                        await Task.Delay(1000); // 1 seconds delay

                        // Stop the application
                        _appLifetime.StopApplication();

                        // Exit the loop after initiating the shutdown
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Log any errors during the health check
                logger.Error(LogMessage.Create("Error in ServerHealthMonitor: " + ex.Message, []));
            }

            // Wait one minute before the next check
            await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
        }
    }

    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.ServerHealthMonitor");
    private Stopwatch logStopwatch;
}
