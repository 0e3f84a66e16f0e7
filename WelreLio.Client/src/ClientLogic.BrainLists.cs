/*
 * Keeps the client-side records for brains on this machine. It prepares a fresh brain record
 * before an import, tracks each brain's index version, integrity-check time and pending index
 * state, and builds the local and remote brain lists for a user. Most methods open a short-lived
 * connection from clientDataConnectionManager, read or change rows, and save before disposing it.
 * Remote listing compares the server's brain list with local brain ids, then pushes server status
 * and visibility back into local records in a background task. Corruption handling finds brains
 * left in Queued, BackingUp or Restoring state and deletes them through DeleteBrainAsync, and the
 * import setup uses it to clear a leftover record for the same brain and user.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WelreLio.Client.Connectors;
using WelreLio.Client.Data;
using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.DataExchange;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Client
{
    // Wrapper for Local and Server Logic Connectors. This adds storage management, resources and client context.
    public partial class ClientLogic : IClientLogic
    {
        /// <summary>
        /// Runs in three stages: database records are created and saved, then old brain files are
        /// deleted, then the new brain folder is initialized. Every failure is thrown rather than
        /// returned, so a caller can treat any exception as meaning the import cannot start.
        /// </summary>
        public async Task InitializeNewBrainBeforeImportAsync( IDataExchangeJob job )
        {
            await using ( var conn = clientDataConnectionManager.GetConnection() )
            {
                var existingClientBrains = await conn.GetAllAsync<ClientBrain>();

                if ( existingClientBrains.Any( b => b.BrainId == job.BrainId && b.UserId == job.UserId ) )
                {
                    // Passing the job's ids makes FindAndCleanCorruptedBrainsAsync delete this
                    // exact brain and user pair even when it was not detected as corrupt, so a
                    // zero count means no matching row was found to delete.
                    var repairCount = await FindAndCleanCorruptedBrainsAsync( job.BrainId, job.UserId );

                    if ( repairCount == 0 )
                        throw new Exception( "ClientBrain already exists and could not be repaired" );

                    // Run built in test again, this time make sure it is empty (or throw).
                    existingClientBrains = await conn.GetAllAsync<ClientBrain>();

                    if ( existingClientBrains.Any( b => b.BrainId == job.BrainId && b.UserId == job.UserId ) )
                        throw new Exception( "ClientBrain already exists and was repaired, but is still there" );
                }

                var clientBrain = ClientBrain.CreateNew( job.BrainId, job.UserId );

                // Find the highest BrainKey then add 1...
                clientBrain.BrainKeyInt = 1;

                if ( existingClientBrains.Count > 0 )
                {
                    // With existing keys 3 and 5, BrainKeyInt becomes 6 here, and the loop raises
                    // it to 7 before the first insert. With no rows at all, the first insert uses
                    // 2.
                    clientBrain.BrainKeyInt = existingClientBrains.Max( b => b.BrainKeyInt ) + 1;
                }

                Exception? ex;
                // Retry loop for concurrency... should be fine but creating a brain is very rare... no need for cross machine locking mechanism.
                // Each DB will naturally be inconsistent.
                do
                {
                    // The increment sits at the top of the loop, so each retry after a key clash
                    // tries the next integer, for example 7, then 8, then 9.
                    clientBrain.BrainKeyInt++;

                    ex = await conn.TryInsertWithConstraintAsync( clientBrain );

                    if ( ex == null )
                        break;

                    // Only a SQLite constraint failure (code 19) whose message names the
                    // ClientBrains.BrainKey index leads to another attempt. Any other failure,
                    // including one with no inner SqliteException, is rethrown and ends the method
                    // before any access entries are written.
                    if ( ex.InnerException == null 
                         || ex.InnerException is not SqliteException sqliteEx
                         || sqliteEx.SqliteErrorCode != 19  // Unique index error... different key needed.
                         || !sqliteEx.Message.Contains( "ClientBrains.BrainKey" ) )
                        throw ex;

                } while ( true );

                // The access map holds one entry, the importing user with the access type from the
                // job's context.
                var access = new Dictionary<Guid, AccessType>();
                access.Add( job.UserId, job.AccessContext.AccessType );

                await conn.ReplaceBrainAccessEntriesAsync( job.BrainId, access );

                var existingBrain = await GetClientBrainAsync( conn, job.BrainId, null, false );

                if ( existingBrain == null )
                {
                    // The initializer sets only the id and the Restoring state, not
                    // BrainStateContext. Until something changes that state,
                    // FindCorruptedBrainsAsync and DeleteBrainIfCorruptAsync treat this brain as
                    // corrupt.
                    existingBrain = new Model.Brain()
                    {
                        Id = job.BrainId,
                        BrainState = BrainState.Restoring
                    };

                    await conn.InsertAsync( existingBrain );
                }

                // Client rows, access entries and welreLio row are saved together before any files
                // are touched; if deleting the files fails below, the records stay saved.
                await conn.SaveChangesAsync();
            }

            // Delete old brain files
            var response = coreBlobStore.DeleteAllBrainFiles( job.AccessContext );

            // Any unsuccessful response stops the import here; the database rows saved above are
            // kept and are not rolled back.
            if ( !response.IsSuccess() )
            {
                throw new Exception( "Error deleting old Brain files" );
            }

            // Create welrelio folder, and brain.db file which is needed to prevent opening during import.
            await brainDataConnectionManager.InitializeNewBrainAsync( job.AccessContext );
        }


        public bool IsAutoSyncBrain( AccessContext accessContext )
        {
            // A brain counts as auto-sync only when one stored context matches both its brain id
            // and its user id; the same brain under another user does not match.
            return autoSyncAccessContexts.Any( a => a.BrainId == accessContext.BrainId && a.UserId == accessContext.UserId );
        }

        public bool IsAttachmentsFullSyncBrain( ExtendedBrainInfo brain )
        {
            // Local brains do not have an auto sync brain context, so check their status to envoke a full sync.
            if ( brain.BrainStatus == BrainStatus.Local )
                return true;

            // For non-local brains, the brain id and user id must both match an entry in
            // attachmentsFullSyncAccessContexts.
            return attachmentsFullSyncAccessContexts.Any( a => a.BrainId == brain.Id && a.UserId == brain.UserId );
        }

        /// <summary>
        /// The meta setting key holds only welrelio id, so one index version is kept per brain on
        /// this machine no matter which user is signed in.
        /// </summary>
        private string GetIndexVersionMetaSettingName( Guid brainId )
        {
            // The setting name is the fixed prefix followed by the short form of the brain id, so
            // GetIndexVersionAsync and SetIndexVersionAsync always address the same setting for a
            // given brain.
            return "IndexVersion-" + GuidUtility.ToShortGuid( brainId );
        }

        public async Task<int> GetIndexVersionAsync( Guid brainId )
        {
            await using ( var conn = clientDataConnectionManager.GetConnection() )
            {
                var version = await conn.GetMetaSettingAsync( GetIndexVersionMetaSettingName( brainId ) );

                // A missing, empty or non-numeric value all read as version 0, so a corrupt
                // setting makes welrelio look unindexed and does not throw.
                if ( string.IsNullOrEmpty( version ) )
                    return 0;

                int value;

                // int.TryParse with default styles accepts surrounding whitespace and a sign, so "
                // 3 " reads as 3 and "-1" is returned as -1, while "3.0" falls through to 0.
                if ( int.TryParse( version, out value ) )
                    return value;

                return 0;
            }
        }

        public async Task SetIndexVersionAsync( Guid brainId, int version )
        {
            await using ( var conn = clientDataConnectionManager.GetConnection() )
            {
                // The version is stored as its plain decimal string, which is the form
                // GetIndexVersionAsync parses back.
                await conn.SetMetaSettingAsync( GetIndexVersionMetaSettingName( brainId ), version.ToString() );
                await conn.SaveChangesAsync();
            }
        }

        public async Task<DateTime> GetLastIndexIntegrityCheckDateTimeAsync( Guid brainId )
        {
            await using ( var conn = clientDataConnectionManager.GetConnection() )
            {
                var brain = await GetClientBrainAsync( conn, brainId, null, false );

                // When no brain record is found, DateTime.MinValue is returned, so any
                // elapsed-time comparison sees the check as never having run.
                return brain?.LastIndexIntegrityCheck ?? DateTime.MinValue;
            }
        }
        public async Task SetLastIndexIntegrityCheckDateTimeAsync( Guid brainId, Guid userId, DateTime dateTime )
        {
            await using ( var conn = clientDataConnectionManager.GetConnection() )
            {
                // Unlike the getters, this lookup passes the user id and true. The result is then
                // changed and saved through the same connection.
                var brain = await GetClientBrainAsync( conn, brainId, userId, true );

                brain.LastIndexIntegrityCheck = dateTime;

                conn.Update( brain );
                await conn.SaveChangesAsync();
            }
        }

        public async Task<string> GetPendingBrainIndexStateAsync( Guid brainId )
        {
            await using ( var conn = clientDataConnectionManager.GetConnection() )
            {
                var brain = await GetClientBrainAsync( conn, brainId, null, false );
                
                // A missing brain or missing value both come back as an empty string, never null.
                return brain?.PendingBrainIndexState ?? "";
            }
        }
        public async Task SetPendingBrainIndexStateAsync( Guid brainId, Guid userId, string pendingBrainIndexState )
        {
            await using ( var conn = clientDataConnectionManager.GetConnection() )
            {
                var brain = await GetClientBrainAsync( conn, brainId, userId, true );

                brain.PendingBrainIndexState = pendingBrainIndexState;

                conn.Update( brain );
                await conn.SaveChangesAsync();
            }
        }

        public void ResetLogicConnectors()
        {
            // The same semaphore guards the connector dictionary elsewhere. Only local connectors
            // are cleared; the server connectors cached in serverLogicConnectors are kept.
            connectorDictionarySemaphore.Wait();

            try
            {
                // Just clear the connectors when they need to swap keys.
                localBrainLogicConnectors.Clear();
            }
            finally
            {
                connectorDictionarySemaphore.Release();
            }
        }

        private bool AreLockedFilesInFolder( AccessContext accessContext )
        {
            var brainFolderPath = brainFilePathResolverFactory.ResolveBrainDirectory( accessContext );

            if ( !Directory.Exists( brainFolderPath ) )
            {
                // A brain folder that does not exist counts as having no locked files.
                return false;
            }

            // Lock detection renames the folder "X" to "X-m" and back. On Windows, a rename fails
            // while a file inside is held open, so the first move failing is read as a lock.
            var testName = brainFolderPath + "-m";

            try
            {
                Directory.Move( brainFolderPath, testName );
            }
            catch ( Exception ex )
            {
                logger.Error( LogMessage.Create( "Testing for lock resulted in " + ex.Message ) );

                return true;
            }

            try
            {
                Directory.Move( testName, brainFolderPath );
            }
            catch ( Exception )
            {
                logger.Error( LogMessage.Create( "Failed to rename brain folder {0} back to original folder name", testName ) );
                // If the folder cannot be moved back, it stays under the "-m" name. The exception
                // carries the AssignNewGuidError_UnknownError text rather than the IO error.
                throw new Exception( AssignNewGuidError_UnknownError );
            }

            return false;
        }

        /// <summary>
        /// Results are concatenated in a fixed order: brains with no account first, then the
        /// signed-in user's brains. For the local user id or an empty id, only the first group can
        /// appear. For example, LOCAL_USER_ID with both flags true lists the local brains once, not
        /// twice.
        /// </summary>
        public async Task<List<ExtendedBrainInfo>> GetLocalBrainsListAsync( Guid userId, bool includeLocalBrainsWithNoAccount, bool includeLocalBrainsWithServerAccount )
        {
            var results = new List<ExtendedBrainInfo>();

            // No built in account
            if ( includeLocalBrainsWithNoAccount )
            {
                var localResults = await GetLocalBrainsAsync( Account.LOCAL_USER_ID );

                results.AddRange( localResults );
            }

            // The present user
            if ( userId != Account.LOCAL_USER_ID && userId != Guid.Empty )
            {
                List<ExtendedBrainInfo> serverResults = null;

                if ( includeLocalBrainsWithServerAccount )
                {
                    serverResults = await GetLocalBrainsAsync( userId );

                    results.AddRange( serverResults );
                }
            }

            return results;
        }

        /// <summary>
        /// Has the same shape and rules as GetLocalBrainsListAsync but collects ids only, using the
        /// single-argument GetLocalBrainIdsAsync overload.
        /// </summary>
        private async Task<List<Guid>> GetLocalBrainIdsAsync( Guid userId, bool includeLocalBrainsWithNoAccount, bool includeLocalBrainsWithServerAccount )
        {
            var results = new List<Guid>();

            // No built in account
            if ( includeLocalBrainsWithNoAccount )
            {
                var localResults = await GetLocalBrainIdsAsync( Account.LOCAL_USER_ID );

                results.AddRange( localResults );
            }

            // The present user
            if ( userId != Account.LOCAL_USER_ID && userId != Guid.Empty )
            {
                List<Guid> serverResults = null;

                if ( includeLocalBrainsWithServerAccount )
                {
                    serverResults = await GetLocalBrainIdsAsync( userId );

                    results.AddRange( serverResults );
                }
            }

            return results;
        }

        public async Task<List<ExtendedBrainInfo>> GetRemoteBrainsListAsync( Guid userId )
        {
            // Local ids from both groups are collected first, so a server brain already present
            // locally under either group is left out of the remote list.
            var localBrainIds = await GetLocalBrainIdsAsync( userId, true, true );
            var results = new List<ExtendedBrainInfo>();

            // For the local user or an empty id, no server call is made and the result is empty.
            if ( userId != Account.LOCAL_USER_ID && userId != Guid.Empty )
            {
                var getBrainsResponse = await ( await GetServerLogicConnectorAsync( userId ) ).GetBrainsListAsync();

                if ( getBrainsResponse.IsSuccess() )
                {
                    var serverBrains = getBrainsResponse.Data;
                    var accessTypes = getBrainsResponse.AccessTypes;

                    // Now ADD any new remote ones.
                    foreach ( var brainInfo in serverBrains )
                    {
                        // Create a brain open with all the personal brains not currently obtained from the local db or any open directory.
                        if ( !localBrainIds.Any( id => id == brainInfo.Id ) )
                        {
                            var cachedThumbnailPath = applicationFilePathResolver.ResolveBrainThumbnailPath( brainInfo.Id, false );

                            var brainUser = await GetBrainUserAsync( userId, brainInfo.Id );

                            // Extended welrelio's in the list with access context details.
                            var accessContext = await GetAccessContextAsync( userId, brainInfo.Id, true, accessTypes?[brainInfo.Id] );

                            // Server-only brains are marked Remote with a Missing database state
                            // and carry the cached thumbnail path and the account-based user built
                            // above.
                            var extendedBrain = new ExtendedBrainInfo( brainInfo, userId, null, accessContext, null, BrainStatus.Remote, true, cachedThumbnailPath, brainUser, BrainDatabaseState.Missing );

                            results.Add( extendedBrain );
                        }
                    }

                    // Update Local Brains with Most-Up-To-Date Information from server data.
                    // We ensure here that the brains actually exist both client and server-side. We also make sure we have the most up-to-date BrainVisibility and
                    // BrainStatus values from the server.
                    UpdateLocalBrainsWithServerData( userId, serverBrains );
                }
                else
                {
                    // On failure, only the first error message is shown, or an empty one if there
                    // is none, and an empty list is returned. Local records are not updated in
                    // this case.
                    notificationManager.BroadcastNotification( Notification.CreateUserNotification( getBrainsResponse.Errors.FirstOrDefault() ?? "", userId, Notification.DurationType.Medium ) );
                }
            }

            return results;
        }

        private void UpdateLocalBrainsWithServerData( Guid userId, List<BrainInfo> serverBrains )
        {
            // The work is started on a background task and not awaited, so
            // GetRemoteBrainsListAsync returns before local records are updated. Exceptions are
            // passed to EnableExceptionLogging.
            Task.Run( async () =>
            {
                // Only brains under the user's server account are reconciled; brains with no
                // account are left alone.
                var localBrains = await GetLocalBrainsListAsync( userId, false, true );

                var localBrainLogicConnector = await GetLocalBrainLogicConnectorAsync( userId );

                foreach ( var localBrainInfo in localBrains )
                {
                    // Skip since we can't modify welrelio anyways.
                    if ( !localBrainInfo.IsAvailable )
                        continue;

                    var needsToUpdate = false;

                    // The status rules are that a brain missing from the server list becomes
                    // Local, and a brain present on it becomes Synced. For example, a Synced brain
                    // deleted on the server turns Local, and a Local brain found on the server
                    // turns Synced.
                    var foundRemoteBrain = serverBrains.Any( b => b.Id == localBrainInfo.Id );

                    // If the local brain does not exist remotely, and it was previously synced, then it is now considered a local brain.
                    if ( !foundRemoteBrain && localBrainInfo.BrainStatus != BrainStatus.Local )
                    {
                        localBrainInfo.BrainStatus = BrainStatus.Local;
                        needsToUpdate = true;
                    }

                    if ( foundRemoteBrain && localBrainInfo.BrainStatus != BrainStatus.Synced )
                    {
                        localBrainInfo.BrainStatus = BrainStatus.Synced;
                        needsToUpdate = true;
                    }

                    if ( foundRemoteBrain )
                    {
                        // Single throws if the server list holds the same id twice, and that
                        // exception ends the whole background loop.
                        var remoteBrain = serverBrains.Single( b => b.Id == localBrainInfo.Id );

                        var remoteBrainVisibility = remoteBrain.BrainVisibility;

                        if ( remoteBrainVisibility != localBrainInfo.BrainVisibility )
                        {
                            localBrainInfo.UpdateBrainVisibility( remoteBrainVisibility );
                            needsToUpdate = true;
                        }
                    }

                    // Nothing is written unless status or visibility actually changed, which
                    // avoids a database write for every listed brain.
                    if ( needsToUpdate )
                    {
                        var accessContext = await GetAccessContextAsync( userId, localBrainInfo.Id, false, null );

                        await ModifyClientBrainAsync( accessContext, async b =>
                        {
                            b.BrainStatus = localBrainInfo.BrainStatus;

                            // The visibility is saved as a brain setting through the local
                            // connector, alongside the status change on the client brain record.
                            var settings = ( await localBrainLogicConnector.GetBrainSettingListAsync( b.BrainId ) ).Data;
                            await localBrainLogicConnector.SetBrainSettingAsync( b.BrainId, settings, BrainSettingKey.Visibility,
                                localBrainInfo.BrainVisibility.ToString() );
                        } );
                    }
                }
            } ).EnableExceptionLogging( nameof( UpdateLocalBrainsWithServerData ) );
        }

        public Task<BrainUser> GetBrainUserAsync( Guid userId, Guid brainId )
        {
            // The user comes only from the in-memory account list, with no server call. An unknown
            // user id gives null, and SingleOrDefault throws if two accounts share the id.
            var account = accounts.SingleOrDefault( a => a.UserId == userId );

            if ( account != null )
            {
                return Task.FromResult( BrainUser.CreateNew( brainId, account.UserId, emailAddress: account.EmailAddress, username: account.Username,
                    firstName: account.FirstName, lastName: account.LastName, profilePictureBlobId: null ) );
            }

            return Task.FromResult( (BrainUser)null );
        }

        public async Task<int> FindAndCleanCorruptedBrainsAsync( Guid deleteThisBrainId = default( Guid ), Guid deleteBrainWithThisUserId = default( Guid ) )
        {
            // With the default arguments, every detected corrupt brain is cleaned. With a brain
            // id, the list is narrowed to that brain and user pair.
            var corruptBrains = await FindCorruptedBrainsAsync();

            // If deleteThisBrainId is provided, and this is not one of the discovered corrupt brains, find it and include it.
            if ( deleteThisBrainId != Guid.Empty )
            {
                // The user id is compared even when left at its default, so passing only a brain
                // id matches only rows whose user id is empty.
                corruptBrains = corruptBrains.Where( b => b.BrainId == deleteThisBrainId && b.UserId == deleteBrainWithThisUserId ).ToList();

                if ( corruptBrains.Count == 0 )
                {
                    logger.Info( LogMessage.Create( $"Brain {deleteThisBrainId} was not detected as corrupt but it is being deleted by request." ) );

                    // Add welrelio with the deleteThisBrainKey set.
                    await using ( var conn = clientDataConnectionManager.GetConnection() )
                    {
                        // When the requested pair was not detected as corrupt, its ClientBrain
                        // rows are read directly so they are deleted anyway.
                        var additionCorruptBrains = ( await conn.GetAllAsync<ClientBrain>() ).Where( b => b.BrainId == deleteThisBrainId && b.UserId == deleteBrainWithThisUserId );
                        corruptBrains.AddRange( additionCorruptBrains );
                    }
                }
            }

            if ( corruptBrains.Count > 0 )
            {
                logger.Info( LogMessage.Create( $"CleanCorruptedBrains - count: {corruptBrains.Count}" ) );

                // Cleaning runs on a thread-pool task but is awaited, so the returned count is
                // given only after every deletion has finished.
                await Task.Run( async () =>
                {
                    await CleanCorruptedBrainsAsync( corruptBrains );
                } );

                return corruptBrains.Count;
            }

            return 0;
        }

        public async Task<bool> DeleteBrainIfCorruptAsync( Guid brainId, Guid userId )
        {
            // Clean welrelio and reverse any changes to it.
            await using ( var conn = clientDataConnectionManager.GetConnection() )
            {
                var existing = await GetClientBrainAsync( conn, brainId, null, false );

                if ( existing == null )
                    return false;

                // Uses the same states as FindCorruptedBrainsAsync but ignores BrainStateContext,
                // so a brain in one of these states is deleted whichever user the context names.
                // True is returned only when a deletion ran.
                if ( existing.BrainState == BrainState.Queued || existing.BrainState == BrainState.BackingUp ||
                     existing.BrainState == BrainState.Restoring )
                {
                    var fileSystemEventProcessor = dependencyResolver.Resolve<IFileSystemEventProcessor>();

                    var accessContext = await GetAccessContextAsync( userId, brainId, false, null );

                    await DeleteBrainAsync( accessContext, "", fileSystemEventProcessor, false );
                    return true;
                }
            }

            return false;
        }

        private async Task<List<ClientBrain>> FindCorruptedBrainsAsync()
        {
            var corruptedBrains = new List<ClientBrain>();

            await using ( var conn = clientDataConnectionManager.GetConnection() )
            {
                // Each ClientBrain row is checked on its own, so one brain shared by two users can
                // appear twice when its state context is empty.
                var clientBrains = await conn.GetAllAsync<ClientBrain>();
                
                foreach ( var clientBrain in clientBrains )
                {
                    try
                    {
                        var existingBrain = await GetClientBrainAsync( conn, clientBrain.BrainId, null, false );

                        if ( existingBrain != null )
                        {
                            if ( existingBrain.BrainState == BrainState.Queued || existingBrain.BrainState == BrainState.BackingUp
                                                                               || existingBrain.BrainState == BrainState.Restoring )
                            {
                                // Needs in the context to have our own user id, or no user-id at all.
                                if ( string.IsNullOrEmpty( existingBrain.BrainStateContext ) || existingBrain.BrainStateContext == clientBrain.UserId.ToString() )
                                {
                                    logger.Warn( LogMessage.Create( $"Found corrupted brain {existingBrain.Id} in state {existingBrain.BrainState}." ) );

                                    // It is in a bad state, presumably from a restart, we need to clean it.
                                    corruptedBrains.Add( clientBrain );
                                }
                            }
                        }
                    }
                    catch ( Exception ex )
                    {
                        // An exception for one row is logged and skipped, so a single unreadable
                        // brain does not stop the scan of the others.
                        logger.Error( LogMessage.Create( "Exception while attempting to get corrupted brains: " + ex.Message + "\n" + ex.StackTrace ) );
                        // Ignore.
                    }
                }
            }

            return corruptedBrains;
        }

        private async Task CleanCorruptedBrainsAsync( List<ClientBrain> corruptedBrains )
        {
            // The processor is resolved once and shared by every deletion. Brains are deleted one
            // after another, each with an access context built from its own user and brain id.
            var fileSystemEventProcessor = dependencyResolver.Resolve<IFileSystemEventProcessor>();

            foreach ( var corruptedBrain in corruptedBrains )
            {
                // Clean welrelio and reverse any changes to it.

                var accessContext = await GetAccessContextAsync( corruptedBrain.UserId, corruptedBrain.BrainId, false, null );

                await DeleteBrainAsync( accessContext, "", fileSystemEventProcessor, false );
            }
        }

        public async Task<LocalBrainLogicConnector> GetLocalBrainLogicConnectorAsync( Guid userId )
        {
            // EnsureConnectorsAsync always runs before the dictionary is read, which lets entries
            // cleared by ResetLogicConnectors be refilled for this user.
            await EnsureConnectorsAsync( userId );

            return localBrainLogicConnectors[ userId ];
        }

        public async Task<ServerLogicConnectorBase> GetServerLogicConnectorAsync( Guid userId )
        {
            // A cached server connector is returned without calling EnsureConnectorsAsync.
            if ( serverLogicConnectors.TryGetValue( userId, out var existingConnector ) )
            {
                return existingConnector;
            }

            await EnsureConnectorsAsync( userId );

            // If EnsureConnectorsAsync added no entry for this user, TryGetValue leaves the result
            // null, and null is returned.
            serverLogicConnectors.TryGetValue( userId, out var newConnector );

            return newConnector;
        }
    }
}
