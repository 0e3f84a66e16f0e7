/*
 * Decides, for each memory sample, whether to keep running or restart. An out-of-memory flag
 * restarts at once. Otherwise a sample is high pressure by private bytes against an absolute
 * threshold when one above zero is given, or else by the ratio of memory load to total available
 * bytes. A restart is returned only after the configured number of high samples in a row.
 */
namespace WelreLio.Search;

public class MemoryRestartPolicy
{
    public enum Decision
    {
        Continue,
        RestartForOutOfMemory,
        RestartForHighPressure
    }

    private readonly double _highMemoryLoadRatioThreshold;
    private readonly int _consecutiveSamplesBeforeRestart;
    /// <summary>
    /// Shared across calls to Evaluate and not reset when a restart is returned, so every further
    /// high sample also returns a restart.
    /// </summary>
    private int _consecutiveHighSamples = 0;

    public MemoryRestartPolicy(
        double highMemoryLoadRatioThreshold = 0.9,
        int consecutiveSamplesBeforeRestart = 3)
    {
        _highMemoryLoadRatioThreshold = highMemoryLoadRatioThreshold;
        _consecutiveSamplesBeforeRestart = consecutiveSamplesBeforeRestart;
    }

    public int ConsecutiveHighSamples => _consecutiveHighSamples;
    public double HighMemoryLoadRatioThreshold => _highMemoryLoadRatioThreshold;
    public int ConsecutiveSamplesBeforeRestart => _consecutiveSamplesBeforeRestart;

    public Decision Evaluate(
        bool isOutOfMemory,
        long memoryLoadBytes,
        long totalAvailableBytes,
        long privateMemoryBytes = 0,
        long absoluteThresholdBytes = 0)
    {
        if (isOutOfMemory)
        {
            return Decision.RestartForOutOfMemory;
        }

        // Absolute threshold takes precedence when configured.
        bool? isHighPressure = absoluteThresholdBytes > 0
            ? privateMemoryBytes >= absoluteThresholdBytes
            : GetRatioHigh(memoryLoadBytes, totalAvailableBytes);

        // Null means total available bytes was zero or negative; the sample is skipped and the
        // counter keeps its value.
        if (isHighPressure is null)
        {
            return Decision.Continue;
        }

        if (isHighPressure == true)
        {
            _consecutiveHighSamples++;
            if (_consecutiveHighSamples >= _consecutiveSamplesBeforeRestart)
            {
                return Decision.RestartForHighPressure;
            }
        }
        else
        {
            _consecutiveHighSamples = 0;
        }

        return Decision.Continue;
    }

    private bool? GetRatioHigh(long memoryLoadBytes, long totalAvailableBytes)
    {
        if (totalAvailableBytes <= 0)
        {
            return null;
        }

        // With the defaults, 9 GB loaded of 10 GB available gives 0.9, which meets the 0.9
        // threshold and counts as high.
        return (double)memoryLoadBytes / totalAvailableBytes >= _highMemoryLoadRatioThreshold;
    }
}
