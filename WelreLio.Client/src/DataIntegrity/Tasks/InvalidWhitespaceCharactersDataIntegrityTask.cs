/*
 * Finds internal attachments whose names have leading or trailing whitespace and records an issue
 * that offers a rename to a trimmed, unique name. ProcessAsync only inspects and records. The
 * nested action, when performed, resolves its own brain context, sets the new name and requests a
 * sync point on dispose, then raises a renamed alert.
 */
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using static WelreLio.Core.Localization;

namespace WelreLio.Client.DataIntegrity.Tasks;

public sealed class InvalidWhitespaceCharactersDataIntegrityTask : EntityDataIntegrityTask<Attachment>
{
#region Fields ____________________________________________________________________________

	private static readonly ILogger logger = LogManager.GetLogger();

	private readonly IBrainFilePathResolverFactory brainFilePathResolverFactory;
	private readonly IDependencyResolver dependencyResolver;
	private readonly NotificationManager notificationManager;
	private readonly BrainLogic brainLogic;

#endregion



	public InvalidWhitespaceCharactersDataIntegrityTask (IDependencyResolver dependencyResolver, NotificationManager notificationManager, BrainLogic brainLogic, IBrainFilePathResolverFactory brainFilePathResolverFactory)
	{
		this.dependencyResolver = dependencyResolver;
		this.notificationManager = notificationManager;
		this.brainLogic = brainLogic;
		this.brainFilePathResolverFactory = brainFilePathResolverFactory;
	}


	public override Task ProcessAsync (DataIntegrityRunContext runContext, Attachment attachment)
	{
		// Only internal attachments are checked; all others return a completed task without an
		// issue.
		if (attachment.IsInternalType)
		{
			// A null name trims to null and equals itself, so it raises no issue. For example, "
			// a.txt " becomes "a.txt" and differs, so it does.
			var newName = attachment.Name?.Trim();

			if (attachment.Name != newName)
			{
				logger.Warn(LogMessage.Create($"File for Attachment {attachment.Id} has invalid whitespaces in its name: {attachment.Name}"));

				// newName cannot be null here, because a null name never reaches this branch. The
				// trimmed name is made unique within the attachment's resolved directory.
				var uniqueNameWithoutExtension = FileUtility.MakeNameUniqueUsingNumberSuffix(Path.GetDirectoryName(brainFilePathResolverFactory.CreateWithAccessContext(runContext.AccessContext).ResolveFullAttachmentLocation(attachment))!, newName!);

				runContext.Issues.Add(new DataIntegrityIssue
				                      {
				                      	ShortDescription = GetText("DataIntegrity.IllegalCharactersInAttachmentShort", [ attachment.Name ]),
				                      	LongDescription = GetText("DataIntegrity.IllegalCharactersInAttachmentLong", [ attachment.Name, uniqueNameWithoutExtension ]),
				                      	Entity = attachment,
				                      	Action = new InvalidWhitespaceCharactersDataIntegrityTaskAction(runContext.ClientId, notificationManager, dependencyResolver, runContext.Brain, attachment.Id, uniqueNameWithoutExtension)
				                      });
			}
		}

		return Task.CompletedTask;
	}


	private sealed class InvalidWhitespaceCharactersDataIntegrityTaskAction (Guid clientId, NotificationManager notificationManager, IDependencyResolver dependencyResolver, ExtendedBrainInfo brain, Guid attachmentId, string newAttachmentName) : DataIntegrityTaskAction(clientId, notificationManager)
	{
		public override string Title => GetText("DataIntegrity.Rename");


		protected override async Task PerformActionInternalAsync()
		{
			// Resolves a BrainContext, whereas the illegal-name action resolves a
			// DesktopBrainContext.
			using (var brainContext = dependencyResolver.Resolve<BrainContext>())
			{
				await brainContext.InitAsync(_clientId, brain);

				await brainContext.SetAttachmentNameAsync(newAttachmentName, attachmentId);

				brainContext.CreateSyncPointOnDispose();
			}

			// The alert is raised after the using block, so only once the context has been
			// disposed.
			await notificationManager.RaiseAlertAsync(_clientId, GetText("DataIntegrity.AttachmentRenamed"), GetText("DataIntegrity.AttachmentRenamedDescription"));
		}
	}
}
