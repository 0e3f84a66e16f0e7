/*
 * Toggles the search output's childward-only filter. It is enabled only while the search UI is
 * showing, and it is checked when that filter is on.
 */
using Microsoft.Extensions.Localization;
using Venus;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
    public class SearchChildwardOnlyCommand : VulcanCommandBase
    {
        static SearchChildwardOnlyCommand() 
        {
            Ids[typeof(SearchChildwardOnlyCommand)] = "View.SearchChildwardOnly";
        }

        public SearchChildwardOnlyCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }
        public override bool CanExecute() => InteractionManager.FocusManager.IsSearchUIShowing;
        /// <summary>
        /// Unchecked when there is no interaction context or no search output control.
        /// </summary>
        public override bool IsChecked() => InteractionContext?.GetSearchOutputControlReference()?.IsChildwardOnly ?? false;

        protected override void Execute()
        {
            // Does nothing if either the context or the control is missing.
            InteractionContext?.GetSearchOutputControlReference()?.ToggleChildwardOnlyAsync();
        }
    }
}
