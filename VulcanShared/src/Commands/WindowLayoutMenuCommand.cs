/*
 * Declares the window layout menu section, which is visible whenever a brain is loaded.
 */
using Venus;
using VulcanShared.Pages;
using WelreLio.Core;
using WelreLio.Client;
using WelreLio.Core.Model;
using VulcanShared.Controls.Dialogs;
using static WelreLio.Sys.Extensions;

namespace VulcanShared.Commands {
    [RegisterCommand(typeof(WindowLayoutMenuCommand), CommandId)]
    public class WindowLayoutMenuCommand : MenuSectionCommandBase {
        public WindowLayoutMenuCommand(VulcanInteractionManager interactionManager) : base(interactionManager) {
        }

        public const string CommandId = "View.WindowLayoutMenu";

        public override bool IsKeyboardBindable => false;
        /// <summary>
        /// Kept out of command search as well as keyboard bindings, while still allowed on the
        /// toolbar.
        /// </summary>
        public override bool IsSearchable => false;

        public override bool IsAllowedOnToolbar => true;

        public override bool IsVisible() {
            return IsBrainContextAvailable;
        }
    }
}
