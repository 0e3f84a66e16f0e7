using Microsoft.AspNetCore.Components;
using WelreLio.Core;
using WelreLio.Sys;
using Venus.Controls.Dialogs;
using VulcanShared.Pages;
using VulcanShared.Services;
using VulcanShared.Model;
using VulcanShared.GuidedExperience;

namespace VulcanShared.Controls.Dialogs;

public partial class NewBrainDialog
{
	private SimpleTextInputDialog _newBrainDialog;

	[CascadingParameter] public IPageContext PageContext { get; set; }

	[Inject] private GuidedModuleRunner GuidedModuleRunner { get; set; }
	[Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; }
	[Inject] private VulcanInteractionManager InteractionManager { get; set; }
	[Inject] private ILocalizer Localizer { get; set; }
	[Inject] private ICoreAppActions CoreAppActions { get; set; }
	[Inject] private VulcanClientInfo ClientInfo { get; set; }

	private async Task CreateBrainAsync(string brainName)
	{
		// Hidden before the create call, so the dialog closes even while the request is still
		// running.
		_newBrainDialog.Hide();

		var brainId = await CoreAppActions.CreateBrainAsync(brainName, ClientInfo.UserId);

		// Null-conditional so creation still works when no guided module runner is injected.
		GuidedModuleRunner?.NotifyEvent("brain-created", brainId);

		// NOTE: not sure there is a proper way for welrelio to be loaded in the BrainClient before we try to get the main thought as
		// the new main thought (which was created at the same time as welrelio was code). This may become an issue...
		// For now we'll just try to add some delay to bypass this issue...
		await Task.Delay(500);

		var brainRoute = Utils.GetBrainRoute(brainId);
		// The interaction manager is initialized with this page's context before navigating, so it
		// is set up even if the dialog is the first user of it.
		InteractionManager.Initialize(PageContext);
		await InteractionManager.HandleNavigateToBrainAsync(new NavigateToBrainEventArgs(brainRoute, BackendPlatformInfo.IsVulcan));
	}

	public void Show()
	{
		_newBrainDialog.Show();
		GuidedModuleRunner?.NotifyEvent("new-brain-dialog-shown");
	}
}
