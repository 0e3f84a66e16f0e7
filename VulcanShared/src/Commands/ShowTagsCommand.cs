/*
 * Opens the tags menu, with visibility decided asynchronously by the fully async base. Writers
 * always see the command. For read-only access it appears only when the brain's thought tag tree
 * is non-empty, which needs an awaited fetch. Execution shows the menu synchronously and returns a
 * completed task.
 */
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands {
    [RegisterCommand(typeof(ShowTagsCommand), CommandId)]
    public class ShowTagsCommand : VulcanCommandBaseFullyAsync {
        public ShowTagsCommand(VulcanInteractionManager interactionManager) : base(interactionManager) {}

        public const string CommandId = "View.ShowTags";

        public override Task<bool> CanExecuteAsync() {
            // Enablement needs no fetch, so the result is wrapped in an already completed task.
            return Task.FromResult(IsBrainContextAvailable);
        }

        public override async Task<bool> IsVisibleAsync() {
            if (!IsBrainContextAvailable) {
                return false;
            }

            var visible = BrainContext.Brain.AccessContext.CanWrite;

            if (!visible) {
                // Read-only users see it only when welrelio already has tags; this check requires
                // an async tree fetch.
                var tags = await BrainContext.GetThoughtTagTreeAsync();
                visible = tags.Count > 0;
            }

            return visible;
        }

        protected override Task ExecuteAsync() {
            // Create and display the tags menu.
            this.InteractionManager.PageContainer.ShowTags();

            return Task.CompletedTask;
        }
    }
}
