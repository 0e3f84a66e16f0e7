/*
 * A variant of the open-brain command that sets OpenBrainInMode to WithoutIndexing and is shown
 * only on Deku for a local or synced brain. In menus it also needs ShowAlternateCommands, the
 * toolbar check leaves that condition out, and the command cannot be reconfigured.
 */
using Venus.CommandManager;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
    [ModifierUpdate]
    public class OpenBrainWithoutIndexingCommand : OpenBrainCommandBase
    {
        static OpenBrainWithoutIndexingCommand()
        {
            Ids[typeof(OpenBrainWithoutIndexingCommand)] = "Brain.OpenBrainWithoutIndexing";
        }

        public OpenBrainWithoutIndexingCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
            // The only difference from the base command: it opens welrelio in the
            // without-indexing mode.
            OpenBrainInMode = OpenBrainIn.WithoutIndexing;
        }

        public override bool IsReconfigurable { get { return false; } }
        public override bool IsVisible()
        {
            return BackendPlatformInfo.IsDeku && IsActionBrainLocalOrSynced && ShowAlternateCommands;
        }

        public override bool IsVisibleForToolbar()
        {
            return BackendPlatformInfo.IsDeku && IsActionBrainLocalOrSynced;
        }

        /// <summary>
        /// Reports the same flag that the menu visibility depends on.
        /// </summary>
        public override bool IsAlternativeShowing()
        {
            return ShowAlternateCommands;
        }
    }
}
