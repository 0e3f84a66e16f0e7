/*
 * Moves or switches the directory that holds user and brain data. ChangeBrainsDirectoryAsync first
 * rejects paths that are too long or remote, then inspects the destination: an empty one (ignoring
 * OS junk files) receives a copy of the current data, and one holding both user and brain metadata
 * is adopted as is. Other destinations are refused. A move pauses file-system events while it
 * copies, reports progress in the 10–90 range, and tries to copy entries back on failure. A switch
 * may remove local accounts, delete the old directory and reset SchemaVersion, and only a
 * successful path updates UserBrainDataDirectory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WelreLio.Client.Connectors;
using WelreLio.Client.Data;
using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;

namespace WelreLio.Client
{
    public partial class ClientLogic : IClientLogic
    {
        #region Fields

        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.ClientLogic");

        private static readonly String passwordHashSaltBase = "PLACEHOLDER_SALT";

        /// <summary>
        /// Case-sensitive match on the whole name: "U12" matches with Digits "12", but "u12" and
        /// "U" do not.
        /// </summary>
        private static readonly Regex USER_DIRECTORY_REGEX = new Regex(@"^U(?<Digits>[0-9]+)$"); // to validate that directory is a user directory

        /// <summary>
        /// Same shape as the user pattern with a leading "B", so "B7" matches and "B7a" does not.
        /// </summary>
        private static readonly Regex BRAIN_DIRECTORY_REGEX = new Regex(@"^B(?<Digits>[0-9]+)$"); // to validate that directory is a brain directory

        private static readonly String NotesFolder = "Notes";

        private static Boolean loggedDifferentBrainsPath = false;

        /// <summary>
        /// Kept lowercase because IsDirectoryEmptyExcludingJunkOSFiles lowercases each entry name
        /// before comparing against this list.
        /// </summary>
        private static readonly String[] filenamesToIgnore = new String[]
        {
            ".ds_store",
            "thumbs.db",
            "desktop.ini"
        };
        
        #endregion

        #region Others

        public async Task<ChangeBrainsDirectoryResult> ChangeBrainsDirectoryAsync(String newPath, IProgress<Double> progress = null, Boolean allowNetworkLocation = false)
        {
            // The length limit is in characters of the raw string: a 60-character path is refused
            // on Windows (limit 50) but accepted elsewhere (limit 100).
            var maxLength = BackendPlatformInfo.IsWindows ? 50 : 100;
            var oldPath = ResolveBrainsRoot();

            logger.Info($"Changing Brains directory from: '{oldPath}' to:'{newPath}'...");

            // This check runs before anything on disk is read or changed, so a refusal leaves
            // settings and files untouched.
            if (newPath.Length > maxLength)
            {
                logger.Warn("Cannot change Brains Directory. '" + newPath + "' is too long.");
                return ChangeBrainsDirectoryResult.PathTooLong;
            }

            var nativeClientUtilities = dependencyResolver.Resolve<INativeClientUtilities>();
            // When no INativeClientUtilities is resolved, the remote-path check is skipped
            // entirely.
            if (nativeClientUtilities != null && nativeClientUtilities.IsRemotePath(newPath) && !allowNetworkLocation)
            {
                logger.Warn("Cannot change Brains Directory. '" + newPath + "' is a network location.");
                return ChangeBrainsDirectoryResult.NetworkPath;
            }

            // Track if we're doing a relocation (switching to a new empty directory while keeping accounts)
            var isRelocation = false;
            bool shouldMoveOldData;

            // Enumerating a missing directory throws DirectoryNotFoundException, so newPath is
            // expected to exist here.
            if (IsDirectoryEmptyExcludingJunkOSFiles(newPath))
            {
                shouldMoveOldData = true;
            }
            else if (TryGetMetaData(newPath, out List<UserMetaData> userMetaDataInNewFolder, out List<BrainMetaData> brainMetaDataInNewFolder) 
                  && userMetaDataInNewFolder.Count > 0 && brainMetaDataInNewFolder.Count > 0)
            {
                // Adopting the destination needs both user and brain metadata. If local brains are
                // loaded and the old folder also has brain metadata on disk, the two sets cannot
                // be merged. If the old folder has none, the switch counts as a relocation and
                // accounts are kept.
                if (ClientBrains.Count > 0)
                {
                    // They would like to move the data from their old folder to the new folder, but there are data in both locations
                    if (TryGetMetaData(oldPath, out List<UserMetaData> userMetaDataInOldFolder, out List<BrainMetaData> brainMetaDataInOldFolder) && brainMetaDataInOldFolder.Count > 0)
                    {
                        logger.Warn($"Cannot change Brains Directory. There are Brains both in the old folder ({brainMetaDataInOldFolder.Count}) and the new folder ({brainMetaDataInNewFolder.Count}). We cannot merge these two directories.");
                        return ChangeBrainsDirectoryResult.CannotMergeExistingBrains;
                    }
                    else
                    {
                        logger.Info($"Source has no brain data on disk — treating destination brains as relocation target (ClientBrains: {ClientBrains.Count}, destination brains: {brainMetaDataInNewFolder.Count}).");
                        isRelocation = true;
                    }
                }

                logger.Info("The original Brains folder is empty. The new selected Brains folder has some Brain information that will be used.");
                shouldMoveOldData = false;
            }
            else
            {
                logger.Warn("Cannot change Brains Directory. '" + newPath + "' is neither empty nor contains any existing brains");

                // If we have local brains, but it wasn't possible to move them to a non-empty folder,
                // then we cannot allow the change.
                if (ClientBrains.Count > 0)
                {
                    // This is reached only when the destination holds entries but no usable
                    // metadata. The result tells the caller whether local brains were present.
                    return ChangeBrainsDirectoryResult.DestinationNotEmptyWithLocalBrains;
                }
                else
                {
                    return ChangeBrainsDirectoryResult.DestinationNotEmptyNoExistingBrains;
                }
            }

            // Log what we're going to do with the data but don't display anything to user.
            if (shouldMoveOldData)
            {
                logger.Info($"Moving brain data from '{oldPath}' to '{newPath}'");
            }
            else
            {
                logger.Info("Switching to existing brain data at '" + newPath + "'");
            }

            var unexpectedEntriesExist = false;
            if (Directory.Exists(oldPath))
            {
                // Only top-level entries are listed. Names starting with "." and the exact name
                // "device.info" (ordinal, case-sensitive) are left out.
                var oldPathExistingFiles = Directory.EnumerateFileSystemEntries(oldPath, "*", SearchOption.TopDirectoryOnly)
                                                    .Where(file => !Path.GetFileName(file).StartsWith(".", StringComparison.Ordinal) &&
                                                                   !Path.GetFileName(file).Equals("device.info", StringComparison.Ordinal));

                var existingAccountsInOldDirectory = new List<string>();
                // Each account's expected folder is the old root joined with its AccountKey,
                // matched against the enumerated paths as full strings.
                foreach (var account in new List<Account>(Accounts))
                {
                    existingAccountsInOldDirectory.Add(Path.Combine(oldPath, account.AccountKey));
                }

                // True when the old root holds anything besides account folders. Example: entries
                // A1, A2 and Temp with accounts A1 and A2 leave Temp, so the result is true.
                unexpectedEntriesExist = oldPathExistingFiles.Except(existingAccountsInOldDirectory).Any();
            }

            if (shouldMoveOldData)
            {
                // The destination holds at most ignored OS files at this point. Deleting it with
                // those files lets the copy create it fresh.
                Directory.Delete(newPath, true);   // new directory needs to be empty or non-existent

                // Report initial progress
                progress?.Report(10.0);

                // Pause file system events during the directory copy
                var fileSystemEventProcessor = dependencyResolver.Resolve<IFileSystemEventProcessor>();
                Boolean accountMoveSuccess = false;
                // Disposing the handle at the end of the block resumes event processing, even if a
                // copy throws.
                using (fileSystemEventProcessor.GetPauseHandle())
                {
                    // With stray entries in the old root, only the account folders are copied one
                    // by one. Otherwise the whole root is copied in one call.
                    if (unexpectedEntriesExist && Accounts.Count > 0)
                    {
                        accountMoveSuccess = true;
                        // Move the directory for each account
                        var accountIndex = 0;
                        var totalAccounts = Accounts.Count;
                        foreach (var account in new List<Account>(Accounts))
                        {
                            // Calculate progress range for this account's directory
                            var startProgress = 10.0 + (80.0 * accountIndex / totalAccounts);
                            // The 10–90 band is split evenly across accounts. With 4 accounts,
                            // index 1 gets 30–50, and a child report of 50 maps to 40.
                            var endProgress = 10.0 + (80.0 * (accountIndex + 1) / totalAccounts);

                            IProgress<double> accountProgress = null;
                            if (progress != null)
                            {
                                accountProgress = new Progress<double>(p =>
                                {
                                    var mappedProgress = startProgress + ((endProgress - startProgress) * p / 100.0);
                                    progress.Report(mappedProgress);
                                });
                            }

                            // The first failed copy stops the loop. Folders already copied stay in
                            // newPath.
                            if (!FileManager.CopyDirectory(Path.Combine(oldPath, account.AccountKey), Path.Combine(newPath, account.AccountKey), accountProgress))
                            {
                                accountMoveSuccess = false;
                                break;
                            }
                            accountIndex++;
                        }

                        if (accountMoveSuccess)
                        {
                            progress?.Report(90.0);
                        }
                    }
                    else
                    {
                        IProgress<double> copyProgress = null;
                        if (progress != null)
                        {
                            // Map directory copy progress from 10-90%
                            copyProgress = new Progress<double>(p =>
                            {
                                var mappedProgress = 10.0 + (80.0 * p / 100.0);
                                progress.Report(mappedProgress);
                            });
                        }

                        // Whole-root copy with its 0–100 progress scaled into 10–90, so 50 becomes
                        // 50 and 100 becomes 90.
                        accountMoveSuccess = FileManager.CopyDirectory(oldPath, newPath, copyProgress);
                        if (accountMoveSuccess)
                        {
                            progress?.Report(90.0);
                        }
                    }
                }

                if (!accountMoveSuccess)
                {
                    // Copy-back is attempted only when the per-account path was taken. After a
                    // failed whole-root copy the result is MoveOperationFailed with no restore.
                    if (unexpectedEntriesExist)
                    {
                        var restoreSuccess = true;
                        using (fileSystemEventProcessor.GetPauseHandle())
                        {
                            // Each top-level entry now in newPath is copied back under the same
                            // name in the old root.
                            foreach (var fileSystemEntry in Directory.EnumerateFileSystemEntries(newPath, "*", SearchOption.TopDirectoryOnly))
                            {
                                var restoredSuccessfully = FileManager.CopyDirectory(fileSystemEntry, Path.Combine(oldPath, Path.GetFileName(fileSystemEntry)));
                                // Accumulating with &= still attempts every entry but reports
                                // failure if any single one failed.
                                restoreSuccess &= restoredSuccessfully;
                            }
                        }

                        if (!restoreSuccess)
                        {
                            logger.Error("Failed to restore files after move operation failed.");
                            return ChangeBrainsDirectoryResult.RestoreOperationFailed;
                        }
                    }

                    logger.Warn("Moving Brains directory failed.");
                    return ChangeBrainsDirectoryResult.MoveOperationFailed;
                }

                // The setting changes only after every copy succeeded. The old directory is not
                // deleted on this path.
                _coreSettings.UserBrainDataDirectory = newPath;
            }
            else
            {
                if (isRelocation)
                {
                    logger.Info("Relocation: keeping existing accounts, cleaning up old directory.");
                }
                else
                {
                    // Switching to different existing data - remove accounts and clean up old directory
                    foreach (var account in new List<Account>(Accounts))
                    {
                        await RemoveAccountAsync(account);
                    }
                }
                _coreSettings.UserBrainDataDirectory = newPath;

                // The old root is deleted only when it held nothing beyond account folders and the
                // entries filtered out above.
                if (!unexpectedEntriesExist)
                {
                    if (Directory.Exists(oldPath))
                    {
                        FileManager.DeleteDirectory(oldPath, true);
                    }
                }
            }

            progress?.Report(95.0);
            logger.Info("Changing Brains directory was completed successfully.");
            
            // Only force migration when switching to existing data, not when data was moved or relocated
            if (!shouldMoveOldData && !isRelocation)
            {
                logger.Info("Setting SchemaVersion to 0 to force migration of data at new location.");
                _coreSettings.SchemaVersion = 0;
            }
            
            progress?.Report(100.0);
            return ChangeBrainsDirectoryResult.Success;
        }

        #endregion

        #region Utility

        /// <summary>
        /// Determines whether a directory is considered "empty" by ignoring standard OS junk files.
        /// This is more efficient than counting all entries as it stops at the first real file found.
        /// </summary>
        /// <param name="directoryPath">The path to the directory to check.</param>
        /// <returns>True if the directory contains no files/folders other than OS junk files, false otherwise.</returns>
        private static Boolean IsDirectoryEmptyExcludingJunkOSFiles(String directoryPath)
        {
            // Returns at the first entry not in the ignore list. Names are lowercased first, so
            // "Thumbs.db" counts as junk. A directory with no entries returns true.
            foreach (var entry in Directory.EnumerateFileSystemEntries(directoryPath))
            {
                var fileName = Path.GetFileName(entry).ToLower();
                if (!filenamesToIgnore.Contains(fileName))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Carries two lists given at construction, stored by reference. No message is passed to
        /// the base Exception.
        /// </summary>
        private class BrainKeyConflictException : Exception
        {
            public readonly List<Tuple<Int32, Int32>> ConflictedKeyPairs;
            public readonly List<Int32> AvailableBrainKeys;

            public BrainKeyConflictException(List<Tuple<Int32, Int32>> conflictedKeyPairs, List<Int32> availableBrainKeys)
            {
                ConflictedKeyPairs = conflictedKeyPairs;
                AvailableBrainKeys = availableBrainKeys;
            }
        }
        #endregion
    }
}
