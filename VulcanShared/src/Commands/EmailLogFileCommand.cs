/*
 * Lets mobile users send the application log to support. The log path comes from
 * CoreConfiguration, and when the file is missing an alert is shown and nothing is sent. Otherwise
 * an email draft with the log attached is opened on the main thread. If composing fails, the file
 * is offered through the system share sheet instead, with a final alert if sharing fails too.
 */
using System.IO.Compression;
using CommunityToolkit.Maui.Core;
using DotNet.Globbing;
using HtmlAgilityPack;
using ICSharpCode.SharpZipLib.Zip;
using SkiaSharp;
using WelreLio.Client.Model;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.UserManagement;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Core;
using WelreLio.Search;
using WelreLio.SkiaCommon;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Model;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Plugin.StoreReview;
using VulcanShared.Pages;
using ICircuitMessageBus = VulcanShared.Services.ICircuitMessageBus;
using CircuitMessageSource = VulcanShared.Services.CircuitMessageSource;
using ICircuitContext = VulcanShared.Services.ICircuitContext;

namespace VulcanShared.Commands;

public class EmailLogFileCommand : VulcanCommandBaseAsync
{
    private static readonly ILogger logger = LogManager.GetLogger(
        "VulcanShared.Commands.EmailLogFileCommand"
    );

    static EmailLogFileCommand()
    {
        CommandBase.Ids[typeof(EmailLogFileCommand)] = "Account.EmailLogFile";
    }

    public EmailLogFileCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        return BackendPlatformInfo.IsDekuMobile;
    }

    public override bool CanExecute()
    {
        return IsVisible();
    }

    protected override async Task ExecuteAsync()
    {
        await EmailLogFileAsync();
    }

    private async Task EmailLogFileAsync()
    {
        const string recipient = Model.VulcanConstants.WELRELIO_SUPPORT_EMAIL;
        string subject = "WelreLio Log File";
        // The body names the account's email address, or the word unknown when there is no
        // account, so the sender of the log can be identified.
        string userEmail =
            InteractionManager.ClientInfo.Account == null
                ? "unknown"
                : InteractionManager.ClientInfo.Account.EmailAddress;
        string body =
            "Attached is the log file. The email address associated with my vendor.example account is: "
            + userEmail
            + ".";

        CoreConfiguration config = InteractionManager.DependencyResolver.Resolve<CoreConfiguration>();
        // FileInfo checks existence on disk. Checking first keeps the email and share APIs from
        // being handed a path that does not exist.
        FileInfo file = new FileInfo(config.LogFilePath);
        if (!file.Exists)
        {
            logger.Error("Log file not found at " + file.FullName);
            InteractionManager.VenusSession.DisplayAlert(Localizer["UserAlert.EmailLogFileNotFound"]);
            return;
        }

        EmailMessage message =
            new EmailMessage()
            {
                Subject = subject,
                Body = body,
                To = new List<string>() { recipient },
                Attachments = new List<EmailAttachment>() { new EmailAttachment(file.FullName) },
            };

        try
        {
            // MAUI's Email and Share APIs present platform UI, so both calls are marshalled to the
            // main thread and awaited there.
            await MainThread.InvokeOnMainThreadAsync(() => Email.ComposeAsync(message));
        }
        catch (FeatureNotSupportedException)
        {
            // This catch is listed before the general one. A device without email support
            // therefore first gets an alert explaining this, then the share fallback, while any
            // other failure goes straight to sharing with no alert.
            logger.Warn("Email is not supported on this device; falling back to Share.");
            InteractionManager.VenusSession.DisplayAlert(Localizer["UserAlert.EmailLogFileNoMailAccount"]);
            await ShareLogFileAsync(file, subject);
        }
        catch (Exception ex)
        {
            logger.Warn($"Email compose failed; falling back to Share: {ex}");
            // Email failed (no mail account, permission denied, etc.). Fall back to the
            // generic share sheet so the user at least has a way to send the log.
            await ShareLogFileAsync(file, subject);
        }
    }

    private async Task ShareLogFileAsync(FileInfo file, string subject)
    {
        // Share is the last resort. Its failure is logged and reported to the user with the
        // exception message, and it is not rethrown.
        try
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
                Share.Default.RequestAsync(
                    new ShareFileRequest
                    {
                        Title = subject,
                        File = new ShareFile(file.FullName),
                    }
                )
            );
        }
        catch (Exception ex)
        {
            logger.Error($"Share fallback failed: {ex}");
            InteractionManager.VenusSession.DisplayAlert(
                Localizer.Format("UserAlert.EmailLogFileShareFailed", ex.Message)
            );
        }
    }
}
