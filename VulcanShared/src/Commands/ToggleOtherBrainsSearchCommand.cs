/*
 * Toggles whether search also covers other brains; the command is hidden for the user's meta
 * brain. The checked state reads the per-tab brain settings. Executing writes the negated value
 * and then reruns any active search so the results match the new scope.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands
{
    [RegisterCommand(typeof(ToggleOtherBrainsSearchCommand), CommandId)]
    public class ToggleOtherBrainsSearchCommand : VulcanCommandBaseAsync
    {
        public ToggleOtherBrainsSearchCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }

        public const string CommandId = "View.ToggleOtherBrainsSearch";

        public override bool IsVisible()
        {
            return IsBrainContextAvailable
                   && !this.BrainContext.IsUserMetaBrain;
        }

        public override bool CanExecute()
        {
            return IsVisible();
        }

        public override bool IsChecked()
        {
            return IsBrainContextAvailable
                   && this.BrainSettings.OtherBrainsSearch;
        }

        protected override async Task ExecuteAsync()
        {
            var newValue = !this.BrainSettings.OtherBrainsSearch;
            // Turning other-brains search off also turns public search off in the same batch,
            // because the public-search command is enabled only while other-brains search is on.
            // Turning it on leaves public search as stored.
            if (!newValue)
            {
                // Settings are stored as strings: false.ToString() gives "False", which is lowered
                // to "false".
                var changes = new Dictionary<BrainSettingKey, string>
                {
                    {BrainSettingKey.Other_Brains_Search, newValue.ToString().ToLower()},
                    {BrainSettingKey.Public_Search, newValue.ToString().ToLower()},
                };
                await this.InteractionManager.SetBrainSettingsAsync(changes, false);
            }
            else
            {
                await this.InteractionManager.SetBrainSettingAsync(BrainSettingKey.Other_Brains_Search, newValue.ToString().ToLower(), false);
            }

            await RerunActiveSearchAsyncIfNeeded();
        }
    }
}
