using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
#pragma warning disable CS1998
namespace WelreLio.Core.FileSystem
{
    public class FileManager
    {
        private static readonly ILogger logger;

        /// <summary>
        /// Keep in sync with the file dialog filters that rely on this extension.
        /// </summary>
        public const string BRAINARCHIVE_EXT = ".brz"; //Do not change: Users use this to select files in file dialog.

        public const string BRAIN_FOLDER_FILES = "Files";
        public const string THOUGHT_DATA_FOLDER = ".data";
        public const string MARKDOWN_IMAGES_FOLDER = "md-images";
        public const string THOUGHT_NOTES_FOLDER = "Notes";
        public const string THOUGHT_NOTES_FILE_NO_EXTENSION = "Notes";
        public const string THOUGHT_ICON_FILE = "Icon.png";
        public const string FILE_PREFIX = "file://";
        public const string HIDDEN_ATTACHMENTS_TEXT_FOLDER = "attachments-text";
        public const string DIRECTORY_STATE_FILE_NAME = "directoryState.json";

        public const string LOCAL_SYNC_FILE = "local.brz";
        public const string REMOTE_SYNC_FILE = "remote.brz";

        public const string WALLPAPER_NAME = "wallpaper";

        public const string THEME_WALLPAPER_FILE_NAME = "wallpaper.png";
        public const string SAVED_REPORT_FILENAME_PREFIX = "report_";
        public const string THEME_DATA_FILE_NAME = "data.json";

        //  Two extensions are being used, we  kept the old one so the debug version doesn't receive import errors with unknown file extension.
        public const string OLD_THEME_ZIPPED_FILE_EXTENSION = ".Brain9Theme";
        public const string THEME_ZIPPED_FILE_EXTENSION = ".BrainTheme";

        // Created in the application data directory to present information about the device to server.
        public const string DEVICE_INFO_FILE = "device.info";

        public const int WINDOWS_MAX_TOTAL_PATH_LENGTH = 260;
        public const int WINDOWS_MAX_FOLDER_PATH_LENGTH = 247;

        private readonly CoreFilePathResolver coreFilePathResolver;
        private readonly ISyncDataStore syncDataStore;
        private readonly INativeCoreUtilities nativeCoreUtilities;

        public static DateTime LastImageDownloadStartTime { get; set; }

        public static string GetNotesFileName(NoteType noteType)
        {
            string extension = null;
            switch (noteType)
            {
                case NoteType.MarkdownText:
                    extension = ".md";
                    break;
                case NoteType.PlainText:
                    extension = ".txt";
                    break;
                //Rich text notes are kept in notes.html.
                case NoteType.RichNoteWithNoParagraphGaps:
                case NoteType.RichNoteWithParagraphGaps:
                    return "notes.html";
                default:
                    // Any NoteType without a case here throws, so new note types must be added to
                    // this switch.
                    throw new Exception($"Unknown NoteType {noteType}");
            }

            // For example, MarkdownText gives "Notes.md", while rich text gives the lowercase
            // "notes.html".
            return THOUGHT_NOTES_FILE_NO_EXTENSION + extension;
        }

        static FileManager()
        {
            logger = LogManager.GetLogger("WelreLio.Core.FileSystem.FileManager");
            // Registers the code-page encodings, which .NET does not provide by default, once for
            // the whole process before any FileManager code runs.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public FileManager(CoreFilePathResolver coreFilePathResolver, ISyncDataStore syncDataStore,
            INativeCoreUtilities nativeCoreUtilities)
        {
            this.coreFilePathResolver = coreFilePathResolver;
            this.syncDataStore = syncDataStore;
            this.nativeCoreUtilities = nativeCoreUtilities;
        }

