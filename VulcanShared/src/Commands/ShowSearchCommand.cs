/*
 * Places the search control on the toolbar through a custom render fragment. The command is always
 * enabled, cannot be bound to a key, and its Execute has no body.
 */
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands
{
    [RegisterCommand(typeof(ShowSearchCommand), CommandId)]
    public class ShowSearchCommand : VulcanCommandBase
    {
        public ShowSearchCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }

        public const string CommandId = "View.ShowSearch";

        public override bool CanExecute()
        {
            return true; // Search is always available
        }

        protected override void Execute()
        {
        }

        public override bool IsKeyboardBindable => false;

        public override bool IsAllowedOnToolbar => true;

        public override string? GetToolbarRenderFragmentId()
        {
            // The toolbar uses this id to find the rendering of the search control.
            return "SearchControlCustomRenderFragment";
        }
    }
}
