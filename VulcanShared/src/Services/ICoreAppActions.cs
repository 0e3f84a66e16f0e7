/*
 * Declares the platform-neutral app actions: password and external login, brain and thought
 * creation and deletion, and tab and thought navigation. Each navigation callback property has an
 * async method of matching purpose beside it; how the two are connected is up to the
 * implementation.
 */
using System.Net;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Core.Response;

namespace VulcanShared.Services;

public interface ICoreAppActions
{
    // Auth
    Task<LoginResult> LoginAsync(string username, string password, string ipAddress,
        IPAddress remoteIpAddress, Guid clientId);
    /// <summary>
    /// Takes a LoginResponse rather than the LoginResult that LoginAsync returns; isNewUser is
    /// false when omitted.
    /// </summary>
    void CompleteLogin(LoginResponse response, Guid clientId, bool isNewUser = false);
    
    // Core brain operations that platforms should use
    Task<Guid> CreateBrainAsync(string brainName, Guid userId);
    /// <summary>
    /// Returns a list of thoughts, not a single one; an omitted source thought leaves an empty
    /// Guid, and typeId and navState stay null.
    /// </summary>
    Task<List<Thought>> CreateThoughtAsync(BrainContext brainContext, string thoughtName,
        Guid sourceThoughtId = default, LinkRelation linkRelation = default,
        Guid? typeId = null, bool isPlexVisible = false, WelreLio.Client.ShadowPlex.NavState navState = null);
    Task DeleteBrainAsync(Guid brainId, Guid userId, bool isDeleteLocal);

    // External auth (Google, Apple, Microsoft, etc.)
    Task<ExternalAuth.ExternalLoginExchangeResult> ExternalLoginAsync(
        ExternalAuth.ExternalLoginResult loginResult);

    // Completion of a pending-link token.
    Task<WelreLio.Core.Response.BasicResponse> LinkExternalIdentityAsync(Guid pendingLinkStateId);

    /// <summary>
    /// Settable async callbacks whose arguments mirror the methods below: a Guid for a tab, a brain
    /// and thought Guid pair, a string link.
    /// </summary>
    Func<NavigateToBrainEventArgs, Task> OnNavigateToBrain { get; set; }
    Func<Guid, Task> OnCloseTab { get; set; }
    Func<Guid, Guid, Task> OnActivateThought { get; set; }
    Func<Task> OnExecuteBrainBoxCommand { get; set; }
    Func<string, Task> OnOpenBrainLink { get; set; }
    
    Task OpenBrainAsync(Guid brainId);
    Task CloseTabAsync(Guid tabId);
    Task ActivateThoughtAsync(Guid brainId, Guid thoughtId);
    Task ExecuteBrainBoxCommandAsync();
    /// <summary>
    /// Reports success through its bool instead of a return value.
    /// </summary>
    Task<bool> TryOpenBrainThoughtLinkAsync(string url, Guid currentBrainId);
}
