/*
 * Stores the working files of one sync run on disk, under a per-sync directory from the path
 * resolver, with one single-letter subfolder for each SyncDataType. Every member that takes a file
 * name resolves it through GetDirectory and then CombineWithinDirectory, so a name that climbs out
 * of its subfolder is rejected before any I/O. Callers get readers, writers and streams that they
 * must dispose, and can move or copy files between subfolders or out to an arbitrary path.
 * Uploaded data arrives as numbered chunk files, which WriteChunkAsync writes and
 * FinalizeBlobAsync later joins in order into one file.
 */
using System;
using System.IO;
using System.Data.Common;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using ICSharpCode.SharpZipLib.Zip;
using WelreLio.Core.FileSystem;
using WelreLio.Core.DataExchange;

namespace WelreLio.Core.Data;

/// <summary>
/// TAG: SYNCFILMI - This is the file system based implementation for a SyncDataStore.
/// </summary>
public class FileSyncDataStore : ISyncDataStore
{
    /// <summary>
    /// Supplies the per-sync root directory; every path built here starts from GetSyncDir.
    /// </summary>
    private CoreFilePathResolver coreFilePathResolver;
    /// <summary>
    /// Used only to query free disk space in VerifyFreeSpaceAvailable.
    /// </summary>
    private INativeCoreUtilities nativeCoreUtilities;

    /// <summary>
    /// Subfolder names under the sync root, mapped from SyncDataType in GetDirectory; Root has no
    /// subfolder.
    /// </summary>
    public const string SYNC_LOCAL_EXTRACTED_FOLDER = "L";
    public const string SYNC_REMOTE_EXTRACTED_FOLDER = "R";
    public const string SYNC_MERGED_FOLDER = "M";
    public const string SYNC_IMPORT_EXTRACTED_FOLDER = "I";
    public const string SYNC_PROCESSED_FOLDER = "P";
    public const string SYNC_THOUGHTS_CLIPBOARD_FOLDER = "C";

    public FileSyncDataStore(CoreFilePathResolver coreFilePathResolver, INativeCoreUtilities nativeCoreUtilities)
    {
        this.coreFilePathResolver = coreFilePathResolver;
        this.nativeCoreUtilities = nativeCoreUtilities;
    }

    /// <summary>
    /// The archive is created directly in the sync root as local.brz or remote.brz, so that root
    /// directory must already exist. File.Create truncates any earlier archive, and the caller owns
    /// and must dispose the returned stream.
    /// </summary>
    public Task<ZipOutputStream> GetZipOutputStreamAsync(Guid syncId, SyncDataType dataType)
    {
        var parentDir = GetDirectory(syncId, SyncDataType.Root);

        string filePath;

        if (dataType == SyncDataType.Local)
        {
            filePath = Path.Combine(parentDir, "local.brz");
        }
        else if (dataType == SyncDataType.Remote)
        {
            filePath = Path.Combine(parentDir, "remote.brz");
        }
        else
        {
            throw new ArgumentException($"Unexpected dataType: {dataType}");
        }

        var stream = new ZipOutputStream(File.Create(filePath));
        // SharpZipLib levels run from 0 (store) to 9 (best); 6 is a middle setting.
        stream.SetLevel(6);
        return Task.FromResult(stream);
    }

    /// <summary>
    /// Maps a data type to its folder, for example Merge to the root plus "M" and Root to the bare
    /// root. Any type not listed throws.
    /// </summary>
    private string GetDirectory(Guid syncId, SyncDataType dataType)
    {
        var baseDir = coreFilePathResolver.GetSyncDir(syncId);
        string? subDir;

        switch (dataType)
        {
            case SyncDataType.Processed:
                subDir = SYNC_PROCESSED_FOLDER;
                break;
            case SyncDataType.Local:
                subDir = SYNC_LOCAL_EXTRACTED_FOLDER;
                break;
            case SyncDataType.Remote:
                subDir = SYNC_REMOTE_EXTRACTED_FOLDER;
                break;
            case SyncDataType.Merge:
                subDir = SYNC_MERGED_FOLDER;
                break;
            case SyncDataType.Import:
                subDir = SYNC_IMPORT_EXTRACTED_FOLDER;
                break;
            case SyncDataType.ThoughtsClipboard:
                subDir = SYNC_THOUGHTS_CLIPBOARD_FOLDER;
                break;
            case SyncDataType.Root:
                subDir = null;
                break;
            default:
                throw new Exception($"Unexpected directory type {dataType}");
        }

        if (subDir != null)
        {
            return Path.Combine(baseDir, subDir);
        }
        else
        {
            return baseDir;
        }
    }

