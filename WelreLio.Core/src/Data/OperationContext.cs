namespace WelreLio.Core.Data;

/// <summary>
/// The name of the operation running on the current async flow, for telling apart in reports
/// where connections were opened.
/// </summary>
public static class OperationContext
{
    private static readonly AsyncLocal<string?> current = new();

    public static string? Current
    {
        get => current.Value;
        set => current.Value = value;
    }

    /// <summary>
    /// The calling member, after the current operation when there is one.
    /// </summary>
    public static string DescribeCall(string callerName) =>
        string.IsNullOrEmpty(Current) ? callerName : $"{Current} > {callerName}";
}
