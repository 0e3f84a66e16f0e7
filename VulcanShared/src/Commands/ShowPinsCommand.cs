/*
 * Toolbar-only command that opens the pins menu of the current interaction context when a brain is
 * loaded. It cannot be bound to a key, and the toolbar renders it through the custom fragment id
 * it returns.
 */
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands
{
    [RegisterCommand(typeof(ShowPinsCommand), CommandId)]
    public class ShowPinsCommand : VulcanCommandBase
    {
        public ShowPinsCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }

        public const string CommandId = "View.ShowPins";

        public override bool CanExecute()
        {
            return IsBrainContextAvailable;
        }

        protected override void Execute()
        {
            // With no interaction context the call is skipped silently.
            this.InteractionManager.InteractionContext?.ShowPinsMenu();
        }

        public override bool IsKeyboardBindable => false;

        public override bool IsAllowedOnToolbar => true;

        public override string? GetToolbarRenderFragmentId()
        {
            return "PinsMenuCustomRenderFragment";
        }
    }
}
