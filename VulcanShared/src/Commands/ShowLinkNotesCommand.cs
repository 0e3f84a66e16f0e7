/*
 * Opens the notes dialog for the link in context; it is hidden and disabled for mobile users.
 */
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

/// <summary>
/// Command to show notes for the selected link.
/// </summary>
public class ShowLinkNotesCommand : VulcanCommandBase
{
	static ShowLinkNotesCommand()
	{
		Ids[typeof(ShowLinkNotesCommand)] = "Link.ShowNotes";
	}

	public ShowLinkNotesCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager)
	{
	}

	public override bool IsVisible()
	{
		return this.IsLinkAvailable && !this.InteractionManager.VenusSession.IsMobileUser;
	}

	public override bool CanExecute()
	{
		return this.IsLinkAvailable && !this.InteractionManager.VenusSession.IsMobileUser;
	}

	protected override void Execute()
	{
		// The ActionItem's SourceType is cast to EntityType so the dialog receives the owning
		// entity's kind together with its id.
		this.InteractionManager.ActiveBrainDialogs.ShowNotesDialog(this.ActionItem.Id, (EntityType)this.ActionItem.SourceType);
	}
}
