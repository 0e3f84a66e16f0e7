/*
 * Registers the brain settings menu as a toolbar item drawn by a custom render fragment. It is
 * enabled whenever a brain context exists, and it cannot be bound to a key.
 */
using Venus;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
    public class ShowBrainSettingsMenuCommand : VulcanCommandBase
    {
        public ShowBrainSettingsMenuCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }
        static ShowBrainSettingsMenuCommand()
        {
            Ids[typeof(ShowBrainSettingsMenuCommand)] = "View.ShowBrainSettingsMenu";
        }

        public override bool CanExecute() => IsBrainContextAvailable;

        protected override void Execute()
        {
        }

        public override bool IsKeyboardBindable => false;

        public override bool IsAllowedOnToolbar => true;

        /// <summary>
        /// The id names the fragment used for this item on the toolbar.
        /// </summary>
        public override string GetToolbarRenderFragmentId() => "BrainSettingsMenuCustomRenderFragment";
    }
}
