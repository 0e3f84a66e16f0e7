/*
 * Renders an icon-only hourglass CompactButton whose click asks the cascaded InteractionContext's
 * brain dialogs to show the history of ThoughtId.
 */
using Microsoft.AspNetCore.Components;
using System;
using System.Threading.Tasks;
using WelreLio.Sys;

namespace VulcanShared.Controls;

public class ThoughtHistoryButton : ComponentBase
{
	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<Venus.Controls.CompactButton>(0);
		__builder.AddComponentParameter(1, "Label", _label);
		// The localized label is passed but hidden, so only the hourglass icon is visible.
		__builder.AddComponentParameter(2, "ShowLabel", false);
		__builder.AddComponentParameter(3, "FAIcon", "hourglass");
		__builder.AddComponentParameter(4, "IsMenuButton", false);
		__builder.AddComponentParameter(5, "OnClickCallback", EventCallback.Factory.Create(this, new Func<Task>(ShowHistoryAsync)));
		__builder.CloseComponent();
	}

	[Inject]
	private ILocalizer Localizer { get; set; }

	[CascadingParameter]
	public IInteractionContext InteractionContext { get; set; }

	[Parameter]
	public Guid ThoughtId { get; set; }

	private string _label => Localizer["BrainPage.History", 0];

	/// <summary>
	/// Does nothing for an empty id. Otherwise it opens the dialog synchronously and returns an
	/// already completed task.
	/// </summary>
	private Task ShowHistoryAsync()
	{
		if (ThoughtId == Guid.Empty)
		{
			return Task.CompletedTask;
		}
		InteractionContext.ActiveBrainDialogs.ShowThoughtHistoryDialog(ThoughtId);
		return Task.CompletedTask;
	}
}
