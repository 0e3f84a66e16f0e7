/*
 * Opens the thought types menu, mirroring the tags command. Writers always see it. Read-only users
 * see it only when the awaited thought type tree holds at least one entry. Enablement needs only a
 * loaded brain.
 */
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands {
    [RegisterCommand(typeof(ShowTypesCommand), CommandId)]
    public class ShowTypesCommand : VulcanCommandBaseFullyAsync {
        public ShowTypesCommand(VulcanInteractionManager interactionManager) : base(interactionManager) {}

        public const string CommandId = "View.ShowTypes";

        public override Task<bool> CanExecuteAsync() {
            return Task.FromResult(IsBrainContextAvailable);
        }

        public override async Task<bool> IsVisibleAsync() {
            if (!IsBrainContextAvailable) {
                return false;
            }

            var visible = BrainContext.Brain.AccessContext.CanWrite;

            if (!visible) {
                // The tree is fetched only for read-only users, so writers never make this call. A
                // tree with Count 0 keeps the command hidden.
                var types = await BrainContext.GetThoughtTypeTreeAsync();
                visible = types.Count > 0;
            }

            return visible;
        }

        protected override Task ExecuteAsync() {
            // Create and display the types menu.
            this.InteractionManager.PageContainer.ShowTypes();

            return Task.CompletedTask;
        }
    }
}
