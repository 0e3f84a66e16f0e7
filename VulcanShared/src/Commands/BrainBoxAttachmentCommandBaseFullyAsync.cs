/*
 * Supplies the shared base for commands that act on inbox items. It keeps apart the brain shown on
 * the page, which receives items, and the attachment's own brain, which holds them, and gates
 * visibility and execution on both. EnsureFileIsLocalAsync is the step subclasses await before
 * attaching, so a file is present on disk where the platform needs it.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;
using WelreLio.Client;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
    /// <summary>
    /// Base for inbox commands; it separates welrelio shown on the page, which receives items,
    /// from welrelio that holds the attachment.
    /// </summary>
    public abstract class BrainBoxAttachmentCommandBaseFullyAsync : AttachmentCommandBaseFullyAsync
    {
        /// <summary>
        /// Null when there is no interaction context; the visibility and execution checks test for
        /// that before subclasses use it.
        /// </summary>
        protected BrainContext? PageBrainContext => InteractionManager.InteractionContext?.BrainContext;
        /// <summary>
        /// Just another name for the inherited BrainContext, so code says which brain it means.
        /// </summary>
        protected BrainContext? AttachmentBrainContext => BrainContext;
        /// <summary>
        /// Fetched from the service provider each time it is read; GetRequiredService throws if the
        /// factory is not registered.
        /// </summary>
        protected IBrainFilePathResolverFactory BrainFilePathResolverFactory => InteractionManager.ServiceProvider.GetRequiredService<IBrainFilePathResolverFactory>();


        public BrainBoxAttachmentCommandBaseFullyAsync(VulcanInteractionManager interactionManager) : base(interactionManager)
        {
        }

        /// <summary>
        /// Visible only for inbox items when a page brain exists and is not the user meta brain.
        /// </summary>
        public override Task<bool> IsVisibleAsync()
        {
            return Task.FromResult(IsBrainBoxItem && PageBrainContext != null && !PageBrainContext.IsUserMetaBrain);
        }

        /// <summary>
        /// Adds the CanEditBrain check on the page brain to the visibility conditions.
        /// </summary>
        public override Task<bool> CanExecuteAsync()
        {
            return Task.FromResult(IsBrainBoxItem && PageBrainContext != null && !PageBrainContext.IsUserMetaBrain && PageBrainContext.CanEditBrain());
        }

        /// <summary>
        /// Returns false when the item should not be attached; callers then skip it without
        /// removing it from the box.
        /// </summary>
        protected async Task<bool> EnsureFileIsLocalAsync(WelreLio.Core.Model.Attachment attachment)
        {
            // True unless both IsDeku and IsDekuMobile hold, so only that platform reaches the
            // sync helper below.
            if (!BackendPlatformInfo.IsDeku || !BackendPlatformInfo.IsDekuMobile)
            {
                return true; 
            }

            // URLs have no local file, so there is nothing to fetch.
            if (attachment.Type == AttachmentType.ExternalUrl)
            {
                return true; 
            }

            var syncedBrainAttachmentHelperFactory = InteractionManager.ServiceProvider.GetRequiredService<LightSyncedBrainAttachmentHelper.Factory>();

            // The helper is made for the user that owns the attachment's brain.
            var syncedBrainAttachmentHelper = await syncedBrainAttachmentHelperFactory.CreateAsync(BrainContext.Brain.UserId, null);

            // The helper's result decides whether the caller goes on; notifications and alerts are
            // enabled for that step.
            return await syncedBrainAttachmentHelper.BeginTakeActionOnAttachmentAsync(attachment, Localizer["AttachmentPopup.Continue"], enableNotificationsAndAlerts: true);
        }
    }
}
