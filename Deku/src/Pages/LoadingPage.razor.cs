using System.Web;
using Deku.Model;
using Deku.Services;
using Deku.Services.Controls.Dialogs;
using Deku.Services.Platform;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Maui.ApplicationModel;
using WelreLio.Core;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Controls.Dialogs;
using VulcanShared.Pages.BrainView;

namespace Deku.Pages
{
	/// <summary>
	/// Runs the startup checks or waits for app initialization, then navigates exactly once: to the
	/// query route, the last persisted tab, or welrelio list.
	/// </summary>
	[Route("/loading")]
	public class LoadingPage : VenusComponentBase, IDisposable
	{
		private static readonly ILogger  logger  = LogManager.GetLogger("Deku.Pages.LoadingPage");

		[Inject]
		private IPersistentApplicationState PersistentApplicationState
		{
			get; set;
		}
		[Inject]
		private StartupChecksService StartupChecksService
		{
			get; set;
		}
		[Inject]
		private IDependencyResolver DependencyResolver
		{
			get; set;
		}
		[Inject]
		private BackendPlatformInfo BackendPlatformInfo
		{
			get; set;
		}
		[Inject]
		private VenusSession VenusSession
		{
			get; set;
		}
		[Inject]
		private DekuStateManager DekuStateManager
		{
			get; set;
		}
		[Inject]
		private NavigationManager NavigationManager
		{
			get; set;
		}
		[CascadingParameter]
		public MainPage MainPage
		{
			get; set;
		}
		[CascadingParameter]
		public WindowTabManager WindowTabManager
		{
			get; set;
		}
		[SupplyParameterFromQuery(Name = "route")]
		public string TargetRoute 
		{
			get; set;
		}
		private bool _showSplash = true;
		/// <summary>
		/// Re-renders only when the value actually changes. It goes through InvokeAsync because the
		/// dialog callbacks that set it run from StartupChecksService.
		/// </summary>
		private bool ShowSplash
		{
			get => _showSplash;
			set
			{
				if (_showSplash != value)
				{
					_showSplash = value;
					InvokeAsync(StateHasChanged);
				}
			}
		}
		private EulaDialog? _eulaDialog;
		private IUpdateHelper? _updateHelper;
		private bool _hasNavigated = false;
		private bool _isWaitingForAppInitCompletion = false;
		private TaskCompletionSource<bool>? _eulaCompletionSource;

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<BrainPageSplashScreen>(0);
			builder.AddComponentParameter(1, "IsVisible", ShowSplash);
			builder.CloseComponent();

			builder.OpenComponent<EulaDialog>(2);
			// This reference is set only after the component renders. ShowEulaDialogAsync handles
			// it still being null.
			builder.AddComponentReferenceCapture(3, dialog => _eulaDialog = (EulaDialog)dialog);
			builder.CloseComponent();

			builder.OpenComponent<AlertAndStatusDialog>(4);
			builder.AddComponentReferenceCapture(5, dialog => VenusSession.AlertAndStatusDialog = (AlertAndStatusDialog)dialog);
			builder.CloseComponent();
		}

		/// <summary>
		/// The callbacks are wired here so they exist before OnAfterRenderAsync starts the checks.
		/// </summary>
		protected override void Initialize()
		{
			if (WindowTabManager != null)
			{
				WindowTabManager.OnTabActivated += HandleTabActivated;
			}

			// Initialize update helper to catch failure events.
			if (BackendPlatformInfo.IsDekuDesktop)
			{
				_updateHelper = DependencyResolver.Resolve<IUpdateHelper>();
				if (_updateHelper != null)
				{
					_updateHelper.OnUpdateFailed += UpdateFailedOrRejectedHandler;
					_updateHelper.OnApplyUpdateRejected += UpdateFailedOrRejectedHandler;
				}
			}

			// Wire up StartupChecksService callbacks
			StartupChecksService.ShowEulaDialogAsync = ShowEulaDialogAsync;
			StartupChecksService.ShowAlertAsync = ShowAlertAsync;
			// On non-desktop builds _updateHelper stays null, and this becomes a no-op.
			StartupChecksService.BeginInteractiveUpdate = () => _updateHelper?.BeginInteractiveUpdate();
			// new Uri throws for a relative or malformed url.
			StartupChecksService.OpenUrlAsync = async url => await Browser.Default.OpenAsync(new Uri(url), BrowserLaunchMode.SystemPreferred);

			// Subscribe to completion event
			StartupChecksService.ChecksCompleted += OnStartupChecksCompleted;
		}

		/// <summary>
		/// Order of precedence: initialization still running, explicit route, startup checks, then
		/// welrelio list. When checks run, navigation happens later in OnStartupChecksCompleted.
		/// </summary>
		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			if (!firstRender || _hasNavigated)
				return;