    private string GetPath(Guid syncId, SyncDataType dataType, string filename)
    {
        var directory = GetDirectory(syncId, dataType);

        return CombineWithinDirectory(directory, filename);
    }

    /// <summary>
    /// Builds directory/name but throws if the resolved path leaves the directory. For example,
    /// with directory "/s/R" and name "../x", the full path "/s/x" lacks the prefix "/s/R/" and is
    /// refused. Adding the separator to the prefix stops a sibling such as "/s/Rx" from passing.
    /// The name "." resolves to the directory itself and is allowed. The uncombined, unnormalised
    /// path is returned.
    /// </summary>
    private static string CombineWithinDirectory(string directory, string name)
    {
        var combined = Path.Combine(directory, name);
        var basePath = Path.GetFullPath(directory);
        var fullPath = Path.GetFullPath(combined);
        var prefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;

        if (!fullPath.StartsWith(prefix, StringComparison.Ordinal) && !string.Equals(fullPath, basePath, StringComparison.Ordinal))
        {
            throw new ArgumentException($"Path '{name}' is outside of the sync directory.");
        }

        return combined;
    }

    public Task<StreamReader> GetReaderAsync(Guid syncId, SyncDataType dataType, string filename)
    {
        return Task.FromResult(new StreamReader(GetPath(syncId, dataType, filename), DataExchangeConstants.ENCODING));
    }

    /// <summary>
    /// The writer opens in append mode, so text is added after whatever the file already holds, and
    /// missing folders are created first.
    /// </summary>
    public Task<StreamWriter> GetWriterAsync(Guid syncId, SyncDataType dataType, string filename)
    {
        var path = GetPath(syncId, dataType, filename);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return Task.FromResult(new StreamWriter(path, true, DataExchangeConstants.ENCODING));
    }

