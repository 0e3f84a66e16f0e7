/*
 * Removes every thought that appears in the current search results from the selection and leaves
 * other selected thoughts in place. The command is shown and enabled only while there are search
 * results.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Venus;
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
    public class RemoveSearchResultsFromSelectionCommand : VulcanCommandBaseAsync
    {
        static RemoveSearchResultsFromSelectionCommand()
        {
            Ids[typeof(RemoveSearchResultsFromSelectionCommand)] = "View.RemoveSearchResultsFromSelection";
        }

        public RemoveSearchResultsFromSelectionCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

        public override bool IsVisible()
        {
            if (!IsBrainContextAvailable) return false;
            var search = InteractionManager.InteractionContext?.CurrentSearchResults;
            return search != null && search.Count > 0;
        }

        public override bool CanExecute() => IsVisible();

        protected override async Task ExecuteAsync()
        {
            var search = InteractionManager.InteractionContext?.CurrentSearchResults;
            // Checked again here because the results may have cleared since CanExecute ran.
            if (search == null || search.Count == 0) return;

            // A hash set of result source ids gives quick membership tests. For example, a
            // selection of A, B and C with results for B and D leaves A and C.
            var thoughtIds = search.Select(r => r.SourceId).ToHashSet();
            var remainingSelection = InteractionManager.InteractionContext.GetSelectedThoughts().Select(t => t.Id).ToList();
            remainingSelection.RemoveAll(id => thoughtIds.Contains(id));

            // The remaining list replaces the whole selection, even when it ends up empty.
            await InteractionManager.InteractionContext.SetSelectedThoughtIdsAsync(remainingSelection, true, true);
        }
    }
}
