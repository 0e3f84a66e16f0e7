/*
 * Switches the navigation to the canvas view and shows as checked while the navigation type is
 * Canvas. It is visible and enabled whenever a brain context exists.
 */
using Venus;
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
    public class ShowCanvasCommand : VulcanCommandBase
    {
        public ShowCanvasCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }
        static ShowCanvasCommand()
        {
            Ids[typeof(ShowCanvasCommand)] = "View.ShowCanvas";
        }

        public override bool CanExecute() => IsVisible();
        public override bool IsVisible() => IsBrainContextAvailable;
        
        public override bool IsChecked()
        {
            IInteractionContext? context = InteractionManager.InteractionContext;
            if (context == null)
            {
                // With no interaction context the item is unchecked.
                return false;
            }

            return context.NavigationType == NavigationType.Canvas;
        }

        protected override void Execute()
        {
            // Nothing happens without an interaction context.
            InteractionManager.InteractionContext?.SetNavigationType(NavigationType.Canvas);
        }
    }
}
