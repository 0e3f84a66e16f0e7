namespace WelreLio.Sys.Logging;

public interface ILogger
{
    void Debug(LogMessage message);
    void Info(LogMessage message);
    void Warn(LogMessage message);
    void Error(LogMessage message);
    void Important(LogMessage message);
    bool IsInfoEnabled();
}
