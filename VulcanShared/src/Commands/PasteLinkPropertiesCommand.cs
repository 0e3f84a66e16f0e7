/*
 * Applies the link properties last stored by the copy command to every selected link, or to the
 * link in context when nothing is selected. GetTargetLinkIds picks the targets and is called
 * afresh for visibility, permission and execution, so all three follow the same rules. The command
 * is shown only when there are targets and the stored object has properties. It runs only if the
 * brain allows editing of those target ids.
 */
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

/// <summary>
/// Command to paste link properties (color, thickness, direction) to one or more links.
/// </summary>
public class PasteLinkPropertiesCommand : VulcanCommandBaseFullyAsync
{
	private static readonly ILogger Logger = LogManager.GetLogger("VulcanShared.Commands.Link.PasteLinkPropertiesCommand");

	static PasteLinkPropertiesCommand()
	{
		Ids[typeof(PasteLinkPropertiesCommand)] = "Link.PasteLinkProperties";
	}

	public PasteLinkPropertiesCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager)
	{
	}

	private List<Guid> GetTargetLinkIds()
	{
		// Selection takes priority: with links A and B selected, {A, B} is returned even when
		// another link is in context.
		if (HasSelectedLinks && SelectedLinks.Count > 0)
		{
			return SelectedLinks.Select(l => l.Id).ToList();
		}
		if (IsLinkAvailable)
		{
			return new List<Guid> { ActionItem.Id };
		}
		// An empty list makes the command invisible and disabled.
		return new List<Guid>();
	}

	public override Task<bool> IsVisibleAsync()
	{
		var hasTargets = GetTargetLinkIds().Count > 0;
		var hasClipboard = this.InteractionManager.ClientInfo.LastCopiedLinkProperties?.HasProperties == true;
		return Task.FromResult(hasTargets && hasClipboard);
	}

	public override async Task<bool> CanExecuteAsync()
	{
		var targetIds = GetTargetLinkIds();
		var hasTargets = targetIds.Count > 0;
		var hasClipboard = this.InteractionManager.ClientInfo.LastCopiedLinkProperties?.HasProperties == true;

		if (hasTargets && hasClipboard)
		{
			// The permission query is skipped when there is nothing to paste or no target.
			return await this.BrainContext.CanEditLinksAsync(targetIds);
		}
		return false;
	}

	protected override async Task ExecuteAsync()
	{
		var props = this.InteractionManager.ClientInfo.LastCopiedLinkProperties;
		// Rechecked at run time rather than relying on CanExecuteAsync having run.
		if (props == null || !props.HasProperties)
		{
			return;
		}

		var targetIds = GetTargetLinkIds();

		if (targetIds.Count == 0)
		{
			return;
		}

		var result = await this.BrainContext.PasteLinkPropertiesAsync(
			targetIds,
			props.ColorInt,
			props.Thickness,
			props.Direction);

		if (result.HasErrors())
		{
			// Errors are only logged, and the user sees no alert.
			Logger.Error(LogMessage.Create($"Failed to paste link properties: {result.Errors}"));
		}
	}
}
