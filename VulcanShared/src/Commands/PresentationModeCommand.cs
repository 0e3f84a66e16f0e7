/*
 * Toggles presentation mode on the interaction context. It is available only with a brain context
 * and when BackendPlatformInfo reports IsDekuDesktop or IsVulcan.
 */
using Venus;
using WelreLio.Core;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
    public class PresentationModeCommand : VulcanCommandBase
    {
        static PresentationModeCommand()
        {
            Ids[typeof(PresentationModeCommand)] = "View.PresentationMode";
        }

        public PresentationModeCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }
        public override bool IsVisible() => IsBrainContextAvailable && (BackendPlatformInfo.IsDekuDesktop || BackendPlatformInfo.IsVulcan);
        public override bool CanExecute() => IsVisible();
        /// <summary>
        /// Unchecked when there is no interaction context.
        /// </summary>
        public override bool IsChecked() => InteractionManager.InteractionContext?.IsPresentationMode ?? false;

        protected override void Execute()
        {
            // Flips the current flag, then notifies status so the checked state refreshes.
            InteractionManager.InteractionContext.IsPresentationMode = !InteractionManager.InteractionContext.IsPresentationMode;
            CommandStatusHub.NotifyStatusChanged(Id);
        }
    }
}
