namespace WelreLio.Sys.Logging;

public interface ILogger
{
    void Debug(LogMessage message);
    void Info(LogMessage message);
    void Warn(LogMessage message);
    void Error(LogMessage message);
    void Important(LogMessage message);
    bool IsInfoEnabled();

    // A message with arguments is a composite format: the arguments fill its {0}, {1}, ... places.
    void Debug(LogMessage message, params object[] args) => Debug(LogMessage.Create(message.Text, args));
    void Info(LogMessage message, params object[] args) => Info(LogMessage.Create(message.Text, args));
    void Warn(LogMessage message, params object[] args) => Warn(LogMessage.Create(message.Text, args));
    void Error(LogMessage message, params object[] args) => Error(LogMessage.Create(message.Text, args));
    void Debug(string format, params object[] args) => Debug(LogMessage.Create(format, args));
    void Info(string format, params object[] args) => Info(LogMessage.Create(format, args));
    void Warn(string format, params object[] args) => Warn(LogMessage.Create(format, args));
    void Error(string format, params object[] args) => Error(LogMessage.Create(format, args));
}
