/*
 * Removes a brain's icon after the user confirms. The visibility and enablement checks need a
 * local or synced, adminable brain. They then open a short-lived BrainContext for ActionBrain to
 * see whether an icon path exists. Execution shows an OK/Cancel alert, and its OK callback opens a
 * fresh context and removes the icon attachment.
 */
using Venus;
using WelreLio.Client;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
    public class RemoveBrainIconCommand : VulcanCommandBaseFullyAsync
    {
        static RemoveBrainIconCommand()
        {
            Ids[typeof(RemoveBrainIconCommand)] = "Brain.RemoveBrainIcon";
        }

        public RemoveBrainIconCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }

        public override bool IsKeyboardBindable { get { return false; } }

        public override async Task<bool> IsVisibleAsync()
        {
            if (!IsActionBrainLocalOrSynced || !IsActionBrainAdminable)
                return false;
            // The context is disposed at the end of the method, so each check initializes its own.
            using var brain = InteractionManager.DependencyResolver.Resolve<BrainContext>();
            await brain.InitAsync(InteractionManager.ClientInfo.ClientId, ActionBrain, null);
            // Visible only when welrelio has an icon path; a null path means there is nothing to
            // remove.
            return await brain.GetBrainIconPathAsync() != null;
        }

        public override async Task<bool> CanExecuteAsync()
        {
            // Repeats the full check, including a new context, instead of reusing an earlier
            // visibility result.
            return await IsVisibleAsync();
        }

        /// <summary>
        /// Returns as soon as the alert is shown. Removal runs later from the OK callback, and
        /// Cancel has no callback.
        /// </summary>
        protected override Task ExecuteAsync()
        {
            InteractionManager.VenusSession.DisplayAlert(
                Localizer["BrainsListPage.ConfirmRemoveBrainIcon"], null,
                [Localizer["Button.OK"], Localizer["Button.Cancel"]],
                [RemoveBrainIconAsync, null], false);
            return Task.CompletedTask;
        }

        private async Task RemoveBrainIconAsync()
        {
            using var brain = InteractionManager.DependencyResolver.Resolve<BrainContext>();
            await brain.InitAsync(InteractionManager.ClientInfo.ClientId, ActionBrain, null);
            await brain.RemoveBrainIconAttachmentAsync();
        }
    }
}
