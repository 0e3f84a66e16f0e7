namespace WelreLio.Core.Model;

public static class AttachmentHelper
{
    /// <summary>
    /// The kinds of attachment a person adds and sees on a thought: files, web addresses and folders,
    /// in the brain or linked; the notes' own files (images, assets, icons, wallpapers) are not among them.
    /// </summary>
    public static AttachmentType[] GetAllAttachmentTypes() =>
    [
        AttachmentType.InternalFile, AttachmentType.ExternalFile, AttachmentType.ExternalUrl,
        AttachmentType.InternalDirectory, AttachmentType.ExternalDirectory,
    ];
}
