/*
 * Removes entities whose id is the empty Guid. The generic base deletes such an entity through the
 * run's data connection and adds a minor-cleanup message. The thought and link subclasses run the
 * base first, then remove the blob-store attachments directory under that same empty id. The
 * attachment subclass adds its own step after the base.
 */
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using static WelreLio.Core.Localization;

namespace WelreLio.Client.DataIntegrity.Tasks;

public abstract class EmptyIdDataIntegrityTask<T> : EntityDataIntegrityTask<T> where T : SyncEntityBase, new()
{
	public override Task ProcessAsync (DataIntegrityRunContext runContext, T entity)
	{
		// Only an exact Guid.Empty id counts; any other id leaves the entity and the messages
		// untouched.
		if (entity.Id == Guid.Empty)
		{
			runContext.DataConnection.Delete(entity);

			runContext.Messages.Add(GetText($"DataIntegrity.MinorCleanupPerformed"));
		}

		return Task.CompletedTask;
	}
}

public sealed class EmptyThoughtIdDataIntegrityTask : EmptyIdDataIntegrityTask<Thought>
{
	private readonly ICoreBlobStore blobStore;


	public EmptyThoughtIdDataIntegrityTask (ICoreBlobStore blobStore)
	{
		this.blobStore = blobStore;
	}


	public override async Task ProcessAsync (DataIntegrityRunContext runContext, Thought entity)
	{
		await base.ProcessAsync(runContext, entity);

		// The id is checked again because the base method reports nothing back; the directory
		// removed is the one for the empty id, matching the row just deleted.
		if (entity.Id == Guid.Empty)
			blobStore.RemoveAttachmentsDirectory(runContext.AccessContext, entity.Id);
	}
}

public sealed class EmptyLinkIdDataIntegrityTask : EmptyIdDataIntegrityTask<Link>
{
	private readonly ICoreBlobStore blobStore;


	public EmptyLinkIdDataIntegrityTask (ICoreBlobStore blobStore)
	{
		this.blobStore = blobStore;
	}


	public override async Task ProcessAsync (DataIntegrityRunContext runContext, Link entity)
	{
		await base.ProcessAsync(runContext, entity);

		// The link follows the same path as the thought: delete through the base, then remove the
		// attachments directory for the empty id.
		if (entity.Id == Guid.Empty)
			blobStore.RemoveAttachmentsDirectory(runContext.AccessContext, entity.Id);
	}
}

public sealed class EmptyAttachmentIdDataIntegrityTask : EmptyIdDataIntegrityTask<Attachment>
{
#region Fields ____________________________________________________________________________

	private static readonly ILogger logger = LogManager.GetLogger();

	/// <summary>
	/// Used only to remove attachments with an empty source id, moving their file to trash.
	/// </summary>
	private readonly BrainLogic brainLogic;

#endregion



	public EmptyAttachmentIdDataIntegrityTask (BrainLogic brainLogic)
	{
		this.brainLogic = brainLogic;
	}


	public override async Task ProcessAsync (DataIntegrityRunContext runContext, Attachment entity)
	{
		await base.ProcessAsync(runContext, entity);

		// Checks the source id, not the entity id: attachments whose source id is empty are
		// removed through welrelio logic, and a failure is only logged.
		if (entity.SourceId == Guid.Empty)
		{
			// The removal runs in the run's brain transaction and is awaited, so a failure is seen
			// before ProcessAsync returns.
			var removalResponse = await brainLogic.RemoveAttachmentAsync(runContext.BrainTransaction, entity.Id, moveFileToTrash: true);

			if (!removalResponse.IsSuccess())
				logger.Error(LogMessage.Create($"Failed to remove attachment {entity.Id}. Error: {string.Join(" | ", removalResponse.Errors)}"));
		}
	}
}