			// Hold navigation while app initialization is still running.
			if (DekuStateManager.IsPerformingAppStartupChecks)
			{
				// App initialization still running — wait for it before navigating.
				WaitForAppInitializationCompletion();
				return;
			}

			if (!string.IsNullOrEmpty(TargetRoute))
			{
				// The route arrives URL-encoded; for example "%2Fbrainbox" becomes "/brainbox".
				NavigateToRoute(HttpUtility.UrlDecode(TargetRoute));
			}
			else if (DekuStateManager.ShouldPerformAppStartupChecks)
			{
				// Run the startup checks
				await StartupChecksService.PerformStartupChecksAsync();
			}
			else
			{
				// App init complete, no startup checks needed
				NavigateToRoute(Utils.GetBrainRoute(Guid.Empty));
			}
		}

		/// <summary>
		/// Waits for app initialization to complete, then navigates to the target route.
		/// </summary>
		private void WaitForAppInitializationCompletion()
		{
			// Prevents subscribing to the event a second time.
			if (_isWaitingForAppInitCompletion)
				return;

			_isWaitingForAppInitCompletion = true;
			DekuStateManager.AppInitializationCompleted += HandleAppInitializationCompleted;
		}

		private void HandleAppInitializationCompleted(object? sender, EventArgs e)
		{
			// One-shot handler: it unsubscribes itself, so Dispose skips the unsubscribe once the
			// waiting flag is cleared.
			DekuStateManager.AppInitializationCompleted -= HandleAppInitializationCompleted;
			_isWaitingForAppInitCompletion = false;

			if (_hasNavigated)
				return;

			if (!string.IsNullOrEmpty(TargetRoute))
			{
				NavigateToRoute(HttpUtility.UrlDecode(TargetRoute));
			}
			else if (DekuStateManager.ShouldPerformAppStartupChecks)
			{
				// The checks an earlier page left unanswered (a page load during the EULA) run here.
				InvokeAsync(StartupChecksService.PerformStartupChecksAsync).EnableExceptionLogging("LoadingPage.HandleAppInitializationCompleted");
			}
			else
			{
				NavigateToRoute(Utils.GetBrainRoute(Guid.Empty));
			}
		}

		// Returns true if user accepts, false if user exits
		private Task<bool> ShowEulaDialogAsync()
		{
			// Hide splash so the EULA dialog is visible
			ShowSplash = false;
			
			// A fresh completion source is created for each call. A missing dialog resolves to
			// false, the same result as the user exiting.
			_eulaCompletionSource = new TaskCompletionSource<bool>();
			if (_eulaDialog == null)
			{
				logger.Error(LogMessage.Create("EULA dialog reference is null"));
				_eulaCompletionSource.SetResult(false);
				return _eulaCompletionSource.Task;
			}

			// Subscribe to the accepted event
			_eulaDialog.OnAccepted += OnEulaAccepted;

			// Show the EULA dialog
			_eulaDialog.Show();
			
			return _eulaCompletionSource.Task;
		}

		private void OnEulaAccepted(object? sender, EventArgs e)
		{
			// Unsubscribe from the event
			if (_eulaDialog != null)
			{
				_eulaDialog.OnAccepted -= OnEulaAccepted;
			}

			// Complete the task - user accepted
			_eulaCompletionSource?.TrySetResult(true);
		}

		// Returns the index of the clicked button
		private Task<int> ShowAlertAsync(string message, string title, string[] buttonLabels)
		{
			// Hide splash so the alert dialog is visible
			ShowSplash = false;
			
			var tcs = new TaskCompletionSource<int>();

			// Create action delegates for each button
			var actions = new Func<Task>[buttonLabels.Length];
			// Each button completes the task with its own index. With labels ["Update", "Later"],
			// clicking "Later" yields 1. TrySetResult ignores any clicks after the first.
			for (int i = 0; i < buttonLabels.Length; i++)
			{
				int index = i; // Capture the index for the closure
				actions[i] = () =>
				{
					tcs.TrySetResult(index); // Button at index was clicked
					return Task.CompletedTask;
				};
			}

			// Show the alert dialog with a callback that sets the result
			VenusSession.DisplayAlert(message, title, buttonLabels, actions);	
			
			return tcs.Task;
		}

		/// <summary>
		/// A pending tab restore takes precedence over route navigation, and that path does not go
		/// through NavigateToRoute.
		/// </summary>
		private void OnStartupChecksCompleted(object? sender, EventArgs e)
		{
			// Check if window has pending tab restore
			if (MainPage != null && PersistentApplicationState.IsWindowPendingTabRestore(MainPage.PlatformWindow))
			{
				// Restore tabs and navigate into the restored tab
				InvokeAsync(async () =>
				{
					await PersistentApplicationState.RestoreTabsAsync(MainPage.PlatformWindow);
					return;
				}).EnableExceptionLogging("LoadingPage.OnStartupChecksCompleted.RestoreTabs");
				return;
			}

			// If the last persisted state points to a brain tab, navigate to that route.
			string? lastRoute = GetLastPersistedRoute();
			if (lastRoute != null)
			{
				NavigateToRoute(lastRoute);
				return;
			}

			// Default: navigate to the unified brain list home page
			NavigateToRoute(Utils.GetBrainRoute(Guid.Empty));
		}

		/// <summary>
		/// Returns a navigation route from the last persisted window state if its selected tab
		/// shows a brain. Returns null for the brains-list tab or when nothing was persisted.
		/// </summary>
		private string? GetLastPersistedRoute()
		{
			// If no window is marked active, the first one is used. An out-of-range selected index
			// falls back to the last tab; with 3 tabs and index 5, tab 2 is used. This method also
			// sets PendingPhoneContentViewRestore as a side effect.
			List<PersistentWindowState>? states = DekuStateManager.AppStateSettings.PersistentApplicationState;
			if (states == null || states.Count == 0)
				return null;

			PersistentWindowState? activeState = states.FirstOrDefault(s => s.IsActive) ?? states[0];
			if (activeState.TabStates.Count == 0)
				return null;

			int selectedIndex = activeState.SelectedTabIndex;
			if (selectedIndex < 0 || selectedIndex >= activeState.TabStates.Count)
				selectedIndex = activeState.TabStates.Count - 1;

			PersistentTabState? lastTab = activeState.TabStates[selectedIndex];

			// Brains list and empty tabs are not intercepted here.
			if (lastTab.IsBrainsListPageTab || lastTab.BrainId == Guid.Empty)
				return null;

			if (lastTab.IsInboxTab)
			{
				return "/brainbox";
			}

			if (lastTab.IsPhoneContentView)
			{
				DekuStateManager.PendingPhoneContentViewRestore = true;
			}
			return Utils.GetBrainRoute(lastTab.BrainId, lastTab.ActiveThoughtId);
		}

		// Shared handler for both OnUpdateFailed and OnApplyUpdateRejected events
		private void UpdateFailedOrRejectedHandler(object? sender, EventArgs e)
		{
			// Notify StartupChecksService about the failure/rejection
			StartupChecksService.OnUpdateFailedOrRejected();
		}

		private void HandleTabActivated(object? sender, Guid tabId)
		{
			// We don't need to do anything when a tab is activated as we're already navigating
		}

		/// <summary>
		/// Navigation happens at most once. The flag is set before the WindowTabManager check, so
		/// after that throws, later calls return silently. The tab manager is updated before
		/// NavigationManager moves.
		/// </summary>
		private void NavigateToRoute(string route)
		{
			if (_hasNavigated)
				return;

			_hasNavigated = true;

			logger.Info(LogMessage.Create($"LoadingPage navigating to: {route}"));

			if (WindowTabManager == null)
			{
				throw new InvalidOperationException("WindowTabManager is not available");
			}

			// Navigate using the window tab manager within the current window. A page load in a
			// window whose tabs are still open (the web view loaded again) shows the active tab
			// instead of opening the route in one more tab beside them.
			InvokeAsync(async () =>
			{
				var activeTab = WindowTabManager.GetActiveTab();
				if (activeTab != null)
					route = BrainTabHelper.GetRouteForTab(activeTab);
				else
					await WindowTabManager.NavigateAndUpdateTabsAsync(route, false);
				NavigationManager.NavigateTo(route, new NavigationOptions { HistoryEntryState = "replace-history-entry" });
				return;
			});

			return;
		}

		public void Dispose()
		{
			if (WindowTabManager != null)
			{
				WindowTabManager.OnTabActivated -= HandleTabActivated;
			}

			// Cleanup update helper events
			if (_updateHelper != null)
			{
				_updateHelper.OnUpdateFailed -= UpdateFailedOrRejectedHandler;
				_updateHelper.OnApplyUpdateRejected -= UpdateFailedOrRejectedHandler;
			}

			// Cleanup EULA dialog events
			if (_eulaDialog != null)
			{
				_eulaDialog.OnAccepted -= OnEulaAccepted;
			}
			// An EULA still open gets no answer here: the checks start again on the next page.
			_eulaCompletionSource?.TrySetCanceled();

			// Cleanup app init completion subscription
			if (_isWaitingForAppInitCompletion)
			{
				DekuStateManager.AppInitializationCompleted -= HandleAppInitializationCompleted;
			}

			// Cleanup StartupChecksService event subscription
			StartupChecksService.ChecksCompleted -= OnStartupChecksCompleted;
		}
	}
}
