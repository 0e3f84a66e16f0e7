/*
 * Pastes onto an item as a thought or link, reusing the Plex paste base. On iOS both visibility
 * and enablement follow whether the action item is writeable; elsewhere they follow whether a
 * paste action exists for it.
 */
using System.Threading.Tasks;
using WelreLio.Core;
using VulcanShared.Pages;
using Venus.Model;

namespace VulcanShared.Commands
{
    public class PasteOnItemCommand : PasteOnPlexCommand
    {
        static PasteOnItemCommand()
        {
            Ids[typeof(PasteOnItemCommand)] = "View.PasteOnItem";
        }

        public PasteOnItemCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
        {

        }

        /// <summary>
        /// Unlike the base CanExecute, there is no keyboard-shortcut check here, so this command
        /// can run from a shortcut.
        /// </summary>
        public override async Task<bool> CanExecuteAsync()
        {
            if (IsIos)
            {
                return await IsActionItemWriteableAsync();
            }

            return await GetActionAsync(ActionItem) != null;
        }

        public override async Task<bool> IsVisibleAsync()
        {
            if (IsIos)
            {
                return await IsActionItemWriteableAsync();
            }

            var action = await GetActionAsync(ActionItem);
            // Hidden while that action is already pasting a thought.
            return action != null && !action.IsPastingThought;
        }

        protected override async Task ExecuteAsync()
        {
            var action = await GetActionAsync(ActionItem);
            if (action != null)
            {
                // The action is looked up again rather than reused from the checks, and nothing
                // happens if none is found.
                await action.Action.Invoke(PasteOnAction.DestinationType.ThoughtOrLink);
            }
        }
    }
}
