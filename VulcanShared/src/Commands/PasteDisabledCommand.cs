/*
 * Shows a paste entry that is visible but can never run. On non-iOS platforms it appears only when
 * the action item has no paste action and the clipboard holds no text, and CanExecute always
 * returns false.
 */
using System.Threading.Tasks;
using WelreLio.Core;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
    public class PasteDisabledCommand : PasteOnPlexCommand
    {
        static PasteDisabledCommand()
        {
            Ids[typeof(PasteDisabledCommand)] = "View.PasteDisabled";
        }

        public PasteDisabledCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
        {

        }

        /// <summary>
        /// Kept out of keyboard bindings and search, since the entry never executes.
        /// </summary>
        public override bool IsKeyboardBindable => false;
        public override bool IsSearchable => false;

        public override async Task<bool> IsVisibleAsync()
        {
            if (IsIos)
            {
                return false;
            }

            var action = await GetActionAsync(ActionItem);
            if (action == null)
            {
                // Loads the clipboard into UserClipboardText first; an empty or whitespace-only
                // result is what makes the entry visible.
                await GetUserClipboardTextAsync();
                return string.IsNullOrWhiteSpace(UserClipboardText);
            }

            return false;
        }

        public override Task<bool> CanExecuteAsync()
        {
            return Task.FromResult(false);
        }
    }
}
