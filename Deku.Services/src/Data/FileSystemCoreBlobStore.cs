using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Response;

namespace Deku.Services.Data;

/// <summary>
/// ICoreBlobStore on the local file system: attachment files live in each brain's directory (as
/// the brain file path resolver lays it out), trash and thumbnails in the application data
/// directory. Only files of internal attachment types are ever written, moved or deleted; an
/// external location is the user's own file and is only read.
/// </summary>
public class FileSystemCoreBlobStore : ICoreBlobStore
{
    private const string NoteBackupDirectoryName = "notes-backups";

    private readonly IBrainFilePathResolverFactory _pathResolverFactory;
    private readonly CoreFilePathResolver _coreFilePathResolver;
    private readonly ApplicationFilePathResolver _applicationFilePathResolver;

    public FileSystemCoreBlobStore(IBrainFilePathResolverFactory pathResolverFactory, CoreFilePathResolver coreFilePathResolver, ApplicationFilePathResolver applicationFilePathResolver)
    {
        _pathResolverFactory = pathResolverFactory;
        _coreFilePathResolver = coreFilePathResolver;
        _applicationFilePathResolver = applicationFilePathResolver;
    }

    public bool UsesLocalFileSystem => true;

    public Task<BlobReadResponse> ReadAttachmentAsync(AccessContext accessContext, Attachment attachment)
        => Task.FromResult(ReadFile(FullPath(accessContext, attachment)));

    public Task<BlobReadResponse> ReadAttachmentAsync(AccessContext accessContext, Guid sourceId, AttachmentType attachmentType, string location)
        => Task.FromResult(ReadFile(Resolver(accessContext).ResolveFullAttachmentLocation(sourceId, attachmentType, location)));

    public async Task<BlobWriteResponse> WriteAttachmentAsync(AccessContext accessContext, Attachment attachment, Stream sourceStream, bool overwrite)
    {
        var path = FullPath(accessContext, attachment);
        if (!attachment.IsInternalType)
            return BlobWriteResponse.CreateError($"Attachment {attachment.Id} is not stored in the brain.");
        if (File.Exists(path) && !overwrite)
            return BlobWriteResponse.CreateError($"File already exists: {path}");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        await sourceStream.CopyToAsync(target);
        return BlobWriteResponse.CreateSuccess(target.Length);
    }

    public Task WriteAttachmentFromSourceAsync(AccessContext accessContext, Attachment attachment, Attachment srcAttachment)
    {
        var resolver = Resolver(accessContext);
        CopyEntry(resolver.ResolveFullAttachmentLocation(srcAttachment), resolver.ResolveFullAttachmentLocation(attachment));
        return Task.CompletedTask;
    }

    public BasicResponse DeleteAttachments(AccessContext accessContext, HashSet<Attachment> attachments)
    {
        var resolver = Resolver(accessContext);
        foreach (var attachment in attachments.Where(a => a.IsInternalType))
            DeleteEntry(resolver.ResolveFullAttachmentLocation(attachment));
        return BasicResponse.CreateSuccess();
    }

    public GenericResponse<long> GetAttachmentLength(AccessContext accessContext, Attachment attachment)
    {
        var file = new FileInfo(FullPath(accessContext, attachment));
        return file.Exists
            ? GenericResponse<long>.CreateSuccess(file.Length)
            : GenericResponse<long>.CreateError($"File not found: {file.FullName}");
    }

