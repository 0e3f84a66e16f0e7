/*
 * Pastes onto the Plex by looking up the paste action for the current action item and invoking it
 * with the Plex destination. The item and disabled paste commands derive from this class.
 */
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Sys.Logging;
using VulcanShared.Pages;
using Venus.Model;

namespace VulcanShared.Commands
{
    public class PasteOnPlexCommand : PasteOnCommandBaseFullyAsync
    {
        private static readonly ILogger Logger;

        static PasteOnPlexCommand()
        {
            Logger = LogManager.GetLogger("Vulcan.PasteOnPlexCommand");
            Ids[typeof(PasteOnPlexCommand)] = "View.PasteOnPlex";
        }

        public PasteOnPlexCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
        {
        }

        public override async Task<bool> CanExecuteAsync()
        {
			// Never runs from a keyboard shortcut, whatever the platform.
			if (InteractionManager.IsCommandExecutedFromKeyboardShortcut)
			{
				return false;
			}

			if (IsIos)
			{
                // On iOS enablement depends only on the action item being writeable, not on a
                // paste action existing.
                return await IsActionItemWriteableAsync();
			}

            return await GetActionAsync(ActionItem) != null;
        }

        protected override async Task ExecuteAsync()
        {
            var action = await GetActionAsync(ActionItem);
            // A null action means there is nothing to paste, so the invoke is skipped.
            if (action != null)
            {
                await action.Action.Invoke(PasteOnAction.DestinationType.Plex);
            }
        }
    }
}
