/*
 * Switches the interaction context to tree navigation under the registered "View.ShowTree" id, and
 * reports itself checked while tree mode is active. Visibility and enablement both depend only on
 * a loaded brain. A missing interaction context leaves the command unchecked and makes Execute do
 * nothing.
 */
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Controls;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands
{
    [RegisterCommand(typeof(ShowTreeCommand), CommandId)]
    public class ShowTreeCommand : VulcanCommandBase
    {
        public ShowTreeCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }

        public const string CommandId = "View.ShowTree";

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
            // Read once into a local so that the null check and the comparison use the same
            // context object.
            var context = this.InteractionManager.InteractionContext;
            if (context == null)
            {
                return false;
            }

            // TraditionalNavigation is the tree view; this mode is mutually exclusive with plex
            // navigation.
            return context.NavigationType == NavigationType.Tree;
        }

        protected override void Execute()
        {
            // Selects tree mode; running it again has no further effect.
            this.InteractionManager.InteractionContext?.SetNavigationType(NavigationType.Tree);
        }
    }
}
