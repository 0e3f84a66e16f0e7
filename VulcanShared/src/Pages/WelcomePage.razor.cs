/*
 * Renders the signed-out welcome page and moves the user on after a login. The page has a login
 * panel and either the built-in video and description or custom HTML read from a configured file
 * path. Demo brains and a footer command row depend on platform flags. A login from this page's
 * own LoginControl, or one reported by the account-changed event, leads to
 * PerformAfterLoginSuccessActionAsync. That method follows a returnUrl only if it resolves under
 * the base URI, and otherwise goes to the brain route. InitializeAsync subscribes to account
 * changes, and DisposeAsync must run to set the disposed flag and unsubscribe.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Primitives;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Search;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Commands;
using VulcanShared.Controls;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Model;

namespace VulcanShared.Pages;

public class WelcomePage :
	Venus.VenusComponentBase,
	IAsyncDisposable,
	IPageContext
{
	private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Pages.WelcomePage");

	[Parameter] public EventCallback<NavigateToBrainEventArgs> OnNavigateToBrain { get; set; }
	[Parameter] public Action<Guid>? OnSuccessfulLogin { get; set; }

	// IPageContext implementation
	public GeneralBrainDialogs? GeneralBrainDialogs => null;
	/// <summary>
	/// The page supplies no dialog sets; only the PageContainer is exposed to IPageContext users.
	/// </summary>
	public ActiveBrainDialogs? ActiveBrainDialogs => null;
	/// <summary>
	/// This stays null until the first render captures the container reference.
	/// </summary>
	public PageContainer? PageContainer => _pageContainer;

	#region Injected Services

	[Inject] private EventBus EventBus { get; set; } = default!;
	[Inject] private CloudConfiguration CloudConfiguration { get; set; } = default!;
	[Inject] private VulcanInteractionManager InteractionManager { get; set; } = default!;
	[Inject] private VulcanCommandManager VulcanCommandManager { get; set; } = default!;
	[Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; } = default!;
	[Inject] private ILocalizer Localizer { get; set; } = default!;
	[Inject] private VulcanClientInfo ClientInfo { get; set; } = default!;
	[Inject] private NavigationManager NavigationManager { get; set; } = default!;

	#endregion

	#region Private Variables

	/// <summary>
	/// It stays empty unless InitializeAsync loads a custom file, and it is rendered only when a
	/// custom path is configured.
	/// </summary>
	private MarkupString _customWelcomeContent = new("");
	private PageContainer? _pageContainer;
	/// <summary>
	/// Set by HandleLoginSuccess and never reset, so once this page starts a login, later
	/// account-changed logins no longer navigate from here.
	/// </summary>
	private bool _loginInitiatedHere;
	private bool _disposed;

	#endregion

	#region Rendering

	/// <summary>
	/// The page cascades itself as a fixed value, so descendants receive it without change
	/// tracking. All visible content is rendered inside the PageContainer via BuildPageContent.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<CascadingValue<WelcomePage>>(0);
		builder.AddComponentParameter(1, "Value", this);
		builder.AddComponentParameter(2, "IsFixed", true);
		builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(containerBuilder =>
		{
			containerBuilder.OpenComponent<PageContainer>(4);
			containerBuilder.AddComponentParameter(5, "PageFragment", (RenderFragment)BuildPageContent);
			// The reference capture runs after rendering, which is when PageContainer becomes
			// non-null.
			containerBuilder.AddComponentReferenceCapture(62, value => _pageContainer = (PageContainer)value);
			containerBuilder.CloseComponent();
		}));
		builder.CloseComponent();
	}

	private void BuildPageContent(RenderTreeBuilder builder)
	{
		builder.OpenElement(6, "div");
		builder.AddAttribute(7, "class", "flex flex-col gap-6 sm:gap-8");

		builder.OpenElement(8, "div");
		builder.AddAttribute(9, "class", "mt-4 sm:mt-8 flex flex-col gap-6 sm:gap-8 md:flex-row place-items-start");

		// Login panel
		builder.OpenElement(10, "div");
		builder.AddAttribute(11, "class", "mx-auto flex-shrink-0 border rounded border-vapp-border-subtle p-4 w-[22rem] bg-vapp-surface-3");
		builder.OpenElement(12, "div");
		builder.AddAttribute(13, "class", "h2 pb-4 text-center");
		builder.AddContent(14, Localizer["AboutPage.LoginToAccessYourBrains"]);
		builder.CloseElement();
		builder.OpenComponent<LoginControl>(16);
		builder.AddComponentParameter(17, "OnSuccess", new Action<Guid>(HandleLoginSuccess));
		builder.CloseComponent();
		builder.CloseElement();

		// Welcome content
		builder.OpenElement(19, "div");
		builder.AddAttribute(20, "class", "flex-grow");
		// With no custom path, the built-in video and text are shown. Otherwise the file contents
		// are inserted as raw HTML through MarkupString, not encoded.
		if (string.IsNullOrEmpty(CloudConfiguration.CustomWelcomeContentPath))
		{
			builder.OpenComponent<WelcomeVideoPlayer>(21);
			builder.AddComponentParameter(22, "ContainingDivClasses", "mx-auto max-w-[800px] mb-8 border border-vapp-border-subtle overflow-hidden rounded-lg");
			builder.CloseComponent();
			builder.OpenElement(24, "div");
			builder.AddContent(25, Localizer["AboutPage.WelreLioDescription"]);
			builder.AddMarkupContent(26, "&nbsp;\n");
			// When purchase links are hidden, the learn-more text is shown as plain text instead
			// of an external link.
			if (BackendPlatformInfo.HideLinksForPurchasing)
			{
				builder.OpenElement(27, "span");
				builder.AddContent(28, Localizer["AboutPage.LearnMoreAtWelreLioDotCom"]);
				builder.CloseElement();
			}
			else
			{
				builder.OpenElement(29, "a");
				builder.AddAttribute(30, "href", "https://product.example");
				builder.AddAttribute(31, "target", "_blank");
				builder.AddAttribute(32, "class", "text-link");
				builder.AddContent(33, Localizer["AboutPage.LearnMore"]);
				builder.CloseElement();
			}
			builder.CloseElement();
		}
		else
		{
			builder.OpenElement(34, "div");
			builder.AddAttribute(35, "class", "mx-auto max-w-[800px]");
			builder.AddContent(36, _customWelcomeContent);
			builder.CloseElement();
		}

		// The demo section appears only on the Vulcan platform and only when at least one public
		// brain id exists.
		if (BackendPlatformInfo.IsVulcan && DemoBrains.GetPublicBrainIds().Count > 0)
		{
			builder.OpenElement(37, "div");
			builder.AddAttribute(38, "class", "mx-auto flex-shrink-0 border rounded border-vapp-border-subtle p-4 mt-2 bg-vapp-surface-3");
			builder.OpenElement(39, "div");
			builder.AddAttribute(40, "class", "h2 pb-2");
			builder.AddContent(41, Localizer["AboutPage.ExploreOtherBrains"]);
			builder.CloseElement();
			builder.OpenElement(43, "div");
			builder.AddAttribute(44, "class", "grid grid-cols-3 sm:grid-cols-2 lg:grid-cols-3 xl:grid-cols-4 gap-4");
			builder.OpenComponent<DemoBrains>(45);
			builder.CloseComponent();
			builder.CloseElement();
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();

		// Footer
		builder.OpenElement(47, "div");
		builder.AddAttribute(48, "class", "flex flex-col gap-2");
		// On Deku the footer always shows the manage-endpoints button. The email-log button
		// appears only while its command can execute at render time.
		if (BackendPlatformInfo.IsDeku)
		{
			Venus.CommandBase manageEndpointsCommand = VulcanCommandManager.GetCommandById(InteractionManager, "MainMenu.File.ManageEndpoints");
			Venus.CommandBase emailLogFileCommand = VulcanCommandManager.GetCommandById(InteractionManager, "Account.EmailLogFile");
			builder.OpenElement(49, "div");
			builder.AddAttribute(50, "class", "w-fit mx-auto md:ml-auto md:mr-0");
			builder.OpenElement(51, "div");
			builder.AddAttribute(52, "class", "flex flex-row items-center gap-2");
			builder.OpenComponent<Venus.Controls.CommandButton>(53);
			builder.AddComponentParameter(54, "TextSize", "xs");
			builder.AddComponentParameter(55, "Command", manageEndpointsCommand);
			builder.CloseComponent();
			if (emailLogFileCommand.CanExecute())
			{
				builder.OpenComponent<Venus.Controls.CommandButton>(56);
				builder.AddComponentParameter(57, "TextSize", "xs");
				builder.AddComponentParameter(58, "Command", emailLogFileCommand);
				builder.CloseComponent();
			}
			builder.CloseElement();
			builder.CloseElement();
		}
		builder.OpenElement(59, "div");
		builder.AddAttribute(60, "class", "text-center md:text-right");
		builder.OpenComponent<MadeWithThoughtWidget>(61);
		builder.CloseComponent();
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();
	}

	#endregion

	#region Lifecycle

	protected override async Task InitializeAsync()
	{
		// The interaction manager is initialized before the custom content is read and the
		// subscription is made.
		InteractionManager.Initialize();

		if (!string.IsNullOrEmpty(CloudConfiguration.CustomWelcomeContentPath))
		{
			// The whole file is read on each initialization. A read failure propagates out of
			// InitializeAsync.
			string customContent = await File.ReadAllTextAsync(CloudConfiguration.CustomWelcomeContentPath);
			_customWelcomeContent = new MarkupString(customContent);
		}
		// This is paired with the unsubscribe in DisposeAsync, which uses the same client id and
		// handler.
		EventBus.SubscribeToAccountChanged(ClientInfo.ClientId, AccountChangedHandlerAsync);
	}

	/// <summary>
	/// Logouts, where NewUserId is Guid.Empty, are ignored. Only logins not started by this page's
	/// LoginControl cause navigation, and it is marshalled through InvokeAsync onto the component's
	/// dispatcher.
	/// </summary>
	private async Task AccountChangedHandlerAsync(object? sender, AccountChangedEventArgs e)
	{
		// Do not process if component is being disposed
		if (_disposed)
			return;

		// Skip if this login was initiated by this component itself
		if (e.NewUserId != Guid.Empty && !_loginInitiatedHere)
		{
			await InvokeAsync(PerformAfterLoginSuccessActionAsync);
		}
	}
	#endregion

	#region Event Handlers

	/// <summary>
	/// The flag is set before the callback and navigation, so an account-changed event raised
	/// during them is skipped and navigation happens once.
	/// </summary>
	private void HandleLoginSuccess(Guid userId)
	{
		// Mark that we initiated this login
		_loginInitiatedHere = true;

		// Call the original OnSuccessfulLogin callback if provided
		OnSuccessfulLogin?.Invoke(userId);

		// Handle navigation directly when login happens in this component
		_ = InvokeAsync(PerformAfterLoginSuccessActionAsync);
	}

	/// <summary>
	/// The returnUrl is read from the current URI's query. When several values are present, the
	/// first one is used.
	/// </summary>
	private async Task PerformAfterLoginSuccessActionAsync()
	{
		// Do not process if component is being disposed
		if (_disposed)
			return;

		// Check for returnUrl parameter first
		StringValues returnUrlParam;
		string? returnUrlString = null;
		var queryString = NavigationManager.ToAbsoluteUri(NavigationManager.Uri).Query;
		var queryParams = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(queryString);
		if (queryParams.TryGetValue("returnUrl", out returnUrlParam))
		{
			returnUrlString = returnUrlParam.FirstOrDefault();
		}
		
		// Only a returnUrl that resolves under the app's base URI is followed; an empty, missing
		// or off-site value falls back to welrelio route.
		string targetRoute = (!string.IsNullOrEmpty(returnUrlString) && IsLocalUrl(returnUrlString)) ? returnUrlString: Utils.GetBrainRoute();

		// If the parent callback throws, the page logs the error and navigates itself. A second
		// failure is only logged, so no exception leaves this method.
		try
		{
			await OnNavigateToBrain.InvokeAsync(new NavigateToBrainEventArgs(targetRoute, true));
		}
		catch (Exception ex)
		{
			logger.Error(LogMessage.Create($"Post-login navigation failed, using fallback: {ex}"));
			// Fallback to direct navigation
			try
			{
				NavigationManager.NavigateTo(targetRoute);
			}
			catch (Exception fallbackEx)
			{
				logger.Error(LogMessage.Create($"Fallback navigation also failed: {fallbackEx}"));
			}
		}
	}

	/// <summary>
	/// The URL is resolved against the base URI and must start with it, ignoring case. With a base
	/// path of /app/, a relative "brain/1" resolves under it and passes. A root-relative "/x", a
	/// protocol-relative "//otherhost/x" or an absolute URL to another host all resolve outside it
	/// and fail. An unparsable base or URL also fails.
	/// </summary>
	private bool IsLocalUrl(string url)
	{
		string baseUri = NavigationManager.BaseUri;
		if (!Uri.TryCreate(baseUri, UriKind.Absolute, out Uri? baseAbsolute))
			return false;
		if (!Uri.TryCreate(baseAbsolute, url, out Uri? resolved))
			return false;
		return resolved.AbsoluteUri.StartsWith(baseAbsolute.AbsoluteUri, StringComparison.OrdinalIgnoreCase);
	}
	#endregion

	/// <summary>
	/// The flag is set first, so handlers still running after unsubscribing return without
	/// navigating.
	/// </summary>
	public ValueTask DisposeAsync()
	{
		// Mark component as disposed
		_disposed = true;

		EventBus.UnsubscribeFromAccountChanged(ClientInfo.ClientId, AccountChangedHandlerAsync);

		return ValueTask.CompletedTask;
	}
}
