/*
 * Opens the set-icon dialog for ActionBrain. The command is shown for any available brain other
 * than the user's meta brain. It is enabled only when that brain is also local or synced and
 * adminable.
 */
using Venus;
using WelreLio.Core;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
    public class SetBrainIconCommand : VulcanCommandBase
    {
        static SetBrainIconCommand()
        {
            Ids[typeof(SetBrainIconCommand)] = "Brain.SetBrainIcon";
        }

        public SetBrainIconCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }

        public override bool IsVisible()
        {
            return IsActionBrainAvailable && !UserMetaBrainHelper.IsUserMetaBrainId(ActionBrain.Id, ActionBrain.UserId);
        }

        public override bool CanExecute()
        {
            // IsVisible is checked again here, so a hidden command is never enabled.
            return IsActionBrainLocalOrSynced && IsActionBrainAdminable && IsVisible();
        }

        protected override void Execute()
        {
            InteractionManager.GeneralBrainDialogs.ShowSetBrainIconDialog();
        }
    }
}
