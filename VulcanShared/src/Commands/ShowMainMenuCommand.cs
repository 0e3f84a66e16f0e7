/*
 * Registers the main-menu toolbar entry, which is always executable and cannot be bound to a key.
 * Execute has no body, and the toolbar draws the entry through the render fragment id returned
 * below.
 */
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands
{
    [RegisterCommand(typeof(ShowMainMenuCommand), CommandId)]
    public class ShowMainMenuCommand : VulcanCommandBase
    {
        public ShowMainMenuCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }

        public const string CommandId = "View.ShowMainMenu";

        public override bool CanExecute()
        {
            return true;
        }

        protected override void Execute()
        {
        }

        public override bool IsKeyboardBindable => false;

        public override bool IsAllowedOnToolbar => true;

        /// <summary>
        /// The toolbar uses this id to find the custom render fragment for this command.
        /// </summary>
        public override string? GetToolbarRenderFragmentId()
        {
            return "MainMenuButtonCustomRenderFragment";
        }
    }
}
