using System.Diagnostics;
using WelreLio.Sys.Logging;

namespace VulcanShared.Controls;

/// <summary>
/// Times a block of work: dispose the returned handle at the end of the block and the elapsed time
/// is logged at debug level under the given name.
/// </summary>
internal static class Profiling
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.Profiling");

    public static IDisposable TimedExecution(string name) => new Timing(name);

    private sealed class Timing(string name) : IDisposable
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public void Dispose() => logger.Debug(LogMessage.Create($"[PERF] {name}: {_stopwatch.ElapsedMilliseconds}ms"));
    }
}
