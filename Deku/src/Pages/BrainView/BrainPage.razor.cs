/*
 * Hosts the shared brain view inside a DekuContainer for every brain, thought, focus, edit, link
 * and event route, passing the route values and the signed-in user id down as parameters. It also
 * passes callbacks that the shared page calls back into: file, folder, photo and camera pickers go
 * to the platform utilities, and directory monitoring, setup and plex render events go to
 * AsdvHelper together with whether this tab is active. Initialize registers the page with the
 * MainPage and takes over any pending phone content view restore. After the first render the
 * captured shared page becomes the container's page context.
 */
using WelreLio.Client;
using WelreLio.Sys;
using VulcanShared;
using VulcanShared.Model;
using Deku.Model;
using Deku.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Maui.Storage;
using WelreLio.Sys.Logging;
using Venus;
using VulcanShared.Pages.BrainView;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
namespace Deku.Pages.BrainView;

/// <summary>
/// Each id segment maps onto the matching string parameter, and edit segments must parse as bool;
/// /new-note and /brainbox leave every id null and EnterEditMode false.
/// </summary>
[Route($"/brain/{{BrainIdString}}")]
[Route($"/brain/{{BrainIdString}}/{{ThoughtIdString}}")]
[Route($"/brain/{{BrainIdString}}/{{ThoughtIdString}}/focus/{{FocusedIdString}}")]
[Route($"/brain/{{BrainIdString}}/{{ThoughtIdString}}/focus/{{FocusedIdString}}/edit/{{EnterEditMode:bool}}")]
[Route($"/brain/{{BrainIdString}}/{{ThoughtIdString}}/edit/{{EnterEditMode:bool}}")]
[Route($"/brain/{{BrainIdString}}/{{ThoughtIdString}}/link/{{LinkIdString}}")]
[Route($"/brain/{{BrainIdString}}/event/{{EventIdString}}")]
[Route($"/new-note")]
[Route($"/brainbox")]

public class BrainPage : VenusComponentBase, IAsyncDisposable
{
	[CascadingParameter] public MainPage? MainPage { get; set; }
	[CascadingParameter] public WindowTabManager WindowTabManager { get; set; } = null!;

	[Inject] DekuStateManager DekuStateManager { get; set; } = null!;
	[Inject] TabState TabState { get; set; } = null!;
	[Inject] DekuAttachmentSourceDirectoryVerifierHelper AsdvHelper { get; set; } = null!;
	[Inject] ILocalizer Localizer { get; set; } = null!;
	[Inject] VenusSession VenusSession { get; set; } = null!;
	[Inject] IPlatformUtilities DekuMauiUtilities { get; set; } = null!;
	[Inject] VulcanClientInfo ClientInfo { get; set; } = null!;


	[Parameter] public string? BrainIdString { get; set; }
	[Parameter] public string? ThoughtIdString { get; set; }
	[Parameter] public string? FocusedIdString { get; set; }
	[Parameter] public string? LinkIdString { get; set; }
	[Parameter] public string? EventIdString { get; set; }
	[Parameter] public bool EnterEditMode { get; set; }

	/// <summary>
	/// True when the window's active tab id equals the id in this page's injected TabState.
	/// </summary>
	bool IsActive => WindowTabManager.IsActiveTab(TabState.TabId);

	static readonly ILogger logger = LogManager.GetLogger(typeof(BrainPage).FullName!);

