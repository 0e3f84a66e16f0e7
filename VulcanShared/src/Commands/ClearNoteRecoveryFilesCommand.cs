/*
 * Deletes the note recovery files that NoteRecoveryFileLocator finds, after the user confirms. The
 * command shows only on the mobile backend while at least one such file exists. Execution takes a
 * snapshot of the file list, raises a Delete/Cancel alert and returns at once. Deletion runs
 * later, from the alert's Delete callback.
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
using Plugin.StoreReview;
using VulcanShared.Pages;
using ICircuitMessageBus = VulcanShared.Services.ICircuitMessageBus;
using CircuitMessageSource = VulcanShared.Services.CircuitMessageSource;
using ICircuitContext = VulcanShared.Services.ICircuitContext;

namespace VulcanShared.Commands;

public class ClearNoteRecoveryFilesCommand : VulcanCommandBaseAsync
{
    private static readonly ILogger logger = LogManager.GetLogger(
        "VulcanShared.Commands.ClearNoteRecoveryFilesCommand"
    );

    static ClearNoteRecoveryFilesCommand()
    {
        CommandBase.Ids[typeof(ClearNoteRecoveryFilesCommand)] =
            "Account.ClearNoteRecoveryFiles";
    }

    public ClearNoteRecoveryFilesCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        return BackendPlatformInfo.IsDekuMobile
            && NoteRecoveryFileLocator.HasRecoveryFiles(InteractionManager);
    }

    public override bool CanExecute()
    {
        return IsVisible();
    }

    protected override Task ExecuteAsync()
    {
        // The list is read once here, so the count shown in the prompt and the files deleted come
        // from the same snapshot, even if new files appear while the alert is open.
        string[] recoveryFiles = NoteRecoveryFileLocator.GetRecoveryFiles(InteractionManager);
        // Files may have vanished between the visibility check and this call. When none are left,
        // no prompt is shown.
        if (recoveryFiles.Length == 0)
        {
            return Task.CompletedTask;
        }

        string message = Localizer.Format(
            "UserAlert.ConfirmClearNoteRecoveryFiles",
            recoveryFiles.Length
        );

        // Buttons and callbacks are matched by index. Delete runs the deletion, and Cancel has no
        // callback.
        InteractionManager.VenusSession.DisplayAlert(
            message,
            null,
            new string[] { Localizer["Button.Delete"], Localizer["Button.Cancel"] },
            new Func<Task>[] { () => DeleteRecoveryFilesAsync(recoveryFiles), null }
        );

        return Task.CompletedTask;
    }

    private async Task DeleteRecoveryFilesAsync(string[] recoveryFiles)
    {
        // Yielding first makes the rest of the method run asynchronously, so the alert callback
        // gets a task back before any file I/O starts.
        await Task.Yield();

        int deleted = 0;
        List<string> failures = new List<string>();

        foreach (string filePath in recoveryFiles)
        {
            // Each file is deleted on its own, so one failure does not stop the rest. For three
            // files with one locked, the log reads Cleared 2/3 and the alert lists that file's
            // name with its error. A file that is already gone counts as deleted, because
            // File.Delete does not throw for a missing file.
            try
            {
                File.Delete(filePath);
                deleted += 1;
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to delete recovery file {filePath}: {ex}");
                failures.Add(Path.GetFileName(filePath) + ": " + ex.Message);
            }
        }

        logger.Info($"Cleared {deleted}/{recoveryFiles.Length} note recovery files.");

        if (failures.Count > 0)
        {
            InteractionManager.VenusSession.DisplayAlert(
                Localizer.Format("UserAlert.ClearNoteRecoveryFilesFailed", string.Join("\n", failures))
            );
        }
    }
}
