/*
 * Collects the note recovery files on Deku mobile, packs them into one temporary zip, and opens an
 * email to support with the zip attached. If composing the email fails, the zip is offered through
 * the share sheet instead. The menu shows and enables the command only while recovery files exist,
 * but ExecuteAsync reads the list again before zipping. Errors are logged and then shown as
 * localized alerts or passed to the share fallback, so the caller never receives an exception.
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

/// <summary>
/// Zips all recovery files and emails the archive to support, falling back to the share sheet.
/// </summary>
public class SendNoteRecoveryFilesCommand : VulcanCommandBaseAsync
{
    private static readonly ILogger logger = LogManager.GetLogger(
        "VulcanShared.Commands.SendNoteRecoveryFilesCommand"
    );

    static SendNoteRecoveryFilesCommand()
    {
        // The menu and bindings look the command up by this string, so renaming it breaks those
        // lookups.
        CommandBase.Ids[typeof(SendNoteRecoveryFilesCommand)] =
            "Account.SendNoteRecoveryFiles";
    }

    public SendNoteRecoveryFilesCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        // The platform test comes first, so the file system is queried only on Deku mobile, and
        // then on every visibility refresh.
        return BackendPlatformInfo.IsDekuMobile
            && NoteRecoveryFileLocator.HasRecoveryFiles(InteractionManager);
    }

    public override bool CanExecute()
    {
        // Enablement mirrors visibility, so a shortcut cannot run the command while it is hidden.
        return IsVisible();
    }

    protected override async Task ExecuteAsync()
    {
        // The list is read again because files may have changed since the visibility check.
        string[] recoveryFiles = NoteRecoveryFileLocator.GetRecoveryFiles(InteractionManager);
        // Unlike the clear command, an empty list raises an alert here.
        if (recoveryFiles.Length == 0)
        {
            InteractionManager.VenusSession.DisplayAlert(Localizer["UserAlert.SendNoteRecoveryFilesNotFound"]);
            return;
        }

        // Assigned only inside the try; the catch returns, so zipPath is always set when execution
        // continues past it.
        string zipPath;
        try
        {
            // A zip failure alerts the user and aborts before any email is composed.
            zipPath = CreateRecoveryZip(recoveryFiles);
        }
        catch (Exception ex)
        {
            logger.Error($"Failed to create note recovery zip: {ex}");
            InteractionManager.VenusSession.DisplayAlert(
                Localizer.Format("UserAlert.SendNoteRecoveryFilesZipFailed", ex.Message)
            );
            return;
        }

        const string recipient = Model.VulcanConstants.WELRELIO_SUPPORT_EMAIL;
        string subject = "WelreLio Note Recovery Files";
        // A null account puts "unknown" in the body.
        string userEmail =
            InteractionManager.ClientInfo.Account == null
                ? "unknown"
                : InteractionManager.ClientInfo.Account.EmailAddress;
        // Example: 3 files gives "Attached are 3 note recovery file(s)." followed by the account
        // address.
        string body =
            $"Attached are {recoveryFiles.Length} note recovery file(s). The email address associated with "
            + $"my vendor.example account is: {userEmail}.";

        EmailMessage message = new EmailMessage
        {
            Subject = subject,
            Body = body,
            To = new List<string> { recipient },
            Attachments = new List<EmailAttachment> { new EmailAttachment(zipPath) },
        };

        try
        {
            // Awaiting the main-thread call lets compose failures reach the catch blocks below.
            await MainThread.InvokeOnMainThreadAsync(() => Email.ComposeAsync(message));
        }
        catch (FeatureNotSupportedException)
        {
            // The unsupported case is caught before the general one; only this path alerts the
            // user before sharing.
            logger.Warn("Email is not supported on this device; falling back to Share.");
            InteractionManager.VenusSession.DisplayAlert(Localizer["UserAlert.SendNoteRecoveryFilesNoMailAccount"]);
            await ShareRecoveryZipAsync(zipPath, subject);
        }
        catch (Exception ex)
        {
            // Any other compose failure goes straight to the share sheet without an alert.
            logger.Warn($"Email compose failed; falling back to Share: {ex}");
            await ShareRecoveryZipAsync(zipPath, subject);
        }
    }

    /// <summary>
    /// Writes the archive to the temp directory with a UTC timestamp name, such as
    /// "note-recovery-20240102-030405.zip". The archive is not removed afterwards.
    /// </summary>
    private static string CreateRecoveryZip(string[] recoveryFiles)
    {
        string zipPath = Path.Combine(
            Path.GetTempPath(),
            $"note-recovery-{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip"
        );

        // Two runs within the same second produce the same name. The old file is removed because
        // Create mode fails on an existing file.
        if (File.Exists(zipPath))
        {
            File.Delete(zipPath);
        }

        // Disposing the archive finishes and closes the file before its path is returned for
        // attaching.
        using (ZipArchive archive = System.IO.Compression.ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            foreach (string filePath in recoveryFiles)
            {
                // Entries use bare file names, so two files with the same name would add duplicate
                // entries.
                archive.CreateEntryFromFile(
                    filePath,
                    Path.GetFileName(filePath),
                    CompressionLevel.Optimal
                );
            }
        }

        // The caller attaches this path, and the file stays in the temp directory afterwards.
        return zipPath;
    }

    private async Task ShareRecoveryZipAsync(string zipPath, string subject)
    {
        try
        {
            // The share request also runs on the main thread, like the email composer.
            await MainThread.InvokeOnMainThreadAsync(() =>
                Share.Default.RequestAsync(
                    new ShareFileRequest
                    {
                        Title = subject,
                        File = new ShareFile(zipPath),
                    }
                )
            );
        }
        catch (Exception ex)
        {
            // This is the last fallback. The error is logged and shown with its message, and it is
            // not rethrown, so ExecuteAsync still completes normally.
            logger.Error($"Share fallback failed: {ex}");
            InteractionManager.VenusSession.DisplayAlert(
                Localizer.Format("UserAlert.SendNoteRecoveryFilesShareFailed", ex.Message)
            );
        }
    }
}