	/// <summary>
	/// One-shot flag: set in Initialize from the pending restore, sent to the shared page on each
	/// render as RestoreContentView, and cleared once that page reports its setup complete.
	/// </summary>
	bool _restoreContentView;
	DekuContainer? _dekuContainer;
	VulcanShared.Pages.BrainView.BrainPage? _brainPage;

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<DekuContainer>(0);
		__builder.AddAttribute(1, "PageFragment", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
		{
			__builder2.OpenComponent<VulcanShared.Pages.BrainView.BrainPage>(2);
			__builder2.AddComponentParameter(3, "UserIdString", (object)ClientInfo.UserId.ToString());
			__builder2.AddComponentParameter(4, "BrainIdString", (object?)BrainIdString);
			__builder2.AddComponentParameter(5, "ThoughtIdString", (object?)ThoughtIdString);
			__builder2.AddComponentParameter(6, "LinkIdString", (object?)LinkIdString);
			__builder2.AddComponentParameter(7, "FocusedIdString", (object?)FocusedIdString);
			__builder2.AddComponentParameter(8, "EventIdString", (object?)EventIdString);
			__builder2.AddComponentParameter(9, "EnterEditMode", (object)EnterEditMode);
			__builder2.AddComponentParameter(10, "RestoreContentView", (object)_restoreContentView);
			__builder2.AddComponentParameter(11, "OnPhoneContentViewChanged", (object)(Action<bool>)HandlePhoneContentViewChanged);
			__builder2.AddComponentParameter(12, "OnNavigateToBrain", (object)EventCallback.Factory.Create<NavigateToBrainEventArgs>(this, _dekuContainer!.HandleNavigateToBrainAsync));
			__builder2.AddComponentParameter(13, "OnFilePickerOverrideAsync", (object)(Func<PickOptions, bool, bool, Task<string[]>>)HandleFileFolderPickerAsync);
			__builder2.AddComponentParameter(14, "OnPhotoPickerOverrideAsync", (object)(Func<Task<string[]>>)HandleOpenPhotoPickerAsync);
			__builder2.AddComponentParameter(15, "OnTakePhotoOverrideAsync", (object)(Func<Task<string[]>>)HandleTakePhotoAsync);
			__builder2.AddComponentParameter(16, "OnBrainPageSetupComplete", (object)(Action<IInteractionContext>)HandleBrainPageSetupComplete);
			// The monitoring callbacks below hand the shared page's interaction context to
			// AsdvHelper to start or stop watching its brain directory, and to report plex render
			// completion together with IsActive.
			__builder2.AddComponentParameter(17, "BeginMonitoringBrainDirectory", (object)(Action<IInteractionContext>)(brainPage =>
			{
				AsdvHelper.BeginMonitoringBrainPageAsync(brainPage);
			}));
			__builder2.AddComponentParameter(18, "StopMonitoringBrainDirectory", (object)(Action<IInteractionContext>)(brainPage =>
			{
				AsdvHelper.StopMonitoringBrainPage(brainPage);
			}));
			__builder2.AddComponentParameter(19, "OnPlexRenderComplete", (object)(Action<IInteractionContext>)(brainPage =>
			{
				AsdvHelper.HandlePlexRenderCompleteAsync(brainPage, IsActive);
			}));
			__builder2.AddComponentReferenceCapture(20, delegate (object __value)
			{
				_brainPage = (VulcanShared.Pages.BrainView.BrainPage)__value;
			});
			__builder2.CloseComponent();
		});
		__builder.AddComponentReferenceCapture(21, delegate (object __value)
		{
			_dekuContainer = (DekuContainer)__value;
		});
		__builder.CloseComponent();
	}

	protected override void Initialize()
	{
		// MainPage is a cascading parameter dereferenced without a check, so this page must render
		// beneath a component that cascades it.
		MainPage!.SetBrainPage(this);
		// The pending flag is cleared as soon as it is read, so only the first brain page
		// initialized after it was set gets the restore.
		if (DekuStateManager.PendingPhoneContentViewRestore)
		{
			_restoreContentView = true;
			DekuStateManager.PendingPhoneContentViewRestore = false;
		}
	}
	protected override void OnAfterRender(bool firstRender)
	{
		if (firstRender)
		{
			// Waits for the first render so that the references captured while rendering are
			// available to link the container to the shared page.
			_dekuContainer!.SetPageContext(_brainPage!);
		}
	}
	/// <summary>
	/// Records the state on whichever tab is active in the window, not on a tab looked up by this
	/// page's id; with no active tab the change is dropped.
	/// </summary>
	void HandlePhoneContentViewChanged(bool isContentView)
	{
		BrainTab? t = WindowTabManager.GetActiveTab();
		if (t != null)
			t.IsPhoneContentView = isContentView;
	}

	void HandleBrainPageSetupComplete(IInteractionContext brainPage)
	{
		_restoreContentView = false; // Clear after first use

		// The task is not awaited here; EnableExceptionLogging is called on it instead.
		AsdvHelper.HandleBrainPageUpdatedAsync(brainPage, IsActive).EnableExceptionLogging();
	}
	async Task<string[]> HandleFileFolderPickerAsync(PickOptions pickOptions, bool isFolderUpload, bool allowMultiple)
	{
		return await DekuMauiUtilities!.HandleOpenFileFolderPickerAsync(pickOptions, isFolderUpload, allowMultiple);
	}
	/// <summary>
	/// Returns a one-element array with the picked path. When photo library permission is denied,
	/// it shows an alert whose Settings button opens the app settings and whose Cancel button has
	/// no action, and returns an empty array.
	/// </summary>
	async Task<string[]> HandleOpenPhotoPickerAsync()
	{
		var (path, permissionDenied) = await DekuMauiUtilities!.OpenPhotoPickerAsync();
		if (permissionDenied)
		{
			VenusSession.DisplayAlert(Localizer["AttachmentUploadDialog.AllowFullAccessToPhotosLibraryDesc"], Localizer["AttachmentUploadDialog.AllowFullAccessToPhotosLibrary"], new[] {
				Localizer["Button.Settings"],
				Localizer["Button.Cancel"]
			}, new Func<Task>[]
			{
				async () =>
				{
					AppInfo.Current.ShowSettingsUI();
					return;
				},
				null
			});

			return Array.Empty<string>();
		}
		return new string[] { path! };
	}
	/// <summary>
	/// Same flow as the photo picker, for the camera: denied permission gives the camera access
	/// alert and an empty array, and otherwise the single captured path.
	/// </summary>
	async Task<string[]> HandleTakePhotoAsync()
	{
		var (path, permissionDenied) = await DekuMauiUtilities!.TakePhotoAsync();
		if (permissionDenied)
		{
			VenusSession.DisplayAlert(Localizer["AttachmentUploadDialog.AllowCameraAccessDesc"], Localizer["AttachmentUploadDialog.AllowCameraAccess"], new[] {
				Localizer["Button.Settings"],
				Localizer["Button.Cancel"]
			}, new Func<Task>[]
			{
				async () =>
				{
					AppInfo.Current.ShowSettingsUI();
					return;
				},
				null
			});

			return Array.Empty<string>();
		}
		return new string[] { path! };
	}

	/// <summary>
	/// Disposes the shared page before its container, and skips either reference if it was never
	/// captured.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		if (_brainPage != null)
			await _brainPage.DisposeAsync();

		if (_dekuContainer != null)
			await _dekuContainer.DisposeAsync();
	}
}
