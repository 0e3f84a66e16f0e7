/*
 * Toggles the Report tools panel in the same way as the other tools-panel commands. Checked means
 * the panel type is Report and the panel is not hidden. Executing hides the panel when checked;
 * otherwise it selects Report, both when another panel is showing and when the Report panel is
 * hidden.
 */
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands
{
    [RegisterCommand(typeof(ShowReportCommand), CommandId)]
    public class ShowReportCommand : VulcanCommandBase
    {
        public ShowReportCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }

        public const string CommandId = "View.ShowReport";

        public override bool CanExecute()
        {
            // CanExecute defers to IsVisible, so the command is enabled exactly when a brain is
            // loaded.
            return IsVisible();
        }

        public override bool IsVisible()
        {
            return IsBrainContextAvailable;
        }

        public override bool IsChecked()
        {
            if (this.InteractionManager.InteractionContext == null)
            {
                return false;
            }

            return this.InteractionManager.InteractionContext.ToolsPanelType == ToolsPanelType.Report
                   && !this.InteractionManager.InteractionContext.ToolsPanelHidden;
        }

        protected override void Execute()
        {
            if (IsChecked())
            {
                this.InteractionManager.InteractionContext?.SetToolsPanelHidden(true);
            }
            else
            {
                this.InteractionManager.InteractionContext?.SetToolsPanel(ToolsPanelType.Report);
            }
        }
    }
}
