/*
 * A toolbar entry for the navigation mode, whose icon follows the current navigation type. It is
 * available whenever a brain context exists, and its toolbar content comes from a custom render
 * fragment id.
 */
using Venus;
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
    public class SetNavigationModeCommand : VulcanCommandBase
    {
        public SetNavigationModeCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }
        static SetNavigationModeCommand()
        {
            Ids[typeof(SetNavigationModeCommand)] = "View.SetNavigationMode";
        }

        public override bool CanExecute() => IsVisible();
        public override bool IsVisible() => IsBrainContextAvailable;
        public override string GetToolbarRenderFragmentId() => "NavigationModeCustomRenderFragment";

        public override string FAIcon()
        {
            // With no interaction context the Plex type is assumed; unknown types also get the
            // Plex icon.
            NavigationType navigationType = InteractionManager.InteractionContext?.NavigationType ?? NavigationType.Plex;
            return navigationType switch
            {
                NavigationType.Plex => "fak plex",
                NavigationType.Tree => "list-tree",
                NavigationType.Cards => "credit-card",
                NavigationType.Canvas => "object-group",
                _ => "fak plex"
            };
        }

        protected override void Execute() { }
    }
}
