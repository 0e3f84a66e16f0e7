/*
 * Switches the view's navigation type to Plex and reports checked while Plex is the active
 * navigation type. Availability and visibility both come down to having a loaded brain, because
 * CanExecute defers to IsVisible.
 */
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Controls;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands
{
    [RegisterCommand(typeof(ShowPlexNavigationCommand), CommandId)]
    public class ShowPlexNavigationCommand : VulcanCommandBase
    {
        public ShowPlexNavigationCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }

        public const string CommandId = "View.ShowPlexNavigation";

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
            var context = this.InteractionManager.InteractionContext;
            if (context == null)
            {
                return false;
            }

            // Unlike the tools-panel commands this is not a toggle: executing while checked sets
            // Plex again rather than switching away.
            return context.NavigationType == NavigationType.Plex;
        }

        protected override void Execute()
        {
            this.InteractionManager.InteractionContext?.SetNavigationType(NavigationType.Plex);
        }
    }
}
