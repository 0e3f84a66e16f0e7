namespace WelreLio.Sys.Logging;

/// <summary>
/// The text of one log entry. A plain string converts to it, so loggers take either.
/// </summary>
public sealed class LogMessage
{
    public string Text { get; }

    private LogMessage(string text) => Text = text ?? string.Empty;

    public static LogMessage Create(string text) => new(text);

    public static implicit operator LogMessage(string text) => Create(text);

    public override string ToString() => Text;
}

public static class LogMessageExtensions
{
    public static LogMessage AsLogMessage(this string text) => LogMessage.Create(text);
}