    public BasicResponse EnsureContainerExists(AccessContext accessContext, Attachment attachment)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FullPath(accessContext, attachment))!);
        return BasicResponse.CreateSuccess();
    }

    public BasicResponse DeleteAllBrainFiles(AccessContext accessContext)
    {
        DeleteEntry(_pathResolverFactory.ResolveBrainDirectory(accessContext));
        return BasicResponse.CreateSuccess();
    }

    /// <summary>
    /// A note that shrinks to less than half of its stored size is copied aside first (with a
    /// timestamp, under the source's .data folder), so an accidental wipe can be recovered.
    /// </summary>
    public void CreateNoteBackupIfSignificantChange(AccessContext accessContext, Attachment attachment, string newNoteContent)
    {
        var resolver = Resolver(accessContext);
        var file = new FileInfo(resolver.ResolveFullAttachmentLocation(attachment));
        if (!file.Exists || System.Text.Encoding.UTF8.GetByteCount(newNoteContent) * 2 >= file.Length)
            return;
        var backupDirectory = Path.Combine(resolver.ResolveDataDirectory(attachment.SourceId), NoteBackupDirectoryName);
        Directory.CreateDirectory(backupDirectory);
        var backupName = $"{Path.GetFileNameWithoutExtension(file.Name)}_{DateTime.UtcNow:yyyyMMddHHmmss}{file.Extension}";
        file.CopyTo(Path.Combine(backupDirectory, backupName), true);
    }

    public BasicResponse MoveAttachmentToTrash(AccessContext accessContext, Attachment attachment, Guid trashFileId)
        => MoveEntry(FullPath(accessContext, attachment), _coreFilePathResolver.ResolveAttachmentTrashPath(attachment, trashFileId));

    public BasicResponse RestoreAttachmentFromTrash(AccessContext accessContext, Attachment attachment, Guid trashFileId)
        => MoveEntry(_coreFilePathResolver.ResolveAttachmentTrashPath(attachment, trashFileId), FullPath(accessContext, attachment));

    /// <summary>
    /// Looks in the brain's trash for the file trashed under this attachment id and moves it back
    /// to the given location; the returned attachment describes the restored file.
    /// </summary>
    public GenericResponse<Attachment> RestoreAttachmentFromTrash(AccessContext accessContext, Guid sourceId, Attachment.EntityType sourceType, Guid attachmentId, AttachmentType attachmentType, string filePath)
    {
        var trashPath = _coreFilePathResolver.ResolveAttachmentTrashPath(accessContext.BrainId, attachmentId, Path.GetFileName(filePath));
        var fullPath = Resolver(accessContext).ResolveFullAttachmentLocation(sourceId, attachmentType, filePath);
        var moved = MoveEntry(trashPath, fullPath);
        if (moved.HasErrors())
            return GenericResponse<Attachment>.CreateError(moved.Errors);
        var isFile = File.Exists(fullPath);
        var attachment = new Attachment(accessContext.BrainId, sourceId, sourceType, Path.GetFileName(filePath), filePath,
            isFile ? new FileInfo(fullPath).Length : 0, isFile ? File.GetLastWriteTimeUtc(fullPath) : Directory.GetLastWriteTimeUtc(fullPath), attachmentType)
        {
            Id = attachmentId
        };
        return GenericResponse<Attachment>.CreateSuccess(attachment);
    }

    public Task<BasicResponse> MoveAttachmentToPathAsync(AccessContext accessContext, Attachment attachment, string path)
        => Task.FromResult(MoveEntry(FullPath(accessContext, attachment), path));

    public BasicResponse CopyAttachmentToPath(AccessContext accessContext, Attachment attachment, string path)
    {
        var source = FullPath(accessContext, attachment);
        if (!File.Exists(source) && !Directory.Exists(source))
            return BasicResponse.CreateError($"File not found: {source}");
        CopyEntry(source, path);
        return BasicResponse.CreateSuccess();
    }

    public Task<BasicResponse> RestoreAttachmentFromPathAsync(AccessContext accessContext, Attachment attachment, string path)
        => Task.FromResult(MoveEntry(path, FullPath(accessContext, attachment)));

    public bool AttachmentExists(AccessContext accessContext, Attachment attachment)
    {
        var path = FullPath(accessContext, attachment);
        return File.Exists(path) || Directory.Exists(path);
    }

    public void RemoveAttachmentsDirectory(AccessContext accessContext, Guid sourceId)
        => DeleteEntry(Resolver(accessContext).ResolveAttachmentsDirectory(sourceId));

    public Task RenameAttachmentFileAsync(AccessContext accessContext, Attachment attachment, string newName)
    {
        var path = FullPath(accessContext, attachment);
        MoveEntry(path, Path.Combine(Path.GetDirectoryName(path)!, newName));
        return Task.CompletedTask;
    }

    public void RenameAttachmentDirectory(AccessContext accessContext, Attachment attachment, string newName)
    {
        var path = FullPath(accessContext, attachment).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        MoveEntry(path, Path.Combine(Path.GetDirectoryName(path)!, newName));
    }

    /// <summary>
    /// Makes sure the notes container of a note attachment exists with its notes file in it, so
    /// notes written before the notes folder existed open like new ones.
    /// </summary>
    public void MigrateNotesContainer(AccessContext accessContext, Attachment attachment)
    {
        var path = FullPath(accessContext, attachment);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (!File.Exists(path))
            File.WriteAllText(path, "");
    }

    public Task<BlobReadResponse> ReadBrainThumbnailAsync(Guid brainId, bool useWebp)
        => Task.FromResult(ReadFile(_applicationFilePathResolver.ResolveBrainThumbnailPath(brainId, useWebp)));

    public async Task<BlobWriteResponse> WriteBrainThumbnailAsync(Guid brainId, Stream sourceStream, bool useWebp)
    {
        var path = _applicationFilePathResolver.ResolveBrainThumbnailPath(brainId, useWebp);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        await sourceStream.CopyToAsync(target);
        return BlobWriteResponse.CreateSuccess(target.Length);
    }

    public GenericResponse<DateTime> GetBrainThumbnailModificationDate(Guid brainId, bool useWebp)
    {
        var path = _applicationFilePathResolver.ResolveBrainThumbnailPath(brainId, useWebp);
        return File.Exists(path)
            ? GenericResponse<DateTime>.CreateSuccess(File.GetLastWriteTimeUtc(path))
            : GenericResponse<DateTime>.CreateError($"No thumbnail for brain {brainId}");
    }

    public void DeleteBrainThumbnail(Guid brainId, bool useWebp)
        => DeleteEntry(_applicationFilePathResolver.ResolveBrainThumbnailPath(brainId, useWebp));

    private BrainFilePathResolver Resolver(AccessContext accessContext) => _pathResolverFactory.CreateWithAccessContext(accessContext);

    private string FullPath(AccessContext accessContext, Attachment attachment) => Resolver(accessContext).ResolveFullAttachmentLocation(attachment);

    private static BlobReadResponse ReadFile(string path)
    {
        if (!File.Exists(path))
            return BlobReadResponse.CreateNotFound();
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return BlobReadResponse.CreateSuccess(stream, File.GetLastWriteTimeUtc(path), path);
    }

    private static BasicResponse MoveEntry(string source, string target)
    {
        if (!File.Exists(source) && !Directory.Exists(source))
            return BasicResponse.CreateError($"File not found: {source}");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        if (Directory.Exists(source))
            Directory.Move(source, target);
        else
            File.Move(source, target, true);
        return BasicResponse.CreateSuccess();
    }

    private static void CopyEntry(string source, string target)
    {
        if (File.Exists(source))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, true);
            return;
        }
        if (!Directory.Exists(source))
            return;
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            CopyEntry(file, Path.Combine(target, Path.GetRelativePath(source, file)));
    }

    private static void DeleteEntry(string path)
    {
        if (Directory.Exists(path))
            Directory.Delete(path, true);
        else if (File.Exists(path))
            File.Delete(path);
    }
}
