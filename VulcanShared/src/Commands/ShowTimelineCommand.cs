/*
 * Toggles the timeline, which lives in the DayNavigator tools panel, following the same pattern as
 * the report and to-do commands. It is visible and enabled whenever a brain is loaded. Executing
 * hides the panel when it is showing DayNavigator and otherwise selects DayNavigator.
 */
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands
{
    [RegisterCommand(typeof(ShowTimelineCommand), CommandId)]
    public class ShowTimelineCommand : VulcanCommandBase
    {
        public ShowTimelineCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }

        public const string CommandId = "View.ShowTimeline";

        public override bool CanExecute()
        {
            return IsVisible();
        }

        public override bool IsVisible()
        {
            return IsBrainContextAvailable;
        }

        public override bool IsChecked()
        {
            // Without an interaction context there is no panel to inspect, so the command reads as
            // unchecked.
            if (this.InteractionManager.InteractionContext == null)
            {
                return false;
            }

            // The timeline uses the DayNavigator panel type; it counts as checked only while
            // that panel is visible.
            return this.InteractionManager.InteractionContext.ToolsPanelType == ToolsPanelType.DayNavigator
                   && !this.InteractionManager.InteractionContext.ToolsPanelHidden;
        }

        protected override void Execute()
        {
            // Checking IsChecked first makes the command a toggle: a second run hides the panel
            // that the first run selected.
            if (IsChecked())
            {
                this.InteractionManager.InteractionContext?.SetToolsPanelHidden(true);
            }
            else
            {
                this.InteractionManager.InteractionContext?.SetToolsPanel(ToolsPanelType.DayNavigator);
            }
        }
    }
}
