using Vulcan.Model;
using WelreLio.Client;
using WelreLio.Client.AI.Tooling;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Response;

namespace Vulcan.AI;

/// <summary>
/// Brain Box for the AI tools: the items are the attachments of the inbox thought in the user's
/// meta brain, read and changed through MetaBrainManager's meta brain context.
/// </summary>
public class BrainBoxProvider : IBrainBoxProvider
{
    private readonly MetaBrainManager _metaBrainManager;
    private readonly IBrainFilePathResolverFactory _brainFilePathResolverFactory;

    public BrainBoxProvider(MetaBrainManager metaBrainManager, IBrainFilePathResolverFactory brainFilePathResolverFactory)
    {
        _metaBrainManager = metaBrainManager;
        _brainFilePathResolverFactory = brainFilePathResolverFactory;
    }

    public async Task<IReadOnlyList<Attachment>> GetBrainBoxItemsAsync(Guid userId, int limit = 50)
    {
        using var metaBrainContext = await _metaBrainManager.GetMetaBrainContextAsync(userId);
        // Newest first, as MetaBrainManager sorts them.
        return (await MetaBrainManager.RetrieveAttachmentsAsync(metaBrainContext, userId)).Take(limit).ToList();
    }

    public async Task<Attachment?> GetBrainBoxItemAsync(Guid userId, Guid itemId)
    {
        using var metaBrainContext = await _metaBrainManager.GetMetaBrainContextAsync(userId);
        return (await MetaBrainManager.RetrieveAttachmentsAsync(metaBrainContext, userId)).FirstOrDefault(a => a.Id == itemId);
    }

    public async Task<bool> RemoveBrainBoxItemAsync(Guid userId, Guid itemId)
    {
        using var metaBrainContext = await _metaBrainManager.GetMetaBrainContextAsync(userId);
        return (await metaBrainContext.RemoveAttachmentAsync(itemId)).IsSuccess();
    }

    /// <summary>
    /// Web addresses have no file, so they give null.
    /// </summary>
    public async Task<string?> GetBrainBoxItemFilePathAsync(Guid userId, Attachment attachment)
    {
        if (attachment.Type == AttachmentType.ExternalUrl)
            return null;
        using var metaBrainContext = await _metaBrainManager.GetMetaBrainContextAsync(userId);
        return _brainFilePathResolverFactory.CreateWithAccessContext(metaBrainContext.Brain!.AccessContext).ResolveFullAttachmentLocation(attachment);
    }

    /// <summary>
    /// Web addresses are attached as links; files are copied into the target brain, or moved when
    /// the item leaves the Brain Box. The item is removed from the Brain Box only after the attach
    /// succeeded.
    /// </summary>
    public async Task<BrainBoxAttachResult> AttachBrainBoxItemToThoughtAsync(Guid userId, Guid brainBoxItemId, BrainContext targetContext, Guid thoughtId, bool removeFromBrainBox = true)
    {
        using var metaBrainContext = await _metaBrainManager.GetMetaBrainContextAsync(userId);
        var item = (await MetaBrainManager.RetrieveAttachmentsAsync(metaBrainContext, userId)).FirstOrDefault(a => a.Id == brainBoxItemId);
        if (item == null)
            return new BrainBoxAttachResult { Success = false, ErrorMessage = $"Brain Box item {brainBoxItemId} not found." };

        var thought = await targetContext.GetThoughtOrLinkAsync(thoughtId);
        if (thought == null)
            return new BrainBoxAttachResult { Success = false, ErrorMessage = $"Thought {thoughtId} not found." };

        AttachmentsResponse response;
        if (item.Type == AttachmentType.ExternalUrl)
        {
            response = await targetContext.AttachExternalUrlPathAsync(thoughtId, Attachment.EntityType.Thought, item.Name ?? "", item.Location ?? "");
        }
        else
        {
            var path = _brainFilePathResolverFactory.CreateWithAccessContext(metaBrainContext.Brain!.AccessContext).ResolveFullAttachmentLocation(item);
            var disposition = removeFromBrainBox ? AttachmentDisposition.InternalAndRemoveSource : AttachmentDisposition.InternalAndLeaveSource;
            response = await targetContext.AttachPathsToExistingEntityAsync(thought, BrainContext.GetAttachmentsDispositionDictionary(disposition, path),
                AttachmentConflictResolution.KeepBoth, false, false, path);
        }

        if (!response.IsSuccess())
            return new BrainBoxAttachResult { Success = false, ErrorMessage = string.Join("; ", response.Errors) };

        if (removeFromBrainBox)
            await metaBrainContext.RemoveAttachmentAsync(item.Id);

        var created = response.Data?.Attachments?.FirstOrDefault();
        return new BrainBoxAttachResult { Success = true, AttachmentId = created?.Id, AttachmentName = created?.Name ?? item.Name };
    }
}
