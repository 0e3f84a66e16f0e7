/*
 * Puts the Plex on the left. Running it switches the content view to split if needed, saves Left
 * as the Plex location and notifies status. It then adjusts the layout and reinitializes the
 * splitter. It is checked only when the view is split and the location is Left.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
    public class PlexPosLeftCommand : VulcanCommandBaseAsync
    {
        static PlexPosLeftCommand()
        {
            Ids[typeof(PlexPosLeftCommand)] = "View.PlexPosLeft";
        }

        public PlexPosLeftCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

        public override string Title()
        {
            return string.Format(Localizer[LocalizationId]);
        }

        public override bool IsChecked()
        {
            // A Left location stored while the view is not split still counts as unchecked.
            return IsBrainContextAvailable && BrainSettings.ContentViewMode == ContentViewMode.Split && BrainSettings.NavLocation == NavLocation.Left;
        }

        public override bool IsVisible()
        {
            return IsBrainContextAvailable && BrainSettings.ShowNav;
        }

        protected override async Task ExecuteAsync()
        {
            // Split mode is ensured first, since without it the checked state could never become
            // true.
            await EnsureSplitViewAsync();
            await InteractionManager.SetBrainSettingAsync(BrainSettingKey.Plex_Location, NavLocation.Left.ToString());
            CommandStatusHub.NotifyStatusChanged(Id);

            // These run after the location is saved, so the layout and splitter use the left
            // position.
            InteractionManager.InteractionContext.MaybeAdjustPlexLayout();
            InteractionManager.InteractionContext.InitPlexSplitter();
        }

        private async Task EnsureSplitViewAsync()
        {
            // Skips the update when the view is already split.
            if (InteractionManager.InteractionContext != null && BrainSettings.ContentViewMode != ContentViewMode.Split)
            {
                await InteractionManager.InteractionContext.UpdateContentViewModeAsync(ContentViewMode.Split);
            }
        }
    }
}
