using Venus;
using Venus.CommandManager;
using WelreLio.Sys.Logging;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
    public class PerformDataIntegrityScanCommand : VulcanCommandBase
    {
        /// <summary>
        /// Declared but not used by any of the shown members.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger("Commands.PerformDataIntegrityScanCommand");

        static PerformDataIntegrityScanCommand()
        {
            // Registers the command id once per type.
            Ids[typeof(PerformDataIntegrityScanCommand)] = "Brain.PerformDataIntegrityScan";
        }

        public PerformDataIntegrityScanCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }

        public override bool IsVisible()
        {
            // Visibility needs an adminable brain on Deku; whether welrelio is local or synced is
            // checked only in CanExecute.
            return IsActionBrainAdminable && IsDeku;
        }

        public override bool CanExecute()
        {
            // A visible command can still be disabled when welrelio is neither local nor synced.
            return IsActionBrainLocalOrSynced && IsVisible();
        }

        protected override void Execute()
        {
            // The scan itself runs from the dialog; this command only opens it.
            InteractionManager.GeneralBrainDialogs.ShowDataIntegrityScanDialog();
        }
    }
}
