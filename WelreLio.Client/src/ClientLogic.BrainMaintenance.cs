/*
 * Gives a brain a new GUID in several steps. It checks admin access and that the brain's settings
 * can be read, then marks the brain as AssigningNewId. Next it backs up Brain.db and rewrites the
 * GUID inside it. It then walks each thought folder: note files are rewritten, GUID-named images
 * are renamed and the folder itself is renamed, all through one GuidTransformer. Finally it
 * updates the meta database, refreshes the client brain list and creates a sync point under the
 * new GUID. Progress goes 1, 5, 15, 25, then up to 95 per folder, and ends at 100.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Client;

public partial class ClientLogic : IClientLogic
{
    /// <summary>
    /// Gives an owner's network a new GUID, reporting progress from 1 to 100. Only welrelio database
    /// is rolled back on failure; later steps return an error without undoing earlier ones.
    /// </summary>
    public async Task<BasicResponse> AssignNewGuidAsync(AccessContext accessContext, Action<int> updateProgress)
    {
        // Non-admin callers are rejected before anything is read or changed.
        if (accessContext.AccessType != AccessType.Admin)
        {
            return BasicResponse.CreateError(AssignNewGuidError_NotAdmin);
        }

        var localConnector = await GetLocalBrainLogicConnectorAsync(accessContext.UserId);
        
        // The settings list is read for the old id as a check that the local connector answers; a
        // failure returns before the brain state changes.
        var syncPointResponse = await localConnector.GetBrainSettingListAsync(accessContext.BrainId);
        var nativeCoreUtilities = dependencyResolver.Resolve<INativeCoreUtilities>();
        
        if (!syncPointResponse.IsSuccess())
        {
            return BasicResponse.CreateError(AssignNewGuidError_UnknownError);
        }

        updateProgress(1);
        
        // The state is set to AssigningNewId before any file is touched.
        await SetBrainStateAsync(accessContext, BrainState.AssigningNewId);

        var oldGuid = accessContext.BrainId;
        var newGuid = Guid.NewGuid();
        logger.Info(LogMessage.Create("Changing Brain GUID from {0} to {1}", oldGuid, newGuid));

        // Pooled SQLite connections can hold database files open, so the pools are cleared before
        // the lock check and the later file copies and moves.
        SqliteConnection.ClearAllPools();
        if (AreLockedFilesInFolder(accessContext))
        {
            // The state was already set to AssigningNewId, so it is moved to Warning before
            // returning.
            await SetBrainStateAsync(accessContext, BrainState.Warning);
            return BasicResponse.CreateError(AssignNewGuidError_CantRenameFolder);
        }
        
        var brainFolder = brainFilePathResolverFactory.ResolveBrainDirectory(accessContext);
        updateProgress(5);
        
        // Create a backup of welreLio.db file
        var brainDbPath = Path.Combine(brainFolder, "Brain.db");
        // Any earlier .bak is deleted first because File.Copy without overwrite throws if the
        // target exists.
        var brainDbBackupPath = brainDbPath + ".bak";
        if (File.Exists(brainDbBackupPath))
        {
            File.Delete(brainDbBackupPath);
        }
        File.Copy(brainDbPath, brainDbBackupPath);
        updateProgress(15);

        try
        {
            // With await using, the connection is disposed when the try block ends, before the
            // catch runs or the next step begins.
            await using var brainDataConnection = brainDataConnectionManager.GetConnection(accessContext, nameof(AssignNewGuidAsync));
            await brainDataConnection.ChangeBrainGuidInBrainDatabaseAsync(newGuid);
            await brainDataConnection.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create("Failed to change brain guid - old database will be restored. Exception: {0}", ex));
            // The connection opened above went back to the pool, so pooled handles are released
            // again before the database files are moved.
            SqliteConnection.ClearAllPools();
            
            // Change the database back
            if (File.Exists(brainDbPath + ".failed"))
            {
                File.Delete(brainDbPath + ".failed");
            }
            // The partly changed database is kept as Brain.db.failed. Any older .failed file was
            // deleted first because File.Move throws on an existing target. The backup then takes
            // back the original name.
            File.Move(brainDbPath, brainDbPath + ".failed");
            File.Move(brainDbBackupPath, brainDbPath);

            await SetBrainStateAsync(accessContext, BrainState.Warning);
            return BasicResponse.CreateError(AssignNewGuidError_UnknownError);
        }

        updateProgress(25);

        try
        {
            // This one transformer is used for note contents, image names and folder names in
            // every thought folder.
            var transformer = new GuidTransformer(oldGuid, newGuid);

            // Cycle through each thought folder, updating any markdown files.
            var directories = Directory.GetDirectories(brainFolder);
            var count = directories.Count();
            var currentCount = 0;
            foreach (var thoughtFolder in directories)
            {
                // Get the Thought guid from the folder name
                if (Guid.TryParseExact(Path.GetFileName(thoughtFolder), "D", out var thoughtGuidOld) && thoughtGuidOld != Guid.Empty)
                {
                    NoteTransformationLogic.UpdateNoteFileIfExists(oldGuid, newGuid, transformer, Path.Combine(thoughtFolder, NotesFolder, FileManager.GetNotesFileName(NoteType.PlainText)), NoteType.PlainText);
                    NoteTransformationLogic.UpdateNoteFileIfExists(oldGuid, newGuid, transformer, Path.Combine(thoughtFolder, NotesFolder, FileManager.GetNotesFileName(NoteType.MarkdownText)), NoteType.MarkdownText);
                    foreach (var notesFile in Directory.GetFiles(thoughtFolder, "*.md"))
                    {
                        NoteTransformationLogic.UpdateNoteFileIfExists(oldGuid, newGuid, transformer, notesFile, NoteType.MarkdownText);
                    }

                    // Also include images
                    var imageFolder = Path.Combine(thoughtFolder, ".data", "md-images");
                    if (Directory.Exists(imageFolder))
                    {
                        foreach (var image in Directory.GetFiles(imageFolder))
                        {
                            // An image whose file name parses as a GUID is renamed to
                            // transformer.GetGuid of that GUID, keeping its extension.
                            if (File.Exists(image) && Guid.TryParse(Path.GetFileNameWithoutExtension(image), out var oldImageGuid))
                            {
                                // Rename the image file with the new guid
                                var newImageGuid = transformer.GetGuid(oldImageGuid);
                                var newImage = Path.Combine(Path.GetDirectoryName(image), newImageGuid + Path.GetExtension(image));
                                File.Move(image, newImage);
                            }
                        }
                    }

                    // Now rename the actual Thought folder
                    nativeCoreUtilities.LockReadOnlyFolder(thoughtFolder, false);
                    Directory.Move(thoughtFolder, Path.Combine(brainFolder, transformer.GetGuid(thoughtGuidOld).ToString()));
                }

                ++currentCount;
                // With 4 folders, after the second one this gives 25 + (int)(2/4 * 70) = 60, and
                // the last gives 95. With no folders the loop never runs, so there is no division
                // by zero.
                updateProgress(25 + (int) ((float) currentCount/count * 70));
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create("Failed to make a change in the thought folder. Exception: {0}", ex));
            // This returns without undoing folders already renamed or the Brain.db change, and the
            // state stays AssigningNewId.
            return BasicResponse.CreateError(AssignNewGuidError_UnknownError);
        }
        
        updateProgress(95);

        // Now update the databases
        try
        {
            await using var metaConnection = clientDataConnectionManager.GetConnection();
            // If this fails, the files and Brain.db already carry the new GUID while the meta
            // database keeps the old one.
            await metaConnection.ChangeBrainGuidInMetaDatabaseAsync(oldGuid, newGuid);
            await metaConnection.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create("Failed to change brain guid in meta database. Exception: {0}", ex));
            return BasicResponse.CreateError(AssignNewGuidError_UnknownError);
        }

        await RefreshClientBrainsAsync();
        
        // The sync point is created for the new GUID, and its settings are then read to confirm
        // the brain answers under the new id.
        await localConnector.CreateSyncPointIfNeededAsync(newGuid);
        updateProgress(100);

        var newSyncPointState = await localConnector.GetBrainSettingListAsync(newGuid);
        
        if (!newSyncPointState.IsSuccess())
        {
            return BasicResponse.CreateError(AssignNewGuidError_UnknownError);
        }
        
        // The new GUID and user id are passed explicitly because accessContext.BrainId still holds
        // the old GUID.
        await SetBrainStateAsync(newGuid, accessContext.UserId, BrainState.Available);
        return BasicResponse.CreateSuccess();
    }
}
