using System;

namespace WelreLio.Core
{
    /// <summary>
    /// Extracted to CoreLib so that Server and Native clients can use the same smoothing algorithm.
    /// </summary>
    public static class ProgressTrackingHelper
    {
        public static TimeSpan? CalculateEta(DateTime startTime, long bytesProcessed, long totalBytes, ref double smoothedThroughput)
        {
            if (bytesProcessed == 0 || totalBytes == 0) {
                return null;
            }

            var timeElapsed = DateTime.UtcNow - startTime;
            if (timeElapsed.TotalSeconds < 3) {
                return null;
            }

            double bytesPerSecond = bytesProcessed / timeElapsed.TotalSeconds;

            if (smoothedThroughput == 0) {
                smoothedThroughput = 120 << 20; // 120MB/sec which was the last known throughput on Server before I started monitoring it.
            }

            smoothedThroughput = 0.2 * bytesPerSecond + (1 - 0.2) * smoothedThroughput;

            return TimeSpan.FromSeconds((totalBytes - bytesProcessed) / smoothedThroughput);
        }

        public static string FormatProgress(int current, int total, TimeSpan? eta)
        {
            var progress = $"{current} of {total}";

            if (eta != null) {
                string etaText;

                if (eta.Value.TotalSeconds < 1) {
                    etaText = "< 1 sec remaining";
                } else if (eta.Value.TotalMinutes >= 1) {
                    etaText = $"{Math.Ceiling(eta.Value.TotalMinutes)} min remaining";
                } else {
                    etaText = $"{Math.Ceiling(eta.Value.TotalSeconds)} sec remaining";
                }

                return progress + " • " + etaText;
            } else {
                return progress;
            }
        }
    }
}
