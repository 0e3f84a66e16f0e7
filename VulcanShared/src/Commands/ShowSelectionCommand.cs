/*
 * Opens the selection menu on the page container when a brain is loaded, and supplies the render
 * fragment id used when the command appears on the toolbar.
 */
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands {
    [RegisterCommand(typeof(ShowSelectionCommand), CommandId)]
    public class ShowSelectionCommand : VulcanCommandBase {
        public ShowSelectionCommand(VulcanInteractionManager interactionManager) : base(interactionManager) {}

        public const string CommandId = "View.ShowSelection";

        public override bool CanExecute() {
            return IsBrainContextAvailable;
        }

        protected override void Execute() {
            // Create and display the selection menu.
            this.InteractionManager.PageContainer.ShowSelection();
        }

        /// <summary>
        /// IsAllowedOnToolbar is not overridden here, unlike in the pins and search commands, so
        /// toolbar placement follows the base class default.
        /// </summary>
        public override string? GetToolbarRenderFragmentId() {
            return "SelectionMenuCustomRenderFragment";
        }
    }
}
