namespace WelreLio.Sys;

public static class MathEx
{
    public static float Min(params float[] values) => values.Min();

    public static float Max(params float[] values) => values.Max();
}
