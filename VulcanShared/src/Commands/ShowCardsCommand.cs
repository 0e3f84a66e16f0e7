/*
 * Switches the navigation to the cards view and is checked while the navigation type is Cards. It
 * is visible and enabled whenever a brain context exists.
 */
using Venus;
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
    public class ShowCardsCommand : VulcanCommandBase
    {
        public ShowCardsCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }
        static ShowCardsCommand()
        {
            Ids[typeof(ShowCardsCommand)] = "View.ShowCards";
        }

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
            IInteractionContext? context = InteractionManager.InteractionContext;
            if (context == null)
            {
                // Without an interaction context the item is unchecked.
                return false;
            }

            return context.NavigationType == NavigationType.Cards;
        }

        protected override void Execute()
        {
            // The type is set even when cards are already shown; the call is skipped only when
            // there is no context.
            InteractionManager.InteractionContext?.SetNavigationType(NavigationType.Cards);
        }
    }
}
