/*
 * Registers the "View.Layout" menu section as a command. Apart from its visibility rule, it takes
 * all its behaviour from MenuSectionCommandBase.
 */
using Venus;
using VulcanShared.Pages;
using WelreLio.Core;
using WelreLio.Client;
using WelreLio.Core.Model;
using VulcanShared.Controls;
using VulcanShared.Controls.Dialogs;
using static WelreLio.Sys.Extensions;

namespace VulcanShared.Commands {
    [RegisterCommand(typeof(ViewLayoutCommand), CommandId)]
    public class ViewLayoutCommand : MenuSectionCommandBase {
        public ViewLayoutCommand(VulcanInteractionManager interactionManager) : base(interactionManager) {
        }

        public const string CommandId = "View.Layout";

        /// <summary>
        /// IsBrainContextAvailable is tested first, so the &amp;&amp; short-circuit stops
        /// BrainContext and BrainSettings from being read when no brain is loaded.
        /// </summary>
        public override bool IsVisible() {
            // A menu section, shown only for a non-meta brain whose ShowNav setting is on.
            return IsBrainContextAvailable &&
                   BrainContext.IsUserMetaBrain == false &&
                   BrainSettings.ShowNav;
        }
    }
}
