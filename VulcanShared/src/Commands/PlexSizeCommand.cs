/*
 * Sets the Plex size through three commands that share a base for visibility and for exclusion
 * from the toolbar. Each writes its own value to the Plex_Size brain setting and notifies status.
 * It then adjusts the Plex layout, rerenders the interaction context and reinitializes the
 * splitter.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Pages;
using Venus;
using Venus.Model;

namespace VulcanShared.Commands
{
    /// <summary>
    /// Shown only when a brain context exists and the navigation is shown; none of these commands
    /// may be placed on the toolbar.
    /// </summary>
    public abstract class PlexSizeCommandBase : VulcanCommandBaseAsync
    {
        protected PlexSizeCommandBase(VulcanInteractionManager interactionManager) : base(interactionManager) { }
        public override bool IsAllowedOnToolbar => false;

        public override bool IsVisible()
        {
            return IsBrainContextAvailable && BrainSettings.ShowNav;
        }
    }

    public class PlexSizeSmallCommand : PlexSizeCommandBase
    {
        static PlexSizeSmallCommand()
        {
            Ids[typeof(PlexSizeSmallCommand)] = "View.PlexSizeSmall";
        }

        public PlexSizeSmallCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

        protected override async Task ExecuteAsync()
        {
            // The size is stored as text. The small, medium and large commands write 35, 55 and
            // 70, so a larger command stores a larger number.
            await InteractionManager.SetBrainSettingAsync(BrainSettingKey.Plex_Size, "35");
            CommandStatusHub.NotifyStatusChanged(Id);

            // The splitter is reinitialized only after the layout adjustment and the awaited
            // rerender have finished.
            InteractionManager.InteractionContext.MaybeAdjustPlexLayout();
            await InteractionManager.InteractionContext.RerenderAsync(true);
            InteractionManager.InteractionContext.InitPlexSplitter();
        }
    }

    public class PlexSizeMediumCommand : PlexSizeCommandBase
    {
        static PlexSizeMediumCommand()
        {
            Ids[typeof(PlexSizeMediumCommand)] = "View.PlexSizeMedium";
        }

        public PlexSizeMediumCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

        protected override async Task ExecuteAsync()
        {
            // Same steps as the small command, with the middle value.
            await InteractionManager.SetBrainSettingAsync(BrainSettingKey.Plex_Size, "55");
            CommandStatusHub.NotifyStatusChanged(Id);

            InteractionManager.InteractionContext.MaybeAdjustPlexLayout();
            await InteractionManager.InteractionContext.RerenderAsync(true);
            InteractionManager.InteractionContext.InitPlexSplitter();
        }
    }

    public class PlexSizeLargeCommand : PlexSizeCommandBase
    {
        static PlexSizeLargeCommand()
        {
            Ids[typeof(PlexSizeLargeCommand)] = "View.PlexSizeLarge";
        }

        public PlexSizeLargeCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

        protected override async Task ExecuteAsync()
        {
            // Same steps again, with the largest value.
            await InteractionManager.SetBrainSettingAsync(BrainSettingKey.Plex_Size, "70");
            CommandStatusHub.NotifyStatusChanged(Id);

            InteractionManager.InteractionContext.MaybeAdjustPlexLayout();
            await InteractionManager.InteractionContext.RerenderAsync(true);
            InteractionManager.InteractionContext.InitPlexSplitter();
        }
    }
}
