/*
 * Toggles wandering in the current view. The checked state follows NavState.IsWandering, and
 * executing awaits the interaction context's ToggleWanderAsync through the async base.
 */
using System;
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Client;
using WelreLio.Core.Model;
using VulcanShared.Pages;
using Venus;
using VulcanShared.Controls.Dialogs;
using static WelreLio.Sys.Extensions;

namespace VulcanShared.Commands {
    [RegisterCommand(typeof(WanderCommand), CommandId)]
    public class WanderCommand : VulcanCommandBaseAsync {
        public WanderCommand(VulcanInteractionManager interactionManager) : base(interactionManager) {}

        public const string CommandId = "View.Wander";

        public override bool IsVisible() {
            return IsBrainContextAvailable;
        }

        public override bool CanExecute() {
            return IsVisible();
        }

        public override bool IsChecked() {
            if (!IsBrainContextAvailable) {
                return false;
            }
            // A missing nav state reads as not wandering.
            return NavState?.IsWandering ?? false;
        }

        protected override async Task ExecuteAsync() {
            // Assumes an interaction context exists whenever the command runs.
            await this.InteractionManager.InteractionContext!.ToggleWanderAsync();
        }
    }
}
