/*
 * Accepts work and open events for attachment source folders by brain and source id, and edits
 * directory state files.
 */
namespace WelreLio.Client;

public interface IAttachmentSourceDirectoryVerifier
{
    void AddWork(Guid sourceId, Core.Model.Attachment.EntityType sourceType, Core.AccessContext accessContext);

    void AttachmentSourceFolderOpened(Guid brainId, Guid sourceId);

    void AttachmentOpened(Guid brainId, Guid sourceId);

    void RemovePathFromDirectoryStateFile(string sourceDirectory, string path);
}
