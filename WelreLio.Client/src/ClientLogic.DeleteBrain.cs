/*
 * Deletes one user's local copy of a brain and reports progress through a single notification
 * whose Progress climbs from 1 to 100. It marks the brain Deleting and pauses file-system event
 * handling for the whole call. If files in the folder are locked, it stops at once. Otherwise it
 * deletes the database records first, then the folders on disk, and finally the entry in the
 * in-memory clientBrains list. Any failure is logged, and the state is reset to Available only if
 * the records were not yet deleted. GetUsersActiveBrainIdsAsync reads the same clientBrains list
 * to find which of a user's brains are Available.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using WelreLio.Client.Connectors;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.VisualStudio.Threading;
using WelreLio.Client.Data;
using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using Newtonsoft.Json;
using System.Runtime.ExceptionServices;
using Humanizer;
using WelreLio.Sys.Logging;
using Microsoft.Data.Sqlite;
using System.Diagnostics;
using System.Net.Http.Json;

namespace WelreLio.Client;

public partial class ClientLogic : IClientLogic
{
    #region Public methods

    public async Task DeleteBrainAsync(AccessContext accessContext, string brainName, IFileSystemEventProcessor fileSystemEventProcessor, bool showNotifications = true)
    {
        brainFilePathResolverFactory.CreateWithAccessContext(accessContext);

        var notification = Notification.CreateSystemNotification(Localization.GetText("Dialog.DeleteBrain.Deleting"), Notification.DurationType.UntilDimiss, NotificationProgressIndicator.Determinate);

        // Progress starts at 1 rather than 0, so the indicator shows some movement from the first
        // broadcast.
        notification.Progress = 1;


        if(showNotifications)
            notificationManager.BroadcastNotification(notification);

        // The state is set before the pause handle is taken, and it is the state that the catch
        // block and the locked-file branch later reset.
        await SetBrainStateAsync(accessContext, BrainState.Deleting);

        // Because of using var, the handle is disposed only when the method returns, so events
        // stay paused through every exit path, including the early returns.
        using var pauseHandle = fileSystemEventProcessor.GetPauseHandle();

        var recordsDeleted = false;
        try
        {
            // Pooled SQLite connections keep their database files open, so they are cleared before
            // the locked-file check and the directory deletes.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

            //Windows takes forever to finish deleting a file in some circumstances. However, we can pick up
            // cases where the file is locked, and warn the user and exit the deletion process.

            if (AreLockedFilesInFolder(accessContext))
            {
                // Nothing has been changed yet, so the brain is simply made usable again.
                await SetBrainStateAsync(accessContext, BrainState.Available);

                if (showNotifications)
                {
                    // The notification is rebroadcast with a Long duration so that it does not
                    // stay on screen at its current progress until dismissed.
                    notification.Duration = Notification.DurationType.Long;
                    notificationManager.BroadcastNotification(notification);

                    await notificationManager.RaiseAlertAsync(ClientId, Localization.GetText("Dialog.DeleteBrain.Title"), Localization.GetText("Dialog.DeleteBrain.FileInUse"));
                }

                return;
            }
            else
            {

                // Throws if there is not exactly one entry for this base and user. Any exception
                // here goes to the catch block, which shows the error alert.
                var clientBrain = clientBrains.Single(x => x.BrainId == accessContext.BrainId && x.UserId == accessContext.UserId);

                notification.Progress = 5;

                if (showNotifications)
                    notificationManager.BroadcastNotification(notification);

                string brainLocation = brainFilePathResolverFactory.ResolveBrainDirectory(accessContext);

                var directory = new DirectoryInfo(brainLocation);

                var dbCount = 0;

                if (directory.Exists)
                {
                    // The subfolder count is taken once and reused as the divisor in both progress
                    // loops; if it is zero, neither loop runs, so there is no division.
                    dbCount = directory.GetDirectories().Count();

                    var silent = dependencyResolver.Resolve<INativeCoreUtilities>();

                    int count = 0;

                    foreach (var subDir in directory.GetDirectories())
                    {
                        //Unlock files.
                        silent.LockReadOnlyFolder(subDir.FullName, false);

                        // The float cast keeps count / dbCount from truncating to 0. The unlock
                        // pass fills 5 to 25: with 4 subfolders it reports 5, 10, 15 and 20.
                        notification.Progress = 5 + (int)(((float)count / dbCount) * 20);

                        if (showNotifications)
                            notificationManager.BroadcastNotification(notification);

                        count++;
                    }
                }

                notification.Progress = 25;

                if (showNotifications)
                    notificationManager.BroadcastNotification(notification);

                //Delete associated entities.

                await using (var clientConnection = clientDataConnectionManager.GetConnection())
                {
                    // An activation is matched by BrainId among all of the user's activations, and
                    // there can be at most one.
                    var activation = (await clientConnection.GetBrainActivationsAsync(accessContext.UserId)).SingleOrDefault(x => x.BrainId == accessContext.BrainId);

                    if (activation != null)
                        clientConnection.Delete(activation);

                    var brainPastThoughts = await clientConnection.GetBrainPastThoughtsAsync(accessContext.BrainId, accessContext.UserId);

                    if (brainPastThoughts != null)
                        clientConnection.Delete(brainPastThoughts);

                    // These dependent records are saved in their own connection, before the brain
                    // and client-brain rows are touched.
                    await clientConnection.SaveChangesAsync();
                }

                await RemoveBrainAutoSyncAsync(accessContext);

                //Disable attachments sync process for this brain.
                await DisableAttachmentsFullSyncAsync(accessContext);

				//Delete brain and client brain.

				await using (var deleteConnection = clientDataConnectionManager.GetConnection())
				{
					// The delete is only queued here and written by the SaveChangesAsync call
					// below.
					deleteConnection.Delete(clientBrain);

					// The entry deleted above is still in clientBrains, because it is only removed
					// at the end of the method, so it is left out of this count.
					if (clientBrains.Count(x => x.BrainId == clientBrain.BrainId && x != clientBrain) == 0)//No other user has access to this brain.
					{
						// When this is the last entry for the brain, its access entries are
						// replaced with an empty set and the shared Brain row is deleted.
						await deleteConnection.ReplaceBrainAccessEntriesAsync(clientBrain.BrainId, new Dictionary<Guid, AccessType>());
						deleteConnection.Delete<Brain>(clientBrain.BrainId);
					}
					else
					{
                        // Other users still hold this brain, so its shared state goes back to
                        // Available rather than staying Deleting.
                        await SetBrainStateAsync(accessContext, BrainState.Available);
					}

					await deleteConnection.SaveChangesAsync();
					// From here on, the catch block must not reset the state.
					recordsDeleted = true;
				}

                notification.Progress = 30;

                if (showNotifications)
                    notificationManager.BroadcastNotification(notification);

                if (directory.Exists)
                {
                    var count = 0;

                    foreach (var subDir in directory.GetDirectories())
                    {
                        Directory.Delete(subDir.FullName, true);

                        // The delete pass fills 30 to 85. With 4 subfolders: 30 + 0, then 30 +
                        // (int)13.75 = 43, 30 + (int)27.5 = 57, and 30 + (int)41.25 = 71.
                        notification.Progress = 30 + (int)(((float)count / dbCount) * 55);

                        if (showNotifications)
                            notificationManager.BroadcastNotification(notification);

                        count++;
                    }

                    Directory.Delete(brainLocation, true);
                }

                notification.Progress = 90;

                if (showNotifications)
                    notificationManager.BroadcastNotification(notification);

                // The entry is removed only after the disk delete, so the count at the check above
                // still included it.
                clientBrains.Remove(clientBrain);
            }
        }
        catch (Exception e)
        {
            logger.Error(LogMessage.Create("{0}", e));

            // Once the records are deleted there is no state left to reset; setting it would
            // add a new base record.
            try
            {
                if (!recordsDeleted)
                    await SetBrainStateAsync(accessContext, BrainState.Available);
            }
            catch (Exception resetException)
            {
                logger.Error(LogMessage.Create("{0}", resetException));
            }

            // With a debugger attached, the exception is rethrown instead of being turned into an
            // alert.
            if (Debugger.IsAttached)
                throw;

            if (showNotifications)
                await notificationManager.RaiseAlertAsync(ClientId, Localization.GetText("Dialog.DeleteBrain.Title"), Localization.GetText("Dialog.DeleteBrain.Error"));

            return;
        }

        // This is reached only on success; both early returns skip the list update.
        await eventBus.FireUpdatedBrainsListAsync(new UpdatedBrainsListEventArgs(accessContext.UserId, accessContext.BrainId, BrainChangeType.Deleted, BrainState.Unknown));

        if (showNotifications)
        {
            notification.Progress = 100;
            notification.Message = Localization.GetText("Dialog.DeleteBrain.Deleted", brainName);
            notification.Duration = Notification.DurationType.Medium;
            notificationManager.BroadcastNotification(notification);
        }
    }

    /// <summary>
    /// Returns the IDs of the user's brains whose shared Brain record is Available, in the order
    /// the entries appear in clientBrains.
    /// </summary>
    public async Task<List<Guid>> GetUsersActiveBrainIdsAsync(Guid userId)
    {
        var brainIds = new List<Guid>();

        using var connection = clientDataConnectionManager.GetConnection();

        var usersClientBrains = clientBrains.Where(x => x.UserId == userId).ToArray();

        // All Brain rows are loaded once and indexed by Id, so each lookup in the loop is a
        // dictionary hit rather than a query.
        var brainsDict = (await connection.GetAllAsync<Brain>()).ToDictionary(x => x.Id);

        for (int i = 0; i < usersClientBrains.Count(); i++)
        {
            var clientBrain = usersClientBrains[i];

            var brain = brainsDict[clientBrain.BrainId];

            // Brains in any other state, such as Deleting, are left out.
            if (brain == null || brain.BrainState != BrainState.Available)
                continue;

            brainIds.Add(brain.Id);
        }

        return brainIds;
    }
    #endregion
}
