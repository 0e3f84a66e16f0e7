namespace WelreLio.Graphics;

/// <summary>
/// Tweening curves in the usual (time, begin, change, duration) form: the value goes from
/// <c>begin</c> at time 0 to <c>begin + change</c> at <c>duration</c>. Times outside
/// 0..duration are held at the nearer end.
/// </summary>
public static class Easing
{
    private static double Progress(double time, double duration) =>
        duration == 0 ? 1 : Math.Clamp(time / duration, 0, 1);

    public static double LinearTransition(double time, double begin, double change, double duration) =>
        begin + change * Progress(time, duration);

    /// <summary>Speeds up over the first half and slows down over the second.</summary>
    public static double EaseInOutQuadTransition(double time, double begin, double change, double duration)
    {
        var p = Progress(time, duration);
        var eased = p < 0.5 ? 2 * p * p : 1 - 2 * (1 - p) * (1 - p);
        return begin + change * eased;
    }
}
