// Part of the cloud server stand-in (see Program.cs): the attachment files of the cloud brains, in
// each brain's folder as CloudBrainStore lays it out. The server only stores, reads and deletes
// them for the sync and attachment routes; editing a brain's files (trash, renames, notes backups,
// thumbnails) happens on the devices and is not done here.
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Response;

namespace WelreLio.CloudServer;

public sealed class CloudBlobStore : ICoreBlobStore
{
    private readonly IBrainFilePathResolverFactory _pathResolverFactory;

    public CloudBlobStore(IBrainFilePathResolverFactory pathResolverFactory)
    {
        _pathResolverFactory = pathResolverFactory;
    }

    public bool UsesLocalFileSystem => true;

    public Task<BlobReadResponse> ReadAttachmentAsync(AccessContext accessContext, Attachment attachment) =>
        Task.FromResult(ReadFile(FullPath(accessContext, attachment)));

    public Task<BlobReadResponse> ReadAttachmentAsync(AccessContext accessContext, Guid sourceId, AttachmentType attachmentType, string location) =>
        Task.FromResult(ReadFile(Resolver(accessContext).ResolveFullAttachmentLocation(sourceId, attachmentType, location)));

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

    public BasicResponse DeleteAttachments(AccessContext accessContext, HashSet<Attachment> attachments)
    {
        foreach (var attachment in attachments.Where(a => a.IsInternalType))
            DeleteEntry(FullPath(accessContext, attachment));
        return BasicResponse.CreateSuccess();
    }

    public GenericResponse<long> GetAttachmentLength(AccessContext accessContext, Attachment attachment)
    {
        var file = new FileInfo(FullPath(accessContext, attachment));
        return file.Exists ? GenericResponse<long>.CreateSuccess(file.Length) : GenericResponse<long>.CreateError($"File not found: {file.FullName}");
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

    public bool AttachmentExists(AccessContext accessContext, Attachment attachment)
    {
        var path = FullPath(accessContext, attachment);
        return File.Exists(path) || Directory.Exists(path);
    }

    public Task WriteAttachmentFromSourceAsync(AccessContext accessContext, Attachment attachment, Attachment srcAttachment) => throw new NotSupportedException();
    public void CreateNoteBackupIfSignificantChange(AccessContext accessContext, Attachment attachment, string newNoteContent) => throw new NotSupportedException();
    public BasicResponse MoveAttachmentToTrash(AccessContext accessContext, Attachment attachment, Guid trashFileId) => throw new NotSupportedException();
    public BasicResponse RestoreAttachmentFromTrash(AccessContext accessContext, Attachment attachment, Guid trashFileId) => throw new NotSupportedException();
    public GenericResponse<Attachment> RestoreAttachmentFromTrash(AccessContext accessContext, Guid sourceId, Attachment.EntityType sourceType, Guid attachmentId,
        AttachmentType attachmentType, string filePath) => throw new NotSupportedException();
    public Task<BasicResponse> MoveAttachmentToPathAsync(AccessContext accessContext, Attachment attachment, string path) => throw new NotSupportedException();
    public BasicResponse CopyAttachmentToPath(AccessContext accessContext, Attachment attachment, string path) => throw new NotSupportedException();
    public Task<BasicResponse> RestoreAttachmentFromPathAsync(AccessContext accessContext, Attachment attachment, string path) => throw new NotSupportedException();
    public void RemoveAttachmentsDirectory(AccessContext accessContext, Guid sourceId) => throw new NotSupportedException();
    public Task RenameAttachmentFileAsync(AccessContext accessContext, Attachment attachment, string newName) => throw new NotSupportedException();
    public void RenameAttachmentDirectory(AccessContext accessContext, Attachment attachment, string newName) => throw new NotSupportedException();
    public void MigrateNotesContainer(AccessContext accessContext, Attachment attachment) => throw new NotSupportedException();
    public Task<BlobReadResponse> ReadBrainThumbnailAsync(Guid brainId, bool useWebp) => throw new NotSupportedException();
    public Task<BlobWriteResponse> WriteBrainThumbnailAsync(Guid brainId, Stream sourceStream, bool useWebp) => throw new NotSupportedException();
    public GenericResponse<DateTime> GetBrainThumbnailModificationDate(Guid brainId, bool useWebp) => throw new NotSupportedException();
    public void DeleteBrainThumbnail(Guid brainId, bool useWebp) => throw new NotSupportedException();

    private BrainFilePathResolver Resolver(AccessContext accessContext) => _pathResolverFactory.CreateWithAccessContext(accessContext);

    private string FullPath(AccessContext accessContext, Attachment attachment) => Resolver(accessContext).ResolveFullAttachmentLocation(attachment);

    private static BlobReadResponse ReadFile(string path)
    {
        if (!File.Exists(path))
            return BlobReadResponse.CreateNotFound();
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return BlobReadResponse.CreateSuccess(stream, File.GetLastWriteTimeUtc(path), path);
    }

    private static void DeleteEntry(string path)
    {
        if (Directory.Exists(path))
            Directory.Delete(path, true);
        else if (File.Exists(path))
            File.Delete(path);
    }
}
