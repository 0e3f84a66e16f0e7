/*
 * Toggles whether a Deku brain's file attachment is kept on the local file system. IsCheckedAsync
 * reports the current state, and ExecuteAsync uses it to pick the direction: a checked attachment
 * has its local file removed, an unchecked one is downloaded, each through a
 * LightSyncedBrainAttachmentHelper created from its factory for the brain's user. Brains whose
 * attachments fully sync always show as checked and are never enabled, so the toggle acts only on
 * other brains.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Venus;
using WelreLio.Client;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class AvailableOfflineCommand : AttachmentCommandBaseFullyAsync
{
    private IClientLogic _clientLogic;

    /// <summary>
    /// Dereferences Attachment, so a null attachment must be ruled out first, as IsVisibleAsync
    /// does by testing it earlier in the same || chain.
    /// </summary>
    private bool IsFile => Attachment.Type
        is AttachmentType.InternalFile
        or AttachmentType.ExternalFile;

    static AvailableOfflineCommand()
    {
        CommandBase.Ids[typeof(AvailableOfflineCommand)] = "Attachment.AvailableOffline";
    }

    public AvailableOfflineCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
        _clientLogic = InteractionManager.ServiceProvider.GetRequiredService<IClientLogic>();
    }

    public override Task<bool> IsVisibleAsync()
    {
        if (!InteractionManager.BackendPlatformInfo.IsDeku || Attachment is null || Attachment.IsNote || !IsFile)
        {
            return Task.FromResult(false);
        }
        return Task.FromResult(true);
    }

    /// <summary>
    /// With no brain context or attachment the result is false; otherwise a full-sync brain counts
    /// as checked, and any other brain is checked only when the file resolves locally through the
    /// brain's access context.
    /// </summary>
    public override async Task<bool> IsCheckedAsync()
    {
        if (!IsBrainContextAvailable || Attachment is null)
        {
            return false;
        }
        
        // Brains with fully synced attachments always count as available offline
        if (_clientLogic.IsAttachmentsFullSyncBrain(BrainContext.Brain))
        {
            return true;
        }
        
        // Otherwise, check whether the file exists locally
        var filePathResolver = InteractionManager.ServiceProvider
            .GetRequiredService<IBrainFilePathResolverFactory>()
            .CreateWithAccessContext(BrainContext.Brain.AccessContext);
            
        return Attachment.DoesLocalFileExist(filePathResolver, out _, out _);
    }

    /// <summary>
    /// Rules in order: hidden means disabled; a full-sync brain cannot be toggled; a missing local
    /// file can be downloaded only while the server answers for the current user; an existing file
    /// needs a known modification time and is enabled only when IsLastSyncNewerThanLocalFileAsync
    /// returns true.
    /// </summary>
    public override async Task<bool> CanExecuteAsync()
    {
        if (!await IsVisibleAsync())
        {
            return false;
        }
        
        if (_clientLogic.IsAttachmentsFullSyncBrain(BrainContext.Brain))
        {
            return false;
        }

        var filePathResolver = InteractionManager.ServiceProvider
            .GetRequiredService<IBrainFilePathResolverFactory>()
            .CreateWithAccessContext(BrainContext.Brain.AccessContext);

        if (Attachment.DoesLocalFileExist(filePathResolver, out _, out _) == false)
        {
            // Not available locally
            // Can execute if server is online (to download fresh data)
            return await _clientLogic.IsServerAvailableAsync(InteractionManager.ClientInfo.UserId);
        }

        // This logic is not perfect as there could be other resons for the local filesystem modification date to have changed:
        // Attachment sync, BrainPerception e.g.
        // But good enough for now
        if (Attachment.FileModificationDateTime == null)
        {
            // With no stored modification time there is nothing to compare against, so removing
            // the existing local file is not offered.
            return false;
        }

        var lightSyncedBrainAttachmentHelper = await InteractionManager.ServiceProvider
            .GetRequiredService<LightSyncedBrainAttachmentHelper.Factory>().CreateAsync(BrainContext.Brain.UserId, null);

        return await lightSyncedBrainAttachmentHelper.IsLastSyncNewerThanLocalFileAsync(Attachment);
    }

    /// <summary>
    /// The direction is recomputed from IsCheckedAsync at run time, not taken from a cached menu
    /// state.
    /// </summary>
    protected override async Task ExecuteAsync()
    {
        if (await IsCheckedAsync())
        {
            await RemoveAttachmentFromLocalFileSystemAsync();
        }
        else
        {
            await DownloadAttachmentToLocalFileSystemAsync();
        }
    }

    private async Task RemoveAttachmentFromLocalFileSystemAsync()
    {
        var lightSyncedBrainAttachmentHelper =
            await InteractionManager.ServiceProvider
                .GetRequiredService<LightSyncedBrainAttachmentHelper.Factory>()
                .CreateAsync(BrainContext.Brain.UserId, null);

        await lightSyncedBrainAttachmentHelper.RemoveLocalFileAsync(Attachment, BrainContext);
    }

    private async Task DownloadAttachmentToLocalFileSystemAsync()
    {
        var lightSyncedBrainAttachmentHelper =
            await InteractionManager.ServiceProvider
                .GetRequiredService<LightSyncedBrainAttachmentHelper.Factory>()
                .CreateAsync(BrainContext.Brain.UserId, null);

        await lightSyncedBrainAttachmentHelper.BeginTakeActionOnAttachmentAsync(Attachment, null, true);
    }
}
