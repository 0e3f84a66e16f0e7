// Part of the cloud server stand-in (see Program.cs): the server's mails, written to its log
// instead of going out over SMTP (no mail server here).
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;

namespace WelreLio.CloudServer;

public sealed class LogMailSender
{
    private static readonly WelreLio.Sys.Logging.ILogger logger = LogManager.GetLogger("WelreLio.CloudServer.Mail");

    public BasicResponse Send(string emailAddress, string subject, string body)
    {
        logger.Info(LogMessage.Create($"Mail to {emailAddress}: \"{subject}\"\n{body}"));
        return BasicResponse.CreateSuccess();
    }
}
