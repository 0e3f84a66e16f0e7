/*
 * Command that opens the brain theme dialog through the interaction manager's page container. It
 * is offered only when the base class reports the brain as adminable, and it is registered under
 * the "View.BrainTheme" id.
 */
using Venus;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace VulcanShared
{
	public class BrainThemeCommand : VulcanCommandBase
	{
		static BrainThemeCommand()
		{
			// The type initializer runs before the first instance is created, so this id is
			// already in the shared map by the time any instance exists.
			Venus.CommandBase.Ids[typeof(BrainThemeCommand)] = "View.BrainTheme";
		}

		#region Constructors

		public BrainThemeCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }
			
		#endregion
		 
		public override bool CanExecute()
		{
			// Only users who can administer welrelio may open the theme dialog.
			return IsBrainAdminable;
		}

		protected override void Execute()
		{
			InteractionManager.PageContainer.ShowBrainThemeDialog();
		}
	}
}
