/*
 * Lets the Plex position itself automatically. Running it switches the content view to split if
 * needed, saves Auto as the Plex location and notifies status. It then adjusts the Plex layout and
 * reinitializes the splitter. It shows as checked only when the view is split and the stored
 * location is Auto.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
    public class PlexPosAutoCommand : VulcanCommandBaseAsync
    {
        static PlexPosAutoCommand()
        {
            Ids[typeof(PlexPosAutoCommand)] = "View.PlexPosAuto";
        }

        public PlexPosAutoCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

        public override string Title()
        {
            return string.Format(Localizer[LocalizationId]);
        }

        public override bool IsChecked()
        {
            // Both conditions are needed, so Auto stored while the view is not split leaves the
            // option unchecked.
            return IsBrainContextAvailable && BrainSettings.ContentViewMode == ContentViewMode.Split && BrainSettings.NavLocation == NavLocation.Auto;
        }

        public override bool IsVisible()
        {
            return IsBrainContextAvailable && BrainSettings.ShowNav;
        }

        protected override async Task ExecuteAsync()
        {
            // Split view comes first because the checked state requires split mode; saving only
            // the location would leave the option unchecked.
            await EnsureSplitViewAsync();
            await InteractionManager.SetBrainSettingAsync(BrainSettingKey.Plex_Location, NavLocation.Auto.ToString());
            CommandStatusHub.NotifyStatusChanged(Id);

            // Layout and splitter are refreshed after the setting is saved, so they work from the
            // new location.
            InteractionManager.InteractionContext.MaybeAdjustPlexLayout();
            InteractionManager.InteractionContext.InitPlexSplitter();
        }

        private async Task EnsureSplitViewAsync()
        {
            // The view mode is updated only when it is not already split, so a repeat run causes
            // no extra mode change.
            if (InteractionManager.InteractionContext != null && BrainSettings.ContentViewMode != ContentViewMode.Split)
            {
                await InteractionManager.InteractionContext.UpdateContentViewModeAsync(ContentViewMode.Split);
            }
        }
    }
}
