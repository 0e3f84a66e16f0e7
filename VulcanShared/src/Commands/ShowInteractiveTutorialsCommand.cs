/*
 * Toggles the tutorials tools panel. Checked means the shared tools panel shows Tutorials and is
 * not hidden. Executing hides the panel when checked and otherwise selects Tutorials. The command
 * is offered only with a loaded brain on non-mobile sessions.
 */
using WelreLio.Core.Model;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands
{
    [RegisterCommand(typeof(ShowInteractiveTutorialsCommand), CommandId)]
    public class ShowInteractiveTutorialsCommand : VulcanCommandBase
    {
        public ShowInteractiveTutorialsCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }

        public const string CommandId = "View.ShowInteractiveTutorials";

        public override bool CanExecute()
        {
            return IsBrainContextAvailable && IsGuidedExperienceSupportedFormFactor;
        }

        public override bool IsChecked()
        {
            // Without an interaction context there is no tools panel to inspect, so the command
            // reads as unchecked.
            if (this.InteractionManager.InteractionContext == null)
            {
                return false;
            }

            return this.InteractionManager.InteractionContext.ToolsPanelType == ToolsPanelType.Tutorials
                   && !this.InteractionManager.InteractionContext.ToolsPanelHidden;
        }

        public override bool IsVisible()
        {
            return IsBrainContextAvailable && IsGuidedExperienceSupportedFormFactor;
        }

        /// <summary>
        /// Guided tutorials are excluded for mobile users, and both CanExecute and IsVisible depend
        /// on this.
        /// </summary>
        private bool IsGuidedExperienceSupportedFormFactor => !this.InteractionManager.VenusSession.IsMobileUser;

        protected override void Execute()
        {
            // If another panel type is showing, or the tutorials panel is hidden, IsChecked is
            // false and the else branch selects Tutorials.
            if (IsChecked())
            {
                this.InteractionManager.InteractionContext?.SetToolsPanelHidden(true);
            }
            else
            {
                this.InteractionManager.InteractionContext?.SetToolsPanel(ToolsPanelType.Tutorials);
            }
        }
    }
}