    /// <summary>
    /// Read opens an existing file and seeks to offsetStart when it is positive. Write always
    /// starts a fresh file and refuses any positive offset. Every other access mode throws.
    /// </summary>
    public Task<Stream> GetStreamAsync(Guid syncId, SyncDataType dataType, string filename, FileAccess fileAccess, long offsetStart, long length)
    {
        var path = GetPath(syncId, dataType, filename);

        if (fileAccess == FileAccess.Read)
        {
            var readStream = new FileStream(path, FileMode.Open, fileAccess);

            if (offsetStart > 0)
            {
                readStream.Position = offsetStart;
            }

            return Task.FromResult<Stream>(readStream);
        }
        else if (fileAccess == FileAccess.Write)
        {
            if (offsetStart > 0)
            {
                throw new ArgumentException("FileAccess.Write and offsetStart are not compatible.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Create truncates an existing file, so no old tail remains after the new bytes.
            return Task.FromResult<Stream>(new FileStream(path, FileMode.Create, fileAccess));
        }
        else
        {
            throw new ArgumentException("fileAccess must be Read or Write");
        }
    }

    public bool Exists(Guid syncId, SyncDataType dataType, string filename)
    {
        var path = GetPath(syncId, dataType, filename);

        return File.Exists(path);
    }

    public bool DirectoryExists(Guid syncId, SyncDataType dataType)
    {
        var path = GetDirectory(syncId, dataType);

        return Directory.Exists(path);
    }

    public Task<long> GetLengthAsync(Guid syncId, SyncDataType dataType, string filename)
    {
        var fileInfo = new FileInfo(GetPath(syncId, dataType, filename));

        return Task.FromResult(fileInfo.Length);
    }

    /// <summary>
    /// Counts newline characters, so "a\nb\n" gives 2, while "a\nb" also gives 1 because a last
    /// line without a newline is not counted.
    /// </summary>
    public async Task<int> CountItemsAsync(Guid syncId, SyncDataType dataType, string filename)
    {
        using (var reader = (await GetReaderAsync(syncId, dataType, filename)))
        {
            return CountChars('\n', reader);
        }
    }

    private int CountChars(char c, StreamReader streamReader)
    {
        var numChars = 0;

        int ch;
        while ((ch = streamReader.Read()) != -1)
        {
            if (ch == c)
            {
                numChars++;
            }
        }
        return numChars;
    }

    /// <summary>
    /// Removes the whole sync root recursively, including every subfolder; a missing root is not an
    /// error.
    /// </summary>
    public Task DeleteAsync(Guid syncId)
    {
        var dir = GetDirectory(syncId, SyncDataType.Root);

        if (Directory.Exists(dir))
        {
            // Delete it
            Directory.Delete(dir, true);
        }

        return Task.CompletedTask;
    }

    public int GetBasePathLength()
    {
        // Character count of the Remote folder path built for Guid.Empty.
        return GetDirectory(Guid.Empty, SyncDataType.Remote).Length;
    }

    public void CreateDirectory(Guid syncId, SyncDataType dataType, string dirName)
    {
        Directory.CreateDirectory(CombineWithinDirectory(GetDirectory(syncId, dataType), dirName));
    }

    /// <summary>
    /// Compares the free space of the sync root's volume with the request; for example, 100 free
    /// against 150 needed throws, while equal values pass.
    /// </summary>
    public void VerifyFreeSpaceAvailable(Guid syncId, SyncDataType dataType, long spaceNeeded)
    {
        var baseDir = coreFilePathResolver.GetSyncDir(syncId);

        var freeSpace = nativeCoreUtilities.GetFreeSpace(baseDir);

        if (freeSpace < spaceNeeded)
        {
            throw new NotEnoughStorageAvailableException(baseDir, spaceNeeded);
        }
    }

    /// <summary>
    /// Empties the P folder so processing starts without leftovers from a previous run.
    /// </summary>
    public async Task PrepareForProcessingAsync(Guid syncId)
    {
        // Erase existing processed data
        await CleanUpDataAsync(syncId, SyncDataType.Processed);
    }

    /// <summary>
    /// Deletes the whole folder of the given type recursively; passing Root removes the entire sync
    /// directory.
    /// </summary>
    public Task CleanUpDataAsync(Guid syncId, SyncDataType dataType)
    {
        // Erase data of the given type
        var remoteDirPath = GetDirectory(syncId, dataType);
        if (Directory.Exists(remoteDirPath))
        {
            Directory.Delete(remoteDirPath, true);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Source and destination share the same relative location in different subfolders. Any
    /// existing destination is deleted first. If the source is reported ready, a move is tried, and
    /// when the move throws it falls back to a copy that leaves the source in place. Otherwise the
    /// file is only copied.
    /// </summary>
    public Task MoveFileAsync(Guid syncId, SyncDataType sourceDataType, SyncDataType destDataType, string location)
    {
        var sourceFile = GetPath(syncId, sourceDataType, location);
        var destFile = GetPath(syncId, destDataType, location);


        Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);

        // Overwrite dest so we don't run into permission issues
        if (System.IO.File.Exists(destFile))
        {
            System.IO.File.Delete(destFile);
        }

        if (CoreUtilities.CheckFileMoveOrDeleteState(sourceFile) == MoveOrDeleteState.Ready)
        {
            try
            {
                System.IO.File.Move(sourceFile, destFile);
            }
            catch (Exception)
            {
                System.IO.File.Copy(sourceFile, destFile);
            }
        }
        else
        {
            System.IO.File.Copy(sourceFile, destFile);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Same path handling as MoveFileAsync, but the source is always kept.
    /// </summary>
    public Task CopyFileAsync(Guid syncId, SyncDataType sourceDataType, SyncDataType destDataType, string location)
    {
        var sourceFile = GetPath(syncId, sourceDataType, location);
        var destFile = GetPath(syncId, destDataType, location);


        Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);

        // Overwrite dest so we don't run into permission issues
        if (System.IO.File.Exists(destFile))
        {
            System.IO.File.Delete(destFile);
        }

        System.IO.File.Copy(sourceFile, destFile);

        return Task.CompletedTask;
    }

    /// <summary>
    /// destinationFile is used as given, not confined to the sync directory. When the move cannot
    /// happen, the file is copied and the source is deleted afterwards. A failed deletion is
    /// swallowed, so the source may remain.
    /// </summary>
    public Task MoveFileToPathAsync(Guid syncId, SyncDataType dataType, string location, string destinationFile)
    {
        var sourceFile = GetPath(syncId, dataType, location);

        Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)!);

        // Overwrite dest so we don't run into permission issues
        if (System.IO.File.Exists(destinationFile))
        {
            System.IO.File.Delete(destinationFile);
        }

        if (CoreUtilities.CheckFileMoveOrDeleteState(sourceFile) == MoveOrDeleteState.Ready)
        {
            try
            {
                System.IO.File.Move(sourceFile, destinationFile);
            }
            catch (Exception)
            {
                System.IO.File.Copy(sourceFile, destinationFile);
                try
                {
                    System.IO.File.Delete(sourceFile);
                }
                catch
                {

                }
            }
        }
        else
        {
            System.IO.File.Copy(sourceFile, destinationFile);
            try
            {
                System.IO.File.Delete(sourceFile);
            }
            catch
            {

            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies to an arbitrary path, replacing any existing file and keeping the source.
    /// </summary>
    public Task CopyFileToPathAsync(Guid syncId, SyncDataType dataType, string location, string destinationFile)
    {
        var sourceFile = GetPath(syncId, dataType, location);

        Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)!);

        // Overwrite dest so we don't run into permission issues
        if (System.IO.File.Exists(destinationFile))
        {
            System.IO.File.Delete(destinationFile);
        }

        System.IO.File.Copy(sourceFile, destinationFile);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Moves each immediate subfolder of the source type's folder into the destination type's
    /// folder under the same name. Files directly in the source folder stay where they are.
    /// Directory.Move fails if a folder of that name already exists at the destination.
    /// </summary>
    public Task MoveSubDirectoriesAsync(Guid syncId, SyncDataType sourceType, SyncDataType destType)
    {
        var sourceDir = GetDirectory(syncId, sourceType);
        var destDir = GetDirectory(syncId, destType);
        var sourceSubDirs = Directory.GetDirectories(sourceDir);

        foreach (var srcDir in sourceSubDirs)
        {
            // GetDirectories returns paths prefixed with sourceDir, so dropping that prefix plus
            // one separator leaves the bare name, as "/s/L/a" becomes "a".
            var srcSubDirPath = srcDir.Substring(sourceDir.Length + 1);
            var destSubDir = Path.Combine(destDir, srcSubDirPath);
            Directory.Move(srcDir, destSubDir);
        }
        return Task.CompletedTask;
    }

    public string GetFinalPath(Guid syncId)
    {
        return GetDirectory(syncId, SyncDataType.Merge);
    }

    public string GetImportPath(Guid syncId)
    {
        return GetDirectory(syncId, SyncDataType.Import);
    }

    /// <summary>
    /// Each chunk goes to its own file named location plus ".chunk_" plus the index, and an
    /// existing chunk with that index is overwritten. Path.Combine with a single argument returns
    /// it unchanged.
    /// </summary>
    public async Task WriteChunkAsync(Guid syncId, SyncDataType dataType, string location, Stream stream, int chunkIndex)
    {

        // Save stream to file
        var outputStream = await GetStreamAsync(syncId, dataType, Path.Combine(location + $".chunk_{chunkIndex}"), FileAccess.Write, 0, 0);

        try
        {
            await stream.CopyToAsync(outputStream);
        }
        finally
        {
            if (outputStream != null)
            {
                await outputStream.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Joins the chunk files numbered 1 through chunkCount, in that order, into a freshly truncated
    /// file at location. This makes chunk indices 1-based, and a count of 0 yields an empty file of
    /// length 0. A missing chunk throws from FileMode.Open and leaves a partly written file. The
    /// chunk files are not deleted here.
    /// </summary>
    public async Task<long> FinalizeBlobAsync(Guid syncId, SyncDataType dataType, string location, int chunkCount)
    {
        var finalStream = await GetStreamAsync(syncId, dataType, location, FileAccess.Write, 0, 0);

        try
        {
            for (var i = 1; i < chunkCount + 1; i++)
            {
                var inputStream = await GetStreamAsync(syncId, dataType, Path.Combine(location + $".chunk_{i}"), FileAccess.Read, 0, 0);

                try
                {
                    await inputStream.CopyToAsync(finalStream);
                }
                finally
                {
                    if (inputStream != null)
                    {
                        await inputStream.DisposeAsync();
                    }
                }
            }

            // Length is read before disposal, so it is the size of the joined file.
            return finalStream.Length;
        }
        finally
        {
            if (finalStream != null)
            {
                await finalStream.DisposeAsync();
            }
        }
    }
}
