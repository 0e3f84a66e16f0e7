/*
 * Toggles the to-do list tools panel. It is visible when a brain is loaded and the brain settings
 * do not disable the to-do list. It can run only for users who can administer the brain, so other
 * users see it disabled.
 */
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands
{
    [RegisterCommand(typeof(ShowToDoListCommand), CommandId)]
    public class ShowToDoListCommand : VulcanCommandBase
    {
        public ShowToDoListCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }

        public const string CommandId = "View.ShowToDoList";

        public override bool CanExecute()
        {
            return IsVisible() && IsBrainAdminable;
        }

        public override bool IsChecked()
        {
            if (this.InteractionManager.InteractionContext == null)
            {
                return false;
            }

            return this.InteractionManager.InteractionContext.ToolsPanelType == ToolsPanelType.ToDoList
                   && !this.InteractionManager.InteractionContext.ToolsPanelHidden;
        }

        public override bool IsVisible()
        {
            // The brain-context check must come first. BrainSettings dereferences the brain
            // context with a null-forgiving operator and would throw without one.
            return IsBrainContextAvailable
                   && !BrainSettings.DisableToDoList;
        }

        protected override void Execute()
        {
            // Uses the same toggle as the other panel commands: hide the panel when the to-do list
            // is showing, otherwise select it.
            if (IsChecked())
            {
                this.InteractionManager.InteractionContext?.SetToolsPanelHidden(true);
            }
            else
            {
                this.InteractionManager.InteractionContext?.SetToolsPanel(ToolsPanelType.ToDoList);
            }
        }
    }
}
