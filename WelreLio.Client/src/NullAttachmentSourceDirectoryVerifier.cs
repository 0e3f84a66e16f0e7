/*
 * Implements IAttachmentSourceDirectoryVerifier with four empty methods, so any call to this
 * verifier returns at once with no effect and no work queued.
 */
using WelreLio.Core;
using WelreLio.Core.Model;

namespace WelreLio.Client;

public sealed class NullAttachmentSourceDirectoryVerifier : IAttachmentSourceDirectoryVerifier
{
	public void AddWork(Guid sourceId, Attachment.EntityType sourceType, AccessContext accessContext) { }
	public void AttachmentSourceFolderOpened(Guid brainId, Guid sourceId) { }
	public void AttachmentOpened(Guid brainId, Guid sourceId) { }
	public void RemovePathFromDirectoryStateFile(string sourceDirectory, string path) { }
}
