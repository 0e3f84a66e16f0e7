/*
 * Describes one export job, made only by the two factories: a job id, the caller's access context,
 * the entity query and the attachments to revert.
 */
using WelreLio.Sys;

namespace WelreLio.Core.DataExchange;

public class ExportRequest : IDataExchangeLoggable
{
	public Guid Id { get; }

	public Guid BrainId => AccessContext.BrainId;

	public AccessContext AccessContext { get; }
	public EntityQuery EntityQuery { get; }
	public List<Guid> AttachmentsToRevert { get; }

	private ExportRequest(Guid jobId, AccessContext accessContext, EntityQuery entityQuery, List<Guid> attachmentsToRevert)
	{
		Id = jobId;
		AccessContext = accessContext;
		EntityQuery = entityQuery;
		AttachmentsToRevert = attachmentsToRevert;
	}

	public static ExportRequest ForUserExport(AccessContext accessContext)
	{
		// The window runs from DateTime.MinValue to DateTime.MaxValue and no common sync point is
		// set, so no time or sync bound applies.
		var entityQuery = new EntityQuery
		{
			BrainId = accessContext.BrainId,
			WindowOpenDateTime = DateTime.MinValue,
			WindowCloseDateTime = DateTime.MaxValue
		};

		return new ExportRequest(GuidUtility.GetFileSystemSafeGuid(), accessContext, entityQuery, []);
	}

	/// <summary>
	/// Reuses the sync job's own id, access context and query, so the request carries the job's
	/// identity.
	/// </summary>
	public static ExportRequest ForSync(ISyncJob syncJob, List<Guid> attachmentsToRevert)
	{
		return new ExportRequest(syncJob.Id, syncJob.AccessContext, syncJob.EntityQuery, attachmentsToRevert);
	}
}
