namespace Deku.Services;

public static class DekuConstants
{
    public const string BRAIN_PROTOCOL = "brain:";
    public const string INVALID_OPEN_API_KEY = "invalid";
    public const int MINIMUM_WINDOW_WIDTH = 480;
    public const int MINIMUM_WINDOW_HEIGHT = 480;

    /// <summary>
    /// Minimum number of consecutive suspicious crash markers before showing UnexpectedClosureNotification.
    /// Reduced from 10 to 3: with the running marker cleaned on planned shutdown,
    /// any leftover .maybe_crash.N is a strong indicator of a real crash.
    /// </summary>
    public const int ConsecutiveMaybeCrashesThreshhold = 3;

    /// <summary>
    /// Minimum time (ms) since last heartbeat beat to consider a session suspicious.
    /// Reduced from 1 hour to 20s: running beat interval is 2s, so 20s allows for
    /// 10 missed beats (paused webview, thread starvation) while still catching crashes
    /// far faster than hourly beats.
    /// </summary>
    public const int MinimumTimeToAvoidCrashNotification = 20 * 1000;
}
