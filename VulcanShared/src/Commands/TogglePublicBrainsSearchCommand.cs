/*
 * Toggles whether search includes public brains. It is hidden for the meta brain and on Deku, and
 * enabled only while other-brains search is on. Executing writes the negated PublicSearch value as
 * a lowercase string and reruns the active search.
 */
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands
{
    [RegisterCommand(typeof(TogglePublicBrainsSearchCommand), CommandId)]
    public class TogglePublicBrainsSearchCommand : VulcanCommandBaseAsync
    {
        public TogglePublicBrainsSearchCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }

        public const string CommandId = "View.TogglePublicBrainsSearch";

        public override bool IsVisible()
        {
            return IsBrainContextAvailable
                   && !this.BrainContext.IsUserMetaBrain
                   && !IsDeku;
        }

        public override bool CanExecute()
        {
            if (IsVisible() == false)
            {
                return false;
            }

            // Public search is offered only on top of other-brains search, and the other-brains
            // command clears both settings together when it is turned off.
            return this.BrainSettings?.OtherBrainsSearch ?? false;
        }

        public override bool IsChecked()
        {
            return IsBrainContextAvailable
                   && this.BrainSettings.PublicSearch;
        }

        protected override async Task ExecuteAsync()
        {
            var newValue = !this.BrainSettings.PublicSearch;
            await this.InteractionManager.SetBrainSettingAsync(BrainSettingKey.Public_Search, newValue.ToString().ToLower(), false);

            await RerunActiveSearchAsyncIfNeeded();
        }
    }
}
