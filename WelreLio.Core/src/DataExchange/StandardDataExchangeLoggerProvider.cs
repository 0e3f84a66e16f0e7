/*
 * Hands out loggers that pass data-exchange log entries to the LogManager logger with the
 * requested name. Each message is prefixed with the loggable's sync ID and brain ID, then routed
 * by level to Debug, Info, Warn or Error; any other level is dropped. The synchronous and
 * asynchronous entry points share one private Log method.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using WelreLio.Sys.Logging;

namespace WelreLio.Core.DataExchange;

/// <summary>
/// This Logger Provider uses the Core's logging library to dump logs out in various platform-specific ways.
/// </summary>
public sealed class StandardDataExchangeLoggerProvider : IDataExchangeLoggerProvider
{
    public IDataExchangeLogger GetLogger(string loggerName)
    {
        return new StandardDataExchangeLogger(loggerName);
    }

    private sealed class StandardDataExchangeLogger : IDataExchangeLogger
    {
        private readonly ILogger logger;

        public StandardDataExchangeLogger(string loggerName)
        {
            this.logger = LogManager.GetLogger(loggerName);
        }

        /// <summary>
        /// CallerLineNumber fills lineNumber with the call site's line, and the -1 default only
        /// applies where the compiler does not supply a value.
        /// </summary>
        public void Log(Model.LogLevel logLevel, IDataExchangeLoggable loggable, string message, [CallerLineNumber] int lineNumber = -1)
        {
            Log(lineNumber, logLevel, loggable.Id, loggable.BrainId, message);
        }

        [SuppressMessage("ReSharper", "AsyncVoidMethod")]
        public Task LogAsync(Model.LogLevel logLevel, IDataExchangeLoggable loggable, string message, [CallerLineNumber] int lineNumber = 0)
        {
            Log(lineNumber, logLevel, loggable.Id, loggable.BrainId, message);

            return Task.CompletedTask;
        }

        void Log(int lineNumber, Model.LogLevel logLevel, Guid syncId, Guid brainId, string message)
        {
            // Braces in the message are doubled before it is embedded, so "a{b}" becomes "a{{b}}".
            var escapedMessage = message
                .Replace("{", "{{")
                .Replace("}", "}}");

            var logMessage = LogMessage.Create($"SyncId: {syncId}, BrainId: {brainId}, Message: {escapedMessage}");

            // Levels other than the four listed fall to the default case and are not logged.
            switch (logLevel)
            {
                case Model.LogLevel.Debug: this.logger.Debug(logMessage, lineNumber); break;
                case Model.LogLevel.Info: this.logger.Info(logMessage, lineNumber); break;
                case Model.LogLevel.Warn: this.logger.Warn(logMessage, lineNumber); break;
                case Model.LogLevel.Error: this.logger.Error(logMessage, lineNumber); break;
                default: break;
            }
        }
    }
}
