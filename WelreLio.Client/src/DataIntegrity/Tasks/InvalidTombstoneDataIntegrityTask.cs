/*
 * Repairs entities that are not marked deleted but still have a Tombstone with the same id. The
 * base task stamps a new sync update time, saves the entity through UpdateSyncable, deletes the
 * tombstone and records an issue naming the entity type and a display name. Subclasses for
 * thoughts, attachments and links only supply that name: thoughts and links through brainLogic's
 * content title, attachments through their own Name.
 */
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using static WelreLio.Core.Localization;

namespace WelreLio.Client.DataIntegrity.Tasks;

public abstract class InvalidTombstoneDataIntegrityTask<T> : EntityDataIntegrityTask<T> where T : SyncEntityBase
{
#region Fields ____________________________________________________________________________

	private static readonly ILogger logger = LogManager.GetLogger();

#endregion


	public override async Task ProcessAsync (DataIntegrityRunContext runContext, T entity)
	{
		// Both conditions must hold, so an entity already marked deleted is left alone even if a
		// tombstone exists. The tombstone lookup only runs when the first check passes.
		if (!runContext.DataConnection.IsDeleted<T>(entity.Id) && await runContext.DataConnection.GetAsync<Tombstone>(entity.Id) is Tombstone tombstone)
		{
			logger.Warn(LogMessage.Create($"{typeof(T).Name} {entity.Id} has a Tombstone"));

			// Set before UpdateSyncable, so the saved entity carries the current UTC time as its
			// sync update time.
			entity.SyncUpdateDateTime = DateTime.UtcNow;

			runContext.DataConnection.UpdateSyncable(entity, false);
			// The tombstone is deleted only after the entity is saved. The issue below has no
			// Action, so it only informs.
			runContext.DataConnection.Delete<Tombstone>(tombstone);

			runContext.Issues.Add(new DataIntegrityIssue
			                      {
			                      	ShortDescription = GetText("DataIntegrity.InvalidTombstoneShortDescription", [ typeof(T).Name, await GetEntityNameAsync(runContext, entity) ]),
			                      	LongDescription = GetText("DataIntegrity.InvalidTombstoneLongDescription", [ typeof(T).Name ]),
			                      	Entity = entity
			                      });
		}
	}


	/// <summary>
	/// Called only when an issue is recorded; its result fills the second slot of the short
	/// description.
	/// </summary>
	protected abstract Task<string> GetEntityNameAsync (DataIntegrityRunContext runContext, T entity);
}

public sealed class InvalidThoughtTombstoneDataIntegrityTask : InvalidTombstoneDataIntegrityTask<Thought>
{
	private readonly BrainLogic brainLogic;


	public InvalidThoughtTombstoneDataIntegrityTask (BrainLogic brainLogic)
	{
		this.brainLogic = brainLogic;
	}


	protected override async Task<string> GetEntityNameAsync (DataIntegrityRunContext runContext, Thought entity)
	{
		var title = await brainLogic.GetContentTitleAsync(runContext.AccessContext, entity);
		// Only the Item of the returned title is used as the name.
		return title.Item;
	}
}

public sealed class InvalidAttachmentTombstoneDataIntegrityTask : InvalidTombstoneDataIntegrityTask<Attachment>
{
	/// <summary>
	/// Uses the attachment's stored name directly, with no lookup.
	/// </summary>
	protected override Task<string> GetEntityNameAsync (DataIntegrityRunContext runContext, Attachment entity) => Task.FromResult(entity.Name);
}

public sealed class InvalidLinkTombstoneDataIntegrityTask : InvalidTombstoneDataIntegrityTask<Link>
{
	private readonly BrainLogic brainLogic;


	public InvalidLinkTombstoneDataIntegrityTask (BrainLogic brainLogic)
	{
		this.brainLogic = brainLogic;
	}


	protected override async Task<string> GetEntityNameAsync (DataIntegrityRunContext runContext, Link entity)
	{
		var title = await brainLogic.GetContentTitleAsync(runContext.AccessContext, entity);
		return title.Item;
	}
}
