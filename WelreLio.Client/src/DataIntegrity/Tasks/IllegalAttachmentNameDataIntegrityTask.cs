/*
 * Detects attachments whose file path has illegal characters and turns them into data-integrity
 * issues that offer two actions. For such an attachment, ProcessAsync first aligns the name with
 * the last segment of the location, saving the change through brainLogic and on the in-memory
 * entity. If the name still changes when filtered, it builds a unique name in the attachment's
 * directory and adds an issue offering delete or rename. The nested action, when performed, opens
 * its own brain context, deletes or renames the attachment, raises an alert with the outcome and
 * requests a sync point on dispose.
 */
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using static WelreLio.Core.Localization;

namespace WelreLio.Client.DataIntegrity.Tasks;

public sealed class IllegalAttachmentNameDataIntegrityTask : EntityDataIntegrityTask<Attachment>
{
#region Fields ____________________________________________________________________________

	private static readonly ILogger logger = LogManager.GetLogger();

	private readonly IBrainFilePathResolverFactory brainFilePathResolverFactory;
	private readonly IDependencyResolver dependencyResolver;
	private readonly NotificationManager notificationManager;
	private readonly BrainLogic brainLogic;

#endregion



	public IllegalAttachmentNameDataIntegrityTask (IDependencyResolver dependencyResolver, NotificationManager notificationManager, BrainLogic brainLogic, IBrainFilePathResolverFactory brainFilePathResolverFactory)
	{
		this.dependencyResolver = dependencyResolver;
		this.notificationManager = notificationManager;
		this.brainLogic = brainLogic;
		this.brainFilePathResolverFactory = brainFilePathResolverFactory;
	}


	public override async Task ProcessAsync (DataIntegrityRunContext runContext, Attachment attachment)
	{
		if (attachment.HasInvalidFilePath())
		{
			logger.Warn(LogMessage.Create($"File for Attachment {attachment.Id} has illegal characters in its name: {attachment.Location}"));

			// This must run before the name check below, because it may replace attachment.Name
			// with the name taken from the location.
			await CheckAndFixNameLocationDiscrepancyAsync(runContext, attachment);

			// Filtering serves as the test. An unchanged name means only the location held illegal
			// characters, so no issue is added.
			if (attachment.Name != Utils.FilterIllegalFilenameCharacters(attachment.Name))
			{
				// The directory comes from the resolved full attachment location. The filtered
				// name is made unique there and becomes the rename target shown in the long
				// description.
				var uniqueNameWithoutExtension = FileUtility.MakeNameUniqueUsingNumberSuffix(Path.GetDirectoryName(brainFilePathResolverFactory.CreateWithAccessContext(runContext.AccessContext).ResolveFullAttachmentLocation(attachment))!, Utils.FilterIllegalFilenameCharacters(attachment.Name));

				runContext.Issues.Add(new DataIntegrityIssue
				                      {
				                      	ShortDescription = GetText("DataIntegrity.IllegalCharactersInAttachmentShort", [ attachment.Name ]),
				                      	LongDescription = GetText("DataIntegrity.IllegalCharactersInAttachmentLong", [ attachment.Name, uniqueNameWithoutExtension ]),
				                      	Entity = attachment,
				                      	Action = new IllegalAttachmentNameDataIntegrityTaskAction(runContext.ClientId, notificationManager, dependencyResolver, runContext.Brain, attachment.Id, ""),
				                      	Action2 = new IllegalAttachmentNameDataIntegrityTaskAction(runContext.ClientId, notificationManager, dependencyResolver, runContext.Brain, attachment.Id, uniqueNameWithoutExtension)
				                      });
			}
		}
	}


	private async Task CheckAndFixNameLocationDiscrepancyAsync (DataIntegrityRunContext runContext, Attachment attachment)
	{
		// With no slash, LastIndexOf gives -1 and the whole location becomes the name; for
		// "a/b.txt" it gives 1 and the name "b.txt".
		var lastSlashIndex = attachment.Location.LastIndexOf('/');
		var nameFromLocation = attachment.Location.Substring(lastSlashIndex + 1);

		if (attachment.Name != nameFromLocation)
		{
			logger.Warn(LogMessage.Create($"Attachment {attachment.Id} has a name/location discrepancy. Changing name from \"{attachment.Name}\" to \"{nameFromLocation}\""));

			await brainLogic.SetAttachmentNameAsync(runContext.BrainTransaction, attachment.Id, nameFromLocation);
			// The entity is updated too, so the caller's check sees the new name without
			// reloading.
			attachment.Name = nameFromLocation;
		}
	}


	private sealed class IllegalAttachmentNameDataIntegrityTaskAction (Guid clientId, NotificationManager notificationManager, IDependencyResolver dependencyResolver, ExtendedBrainInfo brain, Guid attachmentId, string newAttachmentName) : DataIntegrityTaskAction(clientId, notificationManager)
	{
		/// <summary>
		/// A null or empty new name selects the delete title; any other name selects rename.
		/// </summary>
		public override string Title => string.IsNullOrEmpty(newAttachmentName) ?
			GetText("DataIntegrity.Delete") :
			GetText("DataIntegrity.Rename");


		protected override async Task PerformActionInternalAsync()
		{
			using (var brainContext = dependencyResolver.Resolve<DesktopBrainContext>())
			{
				// The context is initialised from the client id and brain captured when the issue
				// was built, not from the run context.
				await brainContext.InitAsync(_clientId, brain);

				if (string.IsNullOrEmpty(newAttachmentName))
				{
					var removeResponse = await brainContext.RemoveAttachmentAsync(attachmentId, isUserAction: false);

					if (removeResponse.IsSuccess())
						await notificationManager.RaiseAlertAsync(_clientId, GetText("DataIntegrity.AttachmentDeleted"), GetText("DataIntegrity.AttachmentDeletedDescription"));
					else
						await notificationManager.RaiseAlertAsync(_clientId, GetText("DataIntegrity.AttachmentDeleteFailed"), GetText("DataIntegrity.AttachmentDeleteFailed", 1));
				}
				else
				{
					var setNameResponse = await brainContext.SetAttachmentNameAsync(newAttachmentName, attachmentId);

					if (setNameResponse.IsSuccess())
						await notificationManager.RaiseAlertAsync(_clientId, GetText("DataIntegrity.AttachmentRenamed"), GetText("DataIntegrity.AttachmentRenamedDescription"));
					else
						await notificationManager.RaiseAlertAsync(_clientId, GetText("DataIntegrity.AttachmentRenameFailed"), GetText("DataIntegrity.AttachmentRenameFailed", 1));
				}

				// Requested inside the using block after either branch, whatever the response, so
				// the sync point is created when the context is disposed.
				brainContext.CreateSyncPointOnDispose();
			}
		}
	}
}
