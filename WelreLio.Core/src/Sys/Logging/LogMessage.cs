namespace WelreLio.Sys.Logging;

/// <summary>
/// The text of one log entry. A plain string converts to it, so loggers take either.
/// </summary>
public sealed class LogMessage
{
    public string Text { get; }

    private LogMessage(string text) => Text = text ?? string.Empty;

    public static LogMessage Create(string text) => new(text);

    /// <summary>
    /// A composite format filled with the arguments; text that is not a valid format keeps its
    /// words and gets the arguments appended.
    /// </summary>
    public static LogMessage Create(string format, params object[] args)
    {
        if (args == null || args.Length == 0)
            return new(format);
        try
        {
            var text = string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args);
            // An exception passed beside a message without places for it is written after it.
            var exceptions = args.OfType<Exception>().Where(e => !format.Contains('{')).ToList();
            return new(exceptions.Count == 0 ? text : text + Environment.NewLine + string.Join(Environment.NewLine, exceptions));
        }
        catch (FormatException)
        {
            return new(format + " " + string.Join(", ", args));
        }
    }

    public static implicit operator LogMessage(string text) => Create(text);

    public override string ToString() => Text;
}

public static class LogMessageExtensions
{
    public static LogMessage AsLogMessage(this string text) => LogMessage.Create(text);
}
