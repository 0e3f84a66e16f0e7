/*
 * Hosts AiChatControl inside a BaseDialog that starts hidden and stays mounted, and mirrors the
 * dialog's visibility into an AiChatState keyed by brain id and instance id. The cascading
 * IInteractionContext supplies the BrainContext for the chat control and both ids for the state
 * lookup. Show and Hide go through the captured BaseDialog and do nothing before the first render
 * has set it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Core.Model;
using VulcanShared.Services;
using WelreLio.Sys;
using Venus.Controls.Dialogs;

namespace VulcanShared.Controls.Dialogs;

public class AiChatDialog : ComponentBase
{
	[Inject]
	private AiChatStateService AiChatStateService { get; set; }

	[Inject]
	private ILocalizer Localizer { get; set; }

	[CascadingParameter]
	public IInteractionContext InteractionContext { get; set; }

	/// <summary>
	/// Reports false until the reference capture has set _baseDialog.
	/// </summary>
	public bool IsShowing => _baseDialog?.IsShowing ?? false;

	private BaseDialog _baseDialog;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<BaseDialog>(0);
		builder.AddComponentParameter(1, "StartVisible", false);
		builder.AddComponentParameter(2, "ShowCloseDialogButton", true);
		builder.AddComponentParameter(3, "BackgroundColorClasses", "bg-vapp-surface-3");
		// Every visibility change of the base dialog, whether from Show, Hide or the close button,
		// goes to OnDialogVisibilityChanged.
		builder.AddComponentParameter(4, "IsShowingChanged", EventCallback.Factory.Create<bool>(this, OnDialogVisibilityChanged));
		builder.AddComponentParameter(5, "Settings", new BaseDialog.DialogSettings
		{
			IsFullPageWidthWhenNarrow = true,
			BlurBackground = false,
			DisableScrolling = true,
			RemoveDefaultPadding = true,
			KeepMounted = true
		});
		builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
		{
			content.OpenElement(7, "div");
			content.AddAttribute(8, "style", "height: 90vh;");
			{
				content.OpenComponent<AiChatControl>(9);
				content.AddComponentParameter(10, "BrainContext", InteractionContext.BrainContext);
				content.AddComponentParameter(11, "DisplayMode", AiChatDisplayMode.Dialog);
				content.CloseComponent();
			}
			content.CloseElement();
		}));
		builder.AddComponentReferenceCapture(12, value => _baseDialog = (BaseDialog)value);
		builder.CloseComponent();
	}

	public void Show()
	{
		_baseDialog?.Show();
	}

	public void Hide()
	{
		_baseDialog?.Hide();
	}

	/// <summary>
	/// Tells the chat state whether its view is on screen. This step is skipped when GetAiChatState
	/// cannot resolve a state.
	/// </summary>
	private void OnDialogVisibilityChanged(bool isShowing)
	{
		var state = GetAiChatState();
		state?.SetViewActive(isShowing);
	}

	private AiChatState GetAiChatState()
	{
		// Returns null when either the brain id or the instance id is missing, so no state is
		// created under an incomplete key.
		if (InteractionContext?.BrainContext?.Brain?.Id == null ||
			InteractionContext?.InstanceId == null)
		{
			return null;
		}

		return AiChatStateService.GetOrCreateState(InteractionContext.BrainContext.Brain.Id, InteractionContext.InstanceId);
	}
}
