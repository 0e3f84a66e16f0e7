/*
 * Opens the thought history dialog through its ShowForBrain call. Only Execute is overridden, so
 * visibility and enablement come from VulcanCommandBase.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
    public class ShowBrainHistoryCommand : VulcanCommandBase
    {
        static ShowBrainHistoryCommand()
        {
            Ids[typeof(ShowBrainHistoryCommand)] = "Brain.ShowHistory";
        }

        public ShowBrainHistoryCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }

        protected override void Execute()
        {
            InteractionManager.ActiveBrainDialogs.ThoughtHistoryDialog.ShowForBrain();
        }
    }
}
