/*
 * Implements the Rebus error handler contract by writing failures to the injected logger; both
 * callbacks only log an error entry and return an already completed task, without touching the
 * message or the transaction context.
 */
using Rebus.Retry;
using Rebus.Transport;
using WelreLio.Sys.Logging;

namespace WelreLio.Core
{
    public class CustomRebusErrorHandler : IErrorHandler
    {
        private readonly ILogger _logger;

        public CustomRebusErrorHandler(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Missing headers fall back to placeholder text, so a message lacking id or type metadata
        /// is still logged.
        /// </summary>
        public Task HandlePoisonMessage(Rebus.Messages.TransportMessage transportMessage, ITransactionContext transactionContext, ExceptionInfo exception)
        {
            // Log or handle the poison message
            var messageId = transportMessage.Headers.ContainsKey("rbs2-msg-id") ? transportMessage.Headers["rbs2-msg-id"] : "(unknown message ID)";
            var messageType = transportMessage.Headers.ContainsKey("rbs2-msg-type") ? transportMessage.Headers["rbs2-msg-type"] : "(unknown message type)";
            _logger.Error(LogMessage.Create($"Poison message detected! MessageId: {messageId}, Type: {messageType}. Exception: {exception}"));

            return Task.CompletedTask;
        }

        /// <summary>
        /// Logs the exception text alone, since no message details reach this callback.
        /// </summary>
        public Task HandleError(Exception exception, ITransactionContext transactionContext)
        {
            _logger.Error(LogMessage.Create($"Error during message processing: {exception}"));
            return Task.CompletedTask;
        }
    }
}
