/*
 * Specializes BrainContext for notes kept only as Markdown, passing every constructor dependency
 * to the base plus a fixed true flag. Saving rewrites attached assets into Markdown images and
 * tidies code fences before BrainLogicConnector stores the text. Removing an external attachment
 * searches the conflicting entity's top-level attachments for a matching location and deletes it.
 * Both async overrides run inside a BeginOperation scope.
 */
using Microsoft.VisualStudio.Threading;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using static WelreLio.Core.Model.Attachment;
using EntityType = WelreLio.Core.Model.Attachment.EntityType;
using WelreLio.Core.Response;
using WelreLio.Core.Undo;
using WelreLio.Search;
using WelreLio.Sys.Logging;

namespace WelreLio.Client;

public class VulcanBrainContext : BrainContext
{
    public VulcanBrainContext(
        NotificationManager notificationManager,
        BrainDataManager brainDataManager,
        IClientLogic clientLogic,
        ISyncDataStore syncDataStore,
        CoreFilePathResolver coreFilePathResolver,
        BackendPlatformInfo backendPlatformInfo,
        UndoRedoManager undoRedoManager,
        IFileSystemEventProcessor fileSystemEventProcessor,
        IBrainFilePathResolverFactory brainFilePathResolverFactory,
        ISearcher searcher,
        IActivationPreventer activationPreventer,
        EventBus eventBus)
        : base(notificationManager,
               brainDataManager,
               clientLogic,
               syncDataStore,
               coreFilePathResolver,
               backendPlatformInfo,
               undoRedoManager,
               fileSystemEventProcessor,
               brainFilePathResolverFactory,
               searcher,
               activationPreventer,
               eventBus,
               true)
    {
    }

    protected static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.VulcanBrainContext");

    public override async Task<BasicResponse> SaveNotesAsync(Guid sourceId, EntityType sourceType, string notes, bool useInternalProtocol, NoteType noteType, bool registerUndo = false)
    {
        // The scope stays open across every await below and is disposed even when the note-type
        // check throws.
        using var _ = BeginOperation();

        // Any other note type fails fast with an exception instead of returning a failed response.
        if (noteType != NoteType.MarkdownText)
        {
            throw new Exception($"Only markdown notes are supported. noteType: {noteType}");
        }

        // Only the second tuple element, the rewritten note text, is kept; the copy runs before
        // code-fence cleanup, so the cleanup sees the rewritten text.
        notes = (await CopyNotesAssetAttachmentsToMarkdownImagesAsync(sourceId, sourceType, notes, "Notes")).Item2;

        notes = CleanupCodeFences(notes);

        // The save goes through the connector under the current brain's id, with the note type and
        // undo flag passed through unchanged.
        return await BrainLogicConnector.SaveNotesAsync(
            Brain.Id,
            sourceId,
            sourceType,
            notes,
            noteType,
            registerUndo);
    }

    protected override string GetNotesDirectory(Guid id) => "";

    protected override HashSet<string> GetPathsToFilesInNotesFolder(Guid sourceId) => throw new NotImplementedException();

    protected override async Task RemoveExternalAttachmentFromLocationAsync(AttachPathResponse resp, string attachmentLocation, EntityType sourceType)
    {
        using var _ = BeginOperation();

        // We removed something - also remove realize it's a link, find it and delete it
        var remainingLinksInThoughtResp = await BrainLogicConnector.GetTopLevelAttachmentsAsync(BrainId, resp.Data.ConflictingAttachmentEntityId!.Value, sourceType);
        // A failed lookup ends the method silently, leaving the attachment in place and reporting
        // nothing.
        if (!remainingLinksInThoughtResp.IsSuccess())
        {
            return;
        }

        var linksLeft = remainingLinksInThoughtResp.Data.Attachments.ToList();

        foreach (var link in linksLeft)
        {
            // Locations match ignoring case under invariant culture; only the first match is
            // removed, and if none matches nothing is deleted.
            if (link.Location.Equals(attachmentLocation, StringComparison.InvariantCultureIgnoreCase))
            {
                await RemoveAttachmentAsync(link.Id, true);
                return;
            }
        }
    }
}
