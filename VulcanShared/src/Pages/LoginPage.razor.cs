/*
 * Login page that hosts the sign-in control and, after a sign-in, navigates to a local returnUrl
 * or to the default brain route. Navigation starts from two paths. HandleLoginSuccess covers
 * sign-ins made on this page, and the account-changed handler covers sign-ins made elsewhere.
 * _loginInitiatedHere keeps the handler from navigating a second time. DisposeAsync sets _disposed
 * so late handlers stop, and it removes the subscription made in Initialize.
 */
namespace VulcanShared.Pages;

using System;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.WebUtilities;

using System.Threading.Tasks;
using Venus;
using WelreLio.Core;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

using VulcanShared.Commands;
using Controls;   // LoginControl
using Microsoft.Extensions.Primitives;

using VulcanShared.Model;
public partial class LoginPage: VenusComponentBase, IAsyncDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger(typeof(LoginPage).FullName);

    #region Injections
    [Inject] VulcanInteractionManager InteractionManager { get; set; } = null!;
    [Inject] VulcanCommandManager VulcanCommandManager { get; set; } = null!;
    [Inject] BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;
    [Inject] NavigationManager NavigationManager { get; set; } = null!;
    [Inject] VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] EventBus EventBus { get; set; } = null!;
    [Inject] ILocalizer Localizer { get; set; } = null!;
    #endregion Injections

    #region Properties
    [Parameter] public Action<Guid>? OnSuccessfulLogin { get; set; }
    [Parameter] public EventCallback<NavigateToBrainEventArgs> OnNavigateToBrain { get; set; }
    #endregion Properties

    #region Fields
    /// <summary>
    /// Set once by HandleLoginSuccess and never reset, so after a local sign-in every later account
    /// change on this page instance is ignored.
    /// </summary>
    private bool _loginInitiatedHere = false;
    private bool _disposed = false;
    #endregion Fields

    #region Lifecycle Methods
    protected override void Initialize()
    {
        InteractionManager.Initialize();
        // Keyed by client id; DisposeAsync must unsubscribe the same delegate with the same id.
        EventBus.SubscribeToAccountChanged(ClientInfo.ClientId, AccountChangedHandlerAsync);
    }

    private async Task AccountChangedHandlerAsync(object sender, AccountChangedEventArgs e)
    {
        if (_disposed)
            return;

        // The sign-in fires this event before its control reports success: yielding first lets
        // HandleLoginSuccess mark a sign-in made on this page, which then navigates once.
        await Task.Yield();

        // An empty NewUserId means a sign-out, which triggers no navigation.
        if (e.NewUserId != Guid.Empty && !_loginInitiatedHere)
        {
            // when a sign-in for a brain link is pending, don't do this navigation
            if (NavigationManager.Uri.Contains("link_pending"))
                return;
            // The event can be raised outside the component's renderer context, so the navigation
            // is marshalled through InvokeAsync.
            await InvokeAsync(async () => await PerformAfterLoginSuccessActionAsync());
        }
    }
    #endregion Lifecycle Methods

    private void HandleLoginSuccess(Guid userId)
    {
        // The flag must be set before the yielded account-changed handler resumes, or both paths
        // would navigate.
        _loginInitiatedHere = true;
        OnSuccessfulLogin?.Invoke(userId);
        // Not awaited; navigation runs in the background after the callback.
        InvokeAsync(async () => await PerformAfterLoginSuccessActionAsync());
    }

    private async Task PerformAfterLoginSuccessActionAsync()
    {
        if (_disposed)
            return;

        // If returnUrl is missing, TryGetValue leaves an empty StringValues, so FirstOrDefault
        // gives null and the default route is used.
        var queryParameters = QueryHelpers.ParseQuery(NavigationManager.ToAbsoluteUri(NavigationManager.Uri).Query);
        queryParameters.TryGetValue("returnUrl", out StringValues returnUrl);
        string? returnUrlString = returnUrl.FirstOrDefault();
        // A relative returnUrl resolves under the app base and is accepted. An absolute URL on
        // another host fails IsLocalUrl and falls back to the brain route for Guid.Empty.
        string targetRoute = !string.IsNullOrEmpty(returnUrlString) && IsLocalUrl(returnUrlString) ? returnUrlString : Utils.GetBrainRoute(Guid.Empty);

        try
        {
            await this.OnNavigateToBrain.InvokeAsync(new NavigateToBrainEventArgs(targetRoute, true, false, true));
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Post-login navigation failed, using fallback: {ex}"));
            try
            {
                // Fallback when the parent's callback throws: a client-side navigation with
                // forceLoad and replace both false.
                NavigationManager.NavigateTo(targetRoute, false, false);
            }
            catch (Exception fallbackEx)
            {
                logger.Error(LogMessage.Create($"Fallback navigation also failed: {fallbackEx}"));
            }
        }
    }

    private bool IsLocalUrl(string url)
    {
        // An unparsable BaseUri rejects every returnUrl.
        if (!Uri.TryCreate(NavigationManager.BaseUri, UriKind.Absolute, out Uri? baseUri))
            return false;
        // A relative url is combined with the base; an absolute url keeps its own scheme and host.
        if (!Uri.TryCreate(baseUri, url, out Uri? target))
            return false;
        // True only when the resolved target lies under the base URI.
        return baseUri.IsBaseOf(target);
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            logger.Info(LogMessage.Create($"LoginPage render finished"));
        }
        return Task.CompletedTask;
    }

    #region Cleanup
    public ValueTask DisposeAsync()
    {
        // Set before unsubscribing so handlers already past Task.Yield, or queued navigations,
        // return without acting.
        _disposed = true;
        EventBus.UnsubscribeFromAccountChanged(ClientInfo.ClientId, AccountChangedHandlerAsync);
        return ValueTask.CompletedTask;
    }
    #endregion Cleanup
}