        /// <summary>
        /// Deletes a file with error handling
        /// </summary>
        /// <param name="path">path to file</param>
        /// <returns>true if the file was deleted</returns>
        public static bool DeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ee)
            {
                logger.Warn(LogMessage.Create($"An Exception was caught while trying to delete file [{path}]: {ee}"));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes the specified directory and any embedded files and directories.
        /// </summary>
        /// <param name="path">The directory path</param>
        /// <param name="attemptToFixReadonlyExceptions">If we run into an UnauthorizedAccessException, iterate through all files and clear their read-only attribute</param>
        /// <returns>Returns {bool} true if the target directory was deleted or does not exist.</returns>
        public static bool DeleteDirectory(string path, bool attemptToFixReadonlyExceptions = true)
        {
            if (Directory.Exists(path))
            {
                try
                {
                    Directory.Delete(path, true);
                }
                catch (UnauthorizedAccessException)
                {
                    try
                    {
                        if (!attemptToFixReadonlyExceptions)
                        {
                            // This rethrow is caught by the inner catch below, so the result is
                            // still false rather than an exception.
                            throw;
                        }

                        // Read-only files make a recursive delete fail, so their attribute is
                        // cleared before a second attempt.
                        foreach (var file in Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories))
                        {
                            var f = new FileInfo(file);
                            f.IsReadOnly = false;
                        }

                        Directory.Delete(path, true);
                    }
                    catch (Exception ee)
                    {
                        logger.Warn(LogMessage.Create($"An Exception was caught while trying to delete directory [{path}]: {ee}"));
                        return false;
                    }
                }
                catch (Exception ee)
                {
                    logger.Warn(LogMessage.Create($"An Exception was caught while trying to delete directory [{path}]: {ee}"));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Saves the given stream to a remote sync file.
        /// It does not care about the content of the stream.
        /// </summary>
        /// <param name="syncId">The syncId for the remote sync.</param>
        /// <param name="offset">offset where the data should be appended</param>
        /// <param name="sourceStream">source stream.</param>
        public async Task SaveRemoteWorkingSyncZipChunkAsync(Guid syncId, long offset, Stream sourceStream)
        {
            Stream destinationStream = null;
            try
            {
                // Opening is retried for transient failures; the numbers are the retry count and
                // the delay.
                await Utils.CatchExceptionsAndRetryAsync(5, 100, async () =>
                {
                    destinationStream = await syncDataStore.GetStreamAsync(syncId, SyncDataType.Root,
                        REMOTE_SYNC_FILE, FileAccess.Write, 0, 0);
                });

                if (destinationStream.Length > offset)
                {
                    logger.Info(LogMessage.Create(
                        $"Existing delta file length is {destinationStream.Length:#,0}. Ignoring last {destinationStream.Length - offset:#,0} bytes for a position of {offset:#,0}."));
                }

                // A chunk sent again after a partial upload overwrites from its offset instead of
                // being appended twice.
                destinationStream.Position = offset;

                await sourceStream.CopyToAsync(destinationStream);
            }
            finally
            {
                if (destinationStream != null)
                {
                    await destinationStream.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Recycles the whole trash root, across all brains.
        /// </summary>
        public void DeleteTempTrashDir()
        {
            nativeCoreUtilities.RecycleDirectory(coreFilePathResolver.ResolveTrashRoot());
        }

        public void DeleteBrainTrashDir(AccessContext accessContext)
        {
            nativeCoreUtilities.RecycleDirectory(coreFilePathResolver.ResolveBrainTrashDirectory(accessContext.BrainId));
        }

        /// <summary>
        /// Move or copy given file with error handling
        /// </summary>
        /// <param name="source">Source file, will be removed by the move or untouched on copy</param>
        /// <param name="destination">Target file name</param>
        /// <param name="move">do a move operation or a copy operation</param>
        /// <returns>true if the move or copy operation was successful</returns>
        public static bool MoveOrCopyFile(string source, string destination, bool move)
        {
            try
            {
                if (move)
                {
                    File.Move(source, destination);
                }
                else
                {
                    File.Copy(source, destination);
                }

                return true;
            }
            catch (Exception e)
            {
                logger.Warn(
                    LogMessage.Create("Cannot move [{0}] to [{1}] [{2}]", source, destination, e.ToString()));
            }

            return false;
        }

        /// <summary>
        /// Do an atomic move of a directory and its contents.
        /// </summary>
        /// <remarks>This is the version that does not use progress reporting for backwards compatibility</remarks>
        /// <param name="sourcePath">The path of the directory to move.</param>
        /// <param name="destinationPath">The path that will receive the directory.</param>
        /// <param name="deleteOldLocation">Usually true. Will be false if we are copying, not just moving.</param>
        /// <param name="useMoveOnly">False unless there is a problem.</param>
        /// <param name="useCopyOnly">False unless there is a problem.</param>
        public static bool CopyDirectory(string sourcePath, string destinationPath, bool deleteOldLocation = true,
            bool useMoveOnly = false, bool useCopyOnly = false)
        {
            return CopyDirectory(sourcePath, destinationPath, null, deleteOldLocation, useMoveOnly, useCopyOnly);
        }

        /// <summary>
        /// Do an atomic move of a directory and its contents.
        /// </summary>
        /// <param name="sourcePath">The path of the directory to move.</param>
        /// <param name="destinationPath">The path that will receive the directory.</param>
        /// <param name="progress">progress interface</param>
        /// <param name="deleteOldLocation">Usually true. Will be false if we are copying, not just moving.</param>
        /// <param name="useMoveOnly">False unless there is a problem.</param>
        /// <param name="useCopyOnly">False unless there is a problem.</param>
        public static bool CopyDirectory(string sourcePath, string destinationPath, IProgress<double> progress,
            bool deleteOldLocation = true, bool useMoveOnly = false, bool useCopyOnly = false)
        {
            if (File.Exists(sourcePath))
            {
                logger.Warn(LogMessage.Create("Cannot move [{0}] to [{1}]. Source is a file.",
                    sourcePath, destinationPath));
                return false;
            }

            if (!Directory.Exists(sourcePath))
            {
                logger.Warn(LogMessage.Create("Cannot move [{0}] to [{1}]. Source does not exist.",
                    sourcePath, destinationPath));
                return false;
            }

            if (Directory.Exists(destinationPath))
            {
                logger.Warn(LogMessage.Create("Cannot move [{0}] to [{1}]. Destination exists.",
                    sourcePath, destinationPath));
                return false;
            }

            if (File.Exists(destinationPath))
            {
                logger.Warn(LogMessage.Create("Cannot move [{0}] to [{1}]. Destination exists and is a file.",
                    sourcePath, destinationPath));
                return false;
            }


            var source = new DirectoryInfo(sourcePath);
            var destination = new DirectoryInfo(destinationPath);

            var success = false;
            IOException ioException = null;

            // A copy must keep the source, so a plain move is never tried.
            if (!deleteOldLocation)
            {
                useCopyOnly = true;
            }

            if (!useCopyOnly)
            {
                try
                {
                    // Directory.Move only works within one volume; an IOException here leads to
                    // the copy fallback below, unless useMoveOnly is set.
                    Directory.Move(sourcePath, destinationPath);
                    success = true;
                }
                catch (IOException ee)
                {
                    ioException = ee;
                    logger.Warn(LogMessage.Create(
                        "A System.IOException was caught while trying to move [{0}] to [{1}]. Possibly not the same volume. Attempting to move entities individually. Exception message: {2}",
                        sourcePath, destinationPath, ee.Message));
                }
                catch (Exception ee)
                {
                    logger.Warn(LogMessage.Create(
                        "A System.Exception was caught while trying to move [{0}] to [{1}]. Exception message: {2}",
                        sourcePath, destinationPath, ee.Message));
                }
            }

            // Other exceptions from the move do not set ioException, so they never lead to a copy
            // and the call fails.
            if (useCopyOnly || ((!useMoveOnly) && ioException != null))
            {
                Directory.CreateDirectory(destination.FullName);
                try
                {
                    //create directory tree
                    foreach (var dirPath in
                             Directory.EnumerateDirectories(sourcePath, "*", SearchOption.AllDirectories))
                    {
                        // Relative paths are cut at the source's full path plus one separator, so
                        // sourcePath must resolve to the same prefix that enumeration returns.
                        var newDirectorypath = dirPath.Substring(source.FullName.Length + 1);
                        Directory.CreateDirectory(Path.Combine(destination.FullName, newDirectorypath));
                    }

                    //copy all files
                    var allFiles = Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories).ToList();
                    var totalCopiesNeeded = allFiles.Count;
                    var completedCopiesNeeded = 0;
                    foreach (var srcPath in allFiles)
                    {
                        var subPath = srcPath.Substring(source.FullName.Length + 1);
                        var dstPath = Path.Combine(destination.FullName, subPath);

                        File.Copy(srcPath, dstPath);
                        completedCopiesNeeded++;
                        // Progress goes from 0 to 100 by file count, not bytes. An empty tree
                        // reports nothing.
                        if (progress != null && totalCopiesNeeded > 0)
                        {
                            var percentage =
                                (double)completedCopiesNeeded / (double)totalCopiesNeeded * 100;
                            progress.Report(percentage);
                        }
                    }

                    success = true;
                }
                catch (Exception ee)
                {
                    logger.Warn(LogMessage.Create(
                        "An Exception was caught while trying to move individual entities from [{0}] to [{1}]. Exception message: {2}",
                        sourcePath, destinationPath, ee.Message));
                }
            }

            if (success)
            {
                if (deleteOldLocation)
                {
                    // The source is removed only after a full move or copy succeeded.
                    DeleteDirectory(sourcePath);
                }
            }
            else
            {
                // A failed copy may leave a half-built destination, so it is removed. The
                // destination was checked to be absent at the start, so this never deletes data
                // that existed before the call.
                DeleteDirectory(destinationPath);
            }

            return success;
        }

        public static void WriteToZipOutputStream(ZipOutputStream zipOutputStream, string entryPath,
            string sourceFilePath)
        {
            using (var inputStream = File.OpenRead(sourceFilePath))
            {
                WriteToZipOutputStream(zipOutputStream, entryPath, inputStream);
            }
        }

        public static void WriteToZipOutputStream(ZipOutputStream zipOutputStream, string entryPath, Stream inputStream, int compressionLevel = 6)
        {
            var zipEntry = new ZipEntry(ZipEntry.CleanName(entryPath));
            zipOutputStream.PutNextEntry(zipEntry);
            // The level is set after PutNextEntry, so it applies to this entry's data.
            zipOutputStream.SetLevel(compressionLevel);

            var buffer = new byte[50 * 1000];
            int count;

            while ((count = inputStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                var retryCount = 0;
                var success = false;
                var retrySleepMilliseconds = 1000;
                // Up to 9 attempts per buffer, with waits that double from 1s: 1, 2, 4, 8, 16,
                // then 30s each, about 151s in all before the last error is rethrown.
                while (retryCount <= 8 && !success)
                {
                    try
                    {
                        zipOutputStream.Write(buffer, 0, count);
                        success = true;
                    }
                    catch (Exception e)
                    {
                        if (retryCount == 8)
                        {
                            throw;
                        }

                        logger.Info(LogMessage.Create(
                            $"zipOutputStream.Write exception {e} on retry {retryCount}. Sleeping for {retrySleepMilliseconds} and will retry."));
                        // This blocks the calling thread while it waits.
                        Thread.Sleep(retrySleepMilliseconds);
                        retryCount++;
                        retrySleepMilliseconds = Math.Min(retrySleepMilliseconds * 2, 30 * 1000);
                    }
                }

                if (retryCount > 0)
                {
                    logger.Info(LogMessage.Create($"zipOutputStream.Write recovered using {retryCount} retries."));
                }
            }

            zipOutputStream.CloseEntry();
        }

        /// <summary>
        /// Moves legacy user and brain folders that are missing at the destination, and removes emptied legacy folders.
        /// </summary>
        /// <returns>The number of folders moved.</returns>
        public static int MoveMissingUserAndBrainFolders(string legacyBrains, string destBrains)
        {
            var numberOfMoves = 0;
            // Only directories with a three-character name starting with "U" are moved, and inside
            // them, "B" plus two characters.
            foreach (var legacyUserFolder in Directory.EnumerateDirectories(legacyBrains, "U??"))
            {
                var destUserFolder = Path.Combine(destBrains, Path.GetFileName(legacyUserFolder));
                if (!Directory.Exists(destUserFolder))
                {
                    // A user folder that is missing at the destination moves whole; otherwise only
                    // its missing brain folders move.
                    Directory.Move(legacyUserFolder, destUserFolder);
                    numberOfMoves++;
                }
                else
                {
                    //Move brain folder
                    foreach (var legacyUserBrainFolder in Directory.EnumerateDirectories(legacyUserFolder, "B??"))
                    {
                        var destUserBrainFolder = Path.Combine(destUserFolder, Path.GetFileName(legacyUserBrainFolder));
                        if (!Directory.Exists(destUserBrainFolder))
                        {
                            Directory.Move(legacyUserBrainFolder, destUserBrainFolder);
                            numberOfMoves++;
                        }
                    }

                    // Brain folders that already exist at the destination stay behind, so the
                    // legacy user folder is deleted only once it is completely empty.
                    if (Directory.GetDirectories(legacyUserFolder).Length == 0 &&
                        Directory.GetFiles(legacyUserFolder).Length == 0)
                    {
                        Directory.Delete(legacyUserFolder);
                    }
                }
            }

            if (Directory.GetDirectories(legacyBrains).Length == 0 && Directory.GetFiles(legacyBrains).Length == 0)
            {
                // Deleted only when nothing at all is left, so files that were not moved keep the
                // legacy root.
                Directory.Delete(legacyBrains);
            }

            return numberOfMoves;
        }
    }
}
