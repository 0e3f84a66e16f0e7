/*
 * Checks whether each attachment that is a transferrable file actually has its file at the
 * resolved path on disk. Missing files are logged and the attachment is collected in the run
 * context's EntitiesPendingFurtherProcessing dictionary, keyed by this task's type. No issue is
 * recorded here, and attachments that are not transferrable files are skipped unchecked.
 */
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.DataIntegrity.Tasks;

public sealed class MissingFileAttachmentDataIntegrityTask(IBrainFilePathResolverFactory brainFilePathResolverFactory, IClientLogic clientLogic, BackendPlatformInfo backendPlatformInfo)
    : EntityDataIntegrityTask<Attachment>
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.DataIntegrity.Tasks.MissingFileAttachmentDataIntegrityTask");

    public override Task ProcessAsync(DataIntegrityRunContext runContext, Attachment attachment)
    {
        if (!attachment.IsTransferrableFile)
            return Task.CompletedTask;

        // A resolver is built for each call from the run's access context, so the resolved path
        // follows the brain being checked.
        string fileLocation = brainFilePathResolverFactory.CreateWithAccessContext(runContext.AccessContext)
            .ResolveFullAttachmentLocation(attachment);

        if (!File.Exists(fileLocation))
        {
            logger.Warn($"File for Attachment {attachment.Id} not found at location {fileLocation}");

            // The first missing attachment creates the list and later ones append to it, since
            // calling Add again with the same key would throw.
            if (runContext.EntitiesPendingFurtherProcessing.ContainsKey(typeof(MissingFileAttachmentDataIntegrityTask)))
            {
                runContext.EntitiesPendingFurtherProcessing[typeof(MissingFileAttachmentDataIntegrityTask)].Add(attachment);
            }
            else
            {
                runContext.EntitiesPendingFurtherProcessing.Add(typeof(MissingFileAttachmentDataIntegrityTask), [attachment]);
            }
        }

        return Task.CompletedTask;
    }
}
