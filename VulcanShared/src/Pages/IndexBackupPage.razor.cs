/*
 * Lists index backup folders reported by the searcher and restores the index from one after two
 * confirmation alerts in a row. Each backup folder's last path segment encodes its timestamp,
 * which is parsed for display and again when recording the restore. After a successful restore on
 * the IsDeku platform, a writer access context is built for every client brain. The backup time is
 * then recorded as the last index integrity check time. A restore that reports failure adds its
 * path to _invalidBackupFolderPaths and shows a failure alert.
 */
namespace VulcanShared.Pages;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Venus;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Data;
using Microsoft.AspNetCore.Components;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using WelreLio.Search;

using Model;


public partial class IndexBackupPage: VenusComponentBase
{
    private static readonly ILogger logger = LogManager.GetLogger(typeof(IndexBackupPage).FullName);
    [Inject] IClientLogic ClientLogic { get; set; } = null!;
    [Inject] BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;
    [Inject] IBrainDataConnectionManager BrainDataConnectionManager { get; set; } = null!;
    [Inject] VulcanClientInfo ClientInfo { get; set; } = null!; // this ensures registration of event handlers that watch for signing in and signing out to support things working when not signed in to our cloud systems
    [Inject] BrainProvider BrainProvider { get; set; } = null!;
    [Inject] IndexIntegrityChecker IndexIntegrityChecker { get; set; } = null!;
    [Inject] VenusSession VenusSession { get; set; } = null!;
    [Inject] ILocalizer Localizer { get; set; } = null!;
    [Inject] ISearcher Searcher { get; set; } = null!;

    #region Model
    /// <summary>
    /// Filled once in InitializeAsync; it starts empty so rendering before the load finishes sees
    /// no backups.
    /// </summary>
    List<string> _backupFolderPaths = new();
    /// <summary>
    /// Grows only when RestoreIndexFromBackupAsync returns false. Restoring the same path again can
    /// add it twice.
    /// </summary>
    List<string> _invalidBackupFolderPaths = new();
    #endregion Model

    protected override async Task InitializeAsync()
    {
        _backupFolderPaths = await Searcher.GetIndexBackupPathsAsync(true);
    }

    private object GetBackupNameFromPath(string backupPath)
    {
        return Localizer.Format("IndexBackupPage.BackupName", GetBackupDateFromPath(backupPath));
    }

    private DateTime GetBackupDateFromPath(string backupPath)
    {
        // The last segment must be exactly a four-digit year, month, day, 24-hour hour and minute
        // joined by hyphens. Any other name, including an empty one from a path that ends in a
        // separator, throws FormatException.
        return DateTime.ParseExact(Path.GetFileName(backupPath), "yyyy-MM-dd-HH-mm", CultureInfo.InvariantCulture);
    }

    #region Restore backup API
    private async Task RestoreIndexConfirmationAsync(string backupPath)
    {
        // The null second callback makes Cancel do nothing. Only Restore goes on to the second
        // warning, so a restore always takes two confirmations.
        VenusSession.DisplayAlert(
            $"Are you sure you want to restore the index to \"{GetBackupDateFromPath(backupPath)}\"?",
            "Are you sure?",
            new[] { "Restore", "Cancel" },
            new Func<Task>[]
            {
                async () =>
                {
                    await RestoreIndexExtraConfirmationAsync(backupPath);
                },
                null
            });
    }

    private async Task RestoreIndexExtraConfirmationAsync(string backupPath)
    {
        // Warns that the restore affects every brain. Only this alert's Restore button starts the
        // actual restore.
        VenusSession.DisplayAlert(
            $"Any changes made after {GetBackupDateFromPath(backupPath)} in ALL brains will not be reflected in search results until each brain is re-indexed.",
            "Are you really sure?",
            new[] { "Restore", "Cancel" },
            new Func<Task>[]
            {
                async () =>
                {
                    await TestBackupAndRestoreAsync(backupPath);
                },
                null
            });
    }

    private async Task TestBackupAndRestoreAsync(string backupPath)
    {
        try
        {
            // A false return is treated as an unusable backup, not as an exception.
            if (await Searcher.RestoreIndexFromBackupAsync(backupPath))
            {
                // Stays empty when not on the IsDeku platform, so the integrity date is then
                // recorded with no access contexts.
                List<AccessContext> accessContexts = new List<AccessContext>();
                if (BackendPlatformInfo.IsDeku)
                {
                    foreach (var brain in ClientLogic.ClientBrains)
                    {
                        // Keys are fetched one brain at a time, so this loop takes longer as the
                        // number of client brains grows.
                        var brainKey = await ClientLogic.GetBrainKeyAsync(brain.UserId, brain.BrainId);
                        var accessContext = ClientLogic.CreateAccessContext(brain.UserId, brain.BrainId,
                            brainKey, WelreLio.Core.Model.AccessType.Writer, new List<Guid>());
                        accessContexts.Add(accessContext);
                    }
                }
                // The backup's own timestamp, not the current time, is recorded as the last
                // integrity check time.
                var backupDate = DateTime.ParseExact(Path.GetFileName(backupPath), "yyyy-MM-dd-HH-mm", CultureInfo.InvariantCulture);
                await BrainDataConnectionManager.SetLastIndexIntegrityCheckDateTimeAsync(backupDate, accessContexts);
                VenusSession.DisplayAlert(Localizer.Format("IndexBackupPage.RestoreSuccess", backupPath));
            }
            else
            {
                _invalidBackupFolderPaths.Add(backupPath);
                VenusSession.DisplayAlert(Localizer.Format("IndexBackupPage.RestoreFailed", backupPath));
            }
            // Re-renders so the markup sees the updated invalid list after either outcome.
            StateHasChanged();
        }
        catch (Exception e)
        {
            // On an exception the path is logged but not added to the invalid list, and only the
            // failure alert is shown.
            logger.Error(LogMessage.Create($"Error restoring index from backup. \nException: {e}"));
            VenusSession.DisplayAlert(Localizer.Format("IndexBackupPage.RestoreFailed", backupPath));
        }
    }
    #endregion Restore backup API
}
