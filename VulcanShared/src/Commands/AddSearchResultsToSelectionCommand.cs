/*
 * Adds the source ids of the current search results to the existing thought selection, keeping
 * selected ids first and appending result ids not already selected. Visibility and execution both
 * require a brain context and a non-empty result list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands
{
    public class AddSearchResultsToSelectionCommand : VulcanCommandBaseAsync
    {
        /// <summary>
        /// Registers this command's identifier in the shared Ids map once for the type.
        /// </summary>
        static AddSearchResultsToSelectionCommand()
        {
            Ids[typeof(AddSearchResultsToSelectionCommand)] = "View.AddSearchResultsToSelection";
        }

        public AddSearchResultsToSelectionCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
        {
        }

        public override bool IsVisible()
        {
            if (IsBrainContextAvailable)
            {
                List<SearchResult> results = InteractionManager.InteractionContext?.CurrentSearchResults;
                return results != null && results.Count > 0;
            }
            return false;
        }

        /// <summary>
        /// Executable exactly when visible, so empty results disable it.
        /// </summary>
        public override bool CanExecute()
        {
            return IsVisible();
        }

        protected override async Task ExecuteAsync()
        {
            var results = InteractionManager.InteractionContext?.CurrentSearchResults;
            // Checked again because results may change between CanExecute and execution.
            if (results == null || results.Count == 0)
                return;

            var idsFromResults = results.Select(r => r.SourceId);
            var currentlySelectedIds = InteractionManager.InteractionContext.GetSelectedThoughts().Select(t => t.Id).ToList();
            // Built before appending, for fast membership checks; e.g. selection A with results A,
            // B yields A, B.
            var idSet = new HashSet<Guid>(currentlySelectedIds);
            foreach (var id in idsFromResults)
            {
                if (!idSet.Contains(id))
                {
                    currentlySelectedIds.Add(id);
                }
            }

            await InteractionManager.InteractionContext.SetSelectedThoughtIdsAsync(currentlySelectedIds, true, true);
        }
    }
}
