/*
 * Stores the current link's properties in a clipboard object on the client info and replaces any
 * earlier copy; PasteLinkPropertiesCommand reads the same LastCopiedLinkProperties slot.
 */
using VulcanShared.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

/// <summary>
/// Command to copy link properties (color, thickness, direction) from source link.
/// </summary>
public class CopyLinkPropertiesCommand : VulcanCommandBaseAsync
{
	static CopyLinkPropertiesCommand()
	{
		Ids[typeof(CopyLinkPropertiesCommand)] = "Link.CopyLinkProperties";
	}

	public CopyLinkPropertiesCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager)
	{
	}

	public override bool IsVisible()
	{
		return this.IsLinkAvailable;
	}

	public override bool CanExecute()
	{
		return this.IsLinkAvailable;
	}

	protected override Task ExecuteAsync()
	{
		// Nothing is written to the brain, so a completed task is returned at once.
		this.InteractionManager.ClientInfo.LastCopiedLinkProperties = new LinkPropertiesClipboard(this.Link);
		return Task.CompletedTask;
	}
}
