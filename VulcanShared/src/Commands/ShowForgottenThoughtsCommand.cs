/*
 * Toolbar and menu toggle that flips whether forgotten thoughts are included for the loaded brain.
 * The check state mirrors BrainContext.IncludeForgottenThoughts. Executing runs through the async
 * base and writes the negated value back through SetIncludeForgottenThoughtsAsync.
 */
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands
{
    [RegisterCommand(typeof(ShowForgottenThoughtsCommand), CommandId)]
    public class ShowForgottenThoughtsCommand : VulcanCommandBaseAsync
    {
        public ShowForgottenThoughtsCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }

        public const string CommandId = "View.ShowForgottenThoughts";

        public override bool CanExecute()
        {
            return IsBrainContextAvailable;
        }

        public override bool IsChecked()
        {
            return IsBrainContextAvailable && BrainContext.IncludeForgottenThoughts;
        }

        protected override async Task ExecuteAsync()
        {
            // The context is read once, so the value read and the write below both target the same
            // brain context object, even if InteractionManager.BrainContext changes during the
            // await.
            var brainContext = BrainContext;
            bool newValue = !brainContext.IncludeForgottenThoughts;
            await brainContext.SetIncludeForgottenThoughtsAsync(newValue);
        }
    }
}
