/*
 * Stores and reads server blobs as plain files. Attachment reads first resolve a per-source notes
 * or markdown-images directory through a resolver built for the caller's access context. The
 * requested name is then confined to that directory and opened as a shared read stream. Diagnostic
 * bundles and sync artifacts live under roots from the cloud path resolver. Their list methods
 * report IDs with UTC creation times, which the maintenance manager compares against age cutoffs
 * before deleting.
 */
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;

namespace WelreLio.Cloud.Core;

public sealed class FileSystemServerBlobStore : IServerBlobStore
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Cloud.Core.FileSystemServerBlobStore");

    private readonly CloudFilePathResolver cloudFilePathResolver;
    private readonly IBrainFilePathResolverFactory brainFilePathResolverFactory;

    #region Constructors

    public FileSystemServerBlobStore(CloudFilePathResolver cloudFilePathResolver, IBrainFilePathResolverFactory brainFilePathResolverFactory)
    {
        this.cloudFilePathResolver = cloudFilePathResolver;
        this.brainFilePathResolverFactory = brainFilePathResolverFactory;
    }

    #endregion

    public Task<BlobReadResponse> ReadNotesAssetAttachmentByFileNameAsync(AccessContext accessContext, Guid sourceId, string fileName)
    {
        var brainFilePathResolver = brainFilePathResolverFactory.CreateWithAccessContext(accessContext);
        var resolveNotesDirectory = brainFilePathResolver.ResolveNotesDirectory(sourceId);
        // A name that escapes the directory gets the same not-found response as a missing file.
        var path = ResolvePathWithinDirectory(resolveNotesDirectory, fileName);
        if (path == null)
        {
            return Task.FromResult(BlobReadResponse.CreateNotFound());
        }

        return Task.FromResult(ReadFile(path));
    }

    public Task<BlobReadResponse> ReadMarkdownImageAttachmentByFileNameAsync(AccessContext accessContext, Guid sourceId, string fileName)
    {
        var brainFilePathResolver = brainFilePathResolverFactory.CreateWithAccessContext(accessContext);
        var resolveMarkdownImagesDirectory = brainFilePathResolver.ResolveMarkdownImagesDirectory(sourceId);
        var path = ResolvePathWithinDirectory(resolveMarkdownImagesDirectory, fileName);
        if (path == null)
        {
            return Task.FromResult(BlobReadResponse.CreateNotFound());
        }

        return Task.FromResult(ReadFile(path));
    }

    /// <summary>
    /// Normalizes both paths with GetFullPath, which collapses ".." segments, and accepts the
    /// result only if it starts with the base plus a separator. Example: base /data/notes with
    /// "../x" becomes /data/x and is rejected, and "/data/notes-old/a" shares "/data/notes" but not
    /// "/data/notes/". An absolute fileName replaces the base in Combine and is rejected the same
    /// way. An empty name resolves to the base itself and is also rejected, and the ordinal
    /// comparison rejects any case difference.
    /// </summary>
    private static string? ResolvePathWithinDirectory(string baseDirectory, string fileName)
    {
        var baseFullPath = Path.GetFullPath(baseDirectory);
        var fullPath = Path.GetFullPath(Path.Combine(baseFullPath, fileName));
        var basePrefix = Path.EndsInDirectorySeparator(baseFullPath) ? baseFullPath : baseFullPath + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(basePrefix, StringComparison.Ordinal) ? fullPath : null;
    }

    public Task<BlobWriteResponse> WriteDiagnosticBundleAsync(Guid diagnosticReportId, Stream bundleStream)
    {
        var path = cloudFilePathResolver.ResolveDiagnosticBundlePath(diagnosticReportId);
        return Task.FromResult(WriteFile(bundleStream, path));
    }

    private BlobReadResponse ReadFile(string filePath)
    {
        var fileInfo = new FileInfo(filePath);
        if (!fileInfo.Exists)
        {
            return BlobReadResponse.CreateNotFound();
        }

        try
        {
            // The stream leaves here open inside the response; the share flags let others write or
            // delete the file while it is being read.
            return BlobReadResponse.CreateSuccess(File.Open(filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete), fileInfo.LastWriteTimeUtc);
        }
        catch (Exception e)
        {
            logger.Error(LogMessage.Create($"Exception while trying to read [{filePath}]: {e}"));
            return Response<BlobReadResponse>.CreateError($"Failed to open file {filePath}.");
        }
    }

    private BlobWriteResponse WriteFile(Stream sourceStream, string filePath)
    {
        var bytesWritten = -1L;
        // Creates any missing parent directories; FileMode.Create then truncates an existing
        // bundle with the same ID.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);

        using (var fs = File.Open(filePath, FileMode.Create))
        {
            sourceStream.CopyTo(fs);
            // The position after copying equals the bytes copied from the source's current
            // position; a failed copy propagates, as nothing here catches it.
            bytesWritten = fs.Position;
        }

        return BlobWriteResponse.CreateSuccess(bytesWritten);
    }

    public List<KeyValuePair<Guid, DateTime>> GetDiagnosticBundleList()
    {
        var retList = new List<KeyValuePair<Guid, DateTime>>();
        var rootInfo = new DirectoryInfo(cloudFilePathResolver.ResolveDiagnosticBundleRoot());
        if (!rootInfo.Exists)
        {
            return new List<KeyValuePair<Guid, DateTime>>();
        }

        foreach (var eachFile in rootInfo.EnumerateFiles())
        {
            // Files whose names do not parse as a diagnostic bundle name are skipped, so cleanup
            // never touches them.
            if (!CloudFilePathResolver.TryParseDiagnosticBundleFileName(eachFile.Name, out var reportId))
            {
                continue;
            }

            retList.Add(new KeyValuePair<Guid, DateTime>(reportId, eachFile.CreationTimeUtc));
        }

        return retList;
    }

    public void DeleteDiagnosticBundle(Guid diagnosticReportId)
    {
        var path = cloudFilePathResolver.ResolveDiagnosticBundlePath(diagnosticReportId);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    public List<KeyValuePair<Guid, DateTime>> GetSyncList()
    {
        var retList = new List<KeyValuePair<Guid, DateTime>>();
        var info = new DirectoryInfo(cloudFilePathResolver.ResolveSyncArtifactsRoot());
        if (!info.Exists)
        {
            return new List<KeyValuePair<Guid, DateTime>>();
        }

        foreach (var eachDir in info.EnumerateDirectories())
        {
            // Only subdirectories named as a GUID are reported; others are never offered for
            // cleanup.
            if (!Guid.TryParse(eachDir.Name, out var syncId))
            {
                continue;
            }

            retList.Add(new KeyValuePair<Guid, DateTime>(syncId, eachDir.CreationTimeUtc));
        }

        return retList;
    }

    public void DeleteSyncArtifacts(Guid syncId)
    {
        FileManager.DeleteDirectory(cloudFilePathResolver.ResolveSyncArtifactsDirectory(syncId), true);
    }
}
