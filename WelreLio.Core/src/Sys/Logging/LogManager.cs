namespace WelreLio.Sys.Logging;

/// <summary>
/// Hands out named loggers that write through NLog, whose targets the host configures.
/// </summary>
public static class LogManager
{
    public static ILogger GetLogger(string name) => new NLogLogger(NLog.LogManager.GetLogger(name));

    public static ILogger GetLogger(Type type) => GetLogger(type.FullName ?? type.Name);

    /// <summary>
    /// A logger named after the class whose code calls this.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static ILogger GetLogger()
    {
        var type = new System.Diagnostics.StackFrame(1, false).GetMethod()?.DeclaringType;
        return type == null ? GetLogger("WelreLio") : GetLogger(type);
    }

    private sealed class NLogLogger(NLog.Logger logger) : ILogger
    {
        public void Debug(LogMessage message) => logger.Debug(message.Text);
        public void Info(LogMessage message) => logger.Info(message.Text);
        public void Warn(LogMessage message) => logger.Warn(message.Text);
        public void Error(LogMessage message) => logger.Error(message.Text);
        public void Important(LogMessage message) => logger.Info(message.Text);
        public bool IsInfoEnabled() => logger.IsInfoEnabled;
    }
}
