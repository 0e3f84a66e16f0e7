namespace WelreLio.Client.Timeline;

/// <summary>
/// Transitions of a value from start by change over a duration, read at time t (t is clamped to
/// 0..duration, so before the start the start value and after the end the end value comes back).
/// </summary>
public static class Easing
{
    public static double LinearTransition(double t, double start, double change, double duration)
    {
        if (duration <= 0)
            return start + change;
        return start + change * Math.Clamp(t / duration, 0, 1);
    }

    /// <summary>Speeds up over the first half and slows down over the second (quadratic).</summary>
    public static double EaseInOutQuadTransition(double t, double start, double change, double duration)
    {
        if (duration <= 0)
            return start + change;
        double x = Math.Clamp(t / duration, 0, 1) * 2;
        if (x < 1)
            return start + change / 2 * x * x;
        x -= 1;
        return start - change / 2 * (x * (x - 2) - 1);
    }
}
