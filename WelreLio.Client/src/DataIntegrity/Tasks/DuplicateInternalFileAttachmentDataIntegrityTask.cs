/*
 * Finds attachments that share the same source id, location and type, and queues the older one of
 * each match for further processing. newestByKey holds the newest attachment seen for each key
 * during a run. PrepareForRun must clear it before the first ProcessAsync call, or attachments
 * from an earlier run would be compared too.
 */
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.DataIntegrity.Tasks;

public sealed class DuplicateInternalFileAttachmentDataIntegrityTask : EntityDataIntegrityTask<Attachment>
{
#region Fields ____________________________________________________________________________

	private static readonly ILogger logger = LogManager.GetLogger();

	private readonly Dictionary<(Guid, string, AttachmentType), Attachment> newestByKey = new();

#endregion


	public override void PrepareForRun() => newestByKey.Clear();


	public override Task ProcessAsync (DataIntegrityRunContext runContext, Attachment attachment)
	{
		// Only transferrable files with a non-empty location are checked; any other attachment
		// returns at once and is never stored.
		if (!attachment.IsTransferrableFile || string.IsNullOrEmpty(attachment.Location))
			return Task.CompletedTask;

		var key = (attachment.SourceId, attachment.Location, attachment.Type);

		if (newestByKey.TryGetValue(key, out var existing))
		{
			// With equal modification times the incoming attachment counts as older, so the stored
			// one stays as newest.
			var older = attachment.ModificationDateTime > existing.ModificationDateTime ? existing : attachment;

			// For example, if the stored attachment has time 5 and the incoming one has time 7,
			// the stored one is older and the incoming one replaces it under the key.
			if (older == existing)
				newestByKey[key] = attachment;

			logger.Info(LogMessage.Create($"Found duplicate attachment: {older.Name} (ID: {older.Id}), Location: {key.Item2}, Source: {key.Item1}"));

			// The list for this task's type is created with the first duplicate and appended to
			// after that.
			if (runContext.EntitiesPendingFurtherProcessing.ContainsKey(typeof(DuplicateInternalFileAttachmentDataIntegrityTask)))
				runContext.EntitiesPendingFurtherProcessing[typeof(DuplicateInternalFileAttachmentDataIntegrityTask)].Add(older);
			else
				runContext.EntitiesPendingFurtherProcessing.Add(typeof(DuplicateInternalFileAttachmentDataIntegrityTask), [ older ]);
		}
		else
			newestByKey[key] = attachment;

		return Task.CompletedTask;
	}
}
