/*
 * Renders the shared login page inside a DekuContainer for both the /login and /forgot-password
 * routes, and forwards the login page's brain-navigation callback to the container. On a
 * successful login it records the user id in the app state settings. It then starts a
 * fire-and-forget watchdog that, after three seconds, sends the app to /brains if it is still on
 * either route.
 */
using VulcanShared;
using Deku.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Sys.Logging;

namespace Deku.Pages
{
	// This class implements both of the routes that come before DekuContainer routes
	// It passes the state to the DekuContainer
	[Route("/login")]
	[Route("/forgot-password")]
	public class LoginPage : ComponentBase
	{
		private static readonly ILogger logger = LogManager.GetLogger("Deku.Pages.LoginPage");

		[Inject]
		private NavigationManager NavigationManager
		{
			get; set;
		}
		[Inject]
		private DekuStateManager DekuStateManager 
		{
			get; set;
		}

		private DekuContainer _dekuContainer;

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<DekuContainer>(0);
			builder.AddAttribute(1, "PageFragment", (RenderFragment)(fragmentBuilder =>
			{
				fragmentBuilder.OpenComponent<VulcanShared.Pages.LoginPage>(2);
				// The lambda reads _dekuContainer when the fragment runs, not when BuildRenderTree
				// runs, so it relies on the reference capture below having already set the field.
				fragmentBuilder.AddComponentParameter(3, "OnNavigateToBrain",
					EventCallback.Factory.Create<NavigateToBrainEventArgs>(this, _dekuContainer.HandleNavigateToBrainAsync));
				fragmentBuilder.AddComponentParameter(4, "OnSuccessfulLogin", (Action<Guid>)SuccessfulLoginHandler);
				fragmentBuilder.CloseComponent();
			}));
			builder.AddComponentReferenceCapture(5, container => _dekuContainer = (DekuContainer)container);
			builder.CloseComponent();
		}

		private void SuccessfulLoginHandler(Guid userId)
		{
			DekuStateManager.AppStateSettings.LastUserId = userId;
			// Start a watchdog: if the app is still on the login page shortly after a
			// successful login, force navigation to the brains page.
			_ = NavigationWatchdogAsync();
		}

		private async Task NavigationWatchdogAsync()
		{
			await Task.Delay(3000);
			// The caller discards this task, so any failure here is caught and logged instead of
			// going unobserved.
			try
			{
				// Trimming makes a trailing slash irrelevant: "/Login/" becomes "/Login", which
				// the case-insensitive comparison below matches.
				string currentPath = new Uri(NavigationManager.Uri).AbsolutePath.TrimEnd('/');
				if (currentPath.Equals("/login", StringComparison.OrdinalIgnoreCase) ||
					currentPath.Equals("/forgot-password", StringComparison.OrdinalIgnoreCase))
				{
					logger.Warn(LogMessage.Create(
						"Login navigation watchdog: still on login page after 3s, forcing navigation"));
					// Navigation is dispatched through the component's InvokeAsync rather than
					// called directly from the delay continuation.
					await InvokeAsync(() => NavigationManager.NavigateTo("/brains", forceLoad: false, replace: false));
				}
			}
			catch (Exception ex)
			{
				logger.Error(LogMessage.Create($"Login navigation watchdog failed: {ex}"));
			}
		}
	}
}
