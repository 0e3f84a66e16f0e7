/*
 * Turns a validated external identity token into a local login. An exchange either reuses the
 * account already linked to the token's subject, or parks a pending link when the email matches an
 * existing account, or creates a passwordless account and links it. Each path that logs in writes
 * a new authentication token for the machine and returns account info built by the user manager. A
 * pending link state goes to the optional session cache and must be redeemed through
 * LinkExternalIdentityAsync by the same user within ten minutes. Listing and unlinking identities
 * each open their own data connection per call.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using WelreLio.Cloud.Core.Data;
using WelreLio.Cloud.Core.Model;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;
using LoginFailureReason = WelreLio.Core.Response.LoginFailureReason;

namespace WelreLio.Cloud.Core;

public class ExternalAuthExchangeHandler
{
    private static readonly ILogger logger = LogManager.GetLogger(typeof(ExternalAuthExchangeHandler));

    private readonly Auth0TokenValidator _auth0TokenValidator;
    private readonly IUserManager _userManager;
    private readonly IServerDataConnectionManager _serverDataConnectionManager;
    /// <summary>
    /// Optional; when null, the usage budget check is skipped entirely and every exchange proceeds
    /// to token validation.
    /// </summary>
    private readonly IExternalAuthMauService? _mauService;
    /// <summary>
    /// Optional; when null, an exchange still returns a pending link id but nothing is stored for
    /// it, and the id-based LinkExternalIdentityAsync returns an error.
    /// </summary>
    private readonly IUserSessionCache? _sessionCache;

    public ExternalAuthExchangeHandler(
        Auth0TokenValidator auth0TokenValidator,
        IUserManager userManager,
        IServerDataConnectionManager serverDataConnectionManager,
        IExternalAuthMauService? mauService = null,
        IUserSessionCache? sessionCache = null)
    {
        _auth0TokenValidator = auth0TokenValidator;
        _userManager = userManager;
        _serverDataConnectionManager = serverDataConnectionManager;
        _mauService = mauService;
        _sessionCache = sessionCache;
    }

    /// <summary>
    /// Checks run in a fixed order: budget, empty token, token validation, subject, then email
    /// verification. Each failure returns an Error response rather than throwing. Only
    /// SecurityTokenException from validation is caught, so other exceptions propagate. machineId
    /// is stored on any new authentication token, and its string form replaces signature for
    /// GetFullAccountInfo when signature is null.
    /// </summary>
    public async Task<AuthenticationResponse> ExchangeAuth0TokenAsync(string idToken, Guid machineId, string? signature = null)
    {
        // Check MAU budget guard before attempting token validation
        if (_mauService != null && await _mauService.IsOverBudgetAsync())
        {
            AuthenticationResponse budgetResponse = new AuthenticationResponse();
            budgetResponse.Status = ResponseStatus.Error;
            budgetResponse.Errors = new List<string> { "Social login is temporarily unavailable due to usage limits." };
            return budgetResponse;
        }

        // A null or empty token short-circuits with the same message as a failed validation,
        // without calling the validator.
        if (string.IsNullOrEmpty(idToken))
        {
            AuthenticationResponse errorResponse = new AuthenticationResponse();
            errorResponse.Status = ResponseStatus.Error;
            errorResponse.Errors = new List<string> { "Invalid or expired token." };
            return errorResponse;
        }

        ClaimsPrincipal claims;
        try
        {
            claims = await _auth0TokenValidator.ValidateTokenAsync(idToken);
        }
        catch (SecurityTokenException ex)
        {
            // Only the exception message is logged, never the token itself.
            logger.Error(LogMessage.Create("Auth0 token validation failed: " + ex.Message));
            AuthenticationResponse errorResponse = new AuthenticationResponse();
            errorResponse.Status = ResponseStatus.Error;
            errorResponse.Errors = new List<string> { "Invalid or expired token." };
            return errorResponse;
        }

        // Extract claims
        string? subject = claims.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value
                          ?? claims.FindFirst("sub")?.Value;
        // Each claim is tried first under its long schema URI and then under the raw short name,
        // so both mapped and unmapped principals are read; a missing email stays null.
        string? email = claims.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value
                        ?? claims.FindFirst("email")?.Value;
        // True only when the claim text equals "true" ignoring case; a missing claim or any other
        // value counts as unverified.
        bool emailVerified = string.Equals(
            claims.FindFirst("email_verified")?.Value,
            "true",
            StringComparison.OrdinalIgnoreCase);

        // Missing names become empty strings rather than null, so account creation always receives
        // non-null values.
        string firstName = claims.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname")?.Value
                           ?? claims.FindFirst("given_name")?.Value
                           ?? "";
        string lastName = claims.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/surname")?.Value
                          ?? claims.FindFirst("family_name")?.Value
                          ?? "";

        // Extract connection from claims, or parse from subject
        // Auth0 sub formats: "auth0|user_id" (auth0-db), "google-oauth2|id" (google-oauth2), "twitter|id" (twitter)
        string? connection = claims.FindFirst("https://welrelio.com/connection")?.Value;
        // The custom connection claim wins; otherwise the connection is derived from the subject
        // prefix and may still end up null.
        if (string.IsNullOrEmpty(connection))
        {
            connection = ParseConnectionFromSubject(subject);
        }

        // This check comes after connection parsing, which tolerates a null subject; without a
        // subject nothing can be looked up or linked.
        if (string.IsNullOrEmpty(subject))
        {
            AuthenticationResponse errorResponse = new AuthenticationResponse();
            errorResponse.Status = ResponseStatus.Error;
            errorResponse.Errors = new List<string> { "Token missing subject claim." };
            return errorResponse;
        }

        // Enforce email verification before creating accounts or returning identities
        if (!string.IsNullOrEmpty(email) && !emailVerified)
        {
            // Only an unverified email is rejected here; a token with no email at all passes, and
            // CreateNewSocialUserAsync later refuses it unless an identity already exists.
            AuthenticationResponse errorResponse = new AuthenticationResponse();
            errorResponse.Status = ResponseStatus.Error;
            errorResponse.Errors = new List<string> { "Email address not verified by provider. Please verify your email and try again." };
            return errorResponse;
        }

        // One connection serves the whole exchange and is handed to the helper methods, which
        // stage entities and save on it; it is disposed when the method returns.
        await using var conn = _serverDataConnectionManager.GetConnection(nameof(ExchangeAuth0TokenAsync));

        // Step A: Check if external identity already exists
        UserExternalIdentity? existingIdentity = await conn.GetExternalIdentityAsync("auth0", subject);
        // The lookup is by provider "auth0" plus subject, so an existing link logs in even if the
        // token's email no longer matches the account.
        if (existingIdentity != null)
        {
            return await HandleExistingIdentityAsync(conn, existingIdentity, machineId, signature);
        }

        // Step B: Check if user with this email exists
        if (!string.IsNullOrEmpty(email))
        {
            // Matching goes through the user manager by email only, and a match never links
            // automatically.
            CommonUser? existingUser = _userManager.GetUserByEmailAddress(email);
            if (existingUser != null)
            {
                // Store pending linking state instead of auto-linking.
                // Explicit user consent is required before creating the external identity link.
                var pendingState = new PendingLinkState
                {
                    Id = Guid.NewGuid(),
                    Subject = subject,
                    Email = email,
                    Connection = connection,
                    EmailVerified = emailVerified,
                    AuthTime = DateTime.UtcNow,
                    TargetUserId = existingUser.Id
                };

                // Without a cache the state is discarded, though its id is still returned below.
                if (_sessionCache != null)
                {
                    await _sessionCache.SetPendingLinkStateAsync(pendingState);
                }

                // Status is Error with LinkingRequired set, so callers must check FailureReason to
                // tell this apart from a real failure; no authentication token is issued.
                AuthenticationResponse linkingResponse = new AuthenticationResponse();
                linkingResponse.Status = ResponseStatus.Error;
                linkingResponse.FailureReason = LoginFailureReason.ExternalAuthLinkingRequired;
                linkingResponse.LinkingRequired = true;
                linkingResponse.PendingLinkStateId = pendingState.Id;
                linkingResponse.PendingLinkEmail = email;
                return linkingResponse;
            }
        }

        // Step C: Create new user (passwordless)
        return await CreateNewSocialUserAsync(conn, subject, email, emailVerified, connection, firstName, lastName, machineId, signature);
    }

    /// <summary>
    /// Connection comes from the stored value, or is parsed from the subject for rows saved without
    /// one; a user with no identities gets a successful empty list.
    /// </summary>
    public async Task<GenericResponse<List<ExternalIdentityInfo>>> GetExternalIdentitiesAsync(Guid userId)
    {
        await using var conn = _serverDataConnectionManager.GetConnection(nameof(GetExternalIdentitiesAsync));
        List<UserExternalIdentity> identities = await conn.GetExternalIdentitiesByUserIdAsync(userId);
        List<ExternalIdentityInfo> infos = identities.Select(i => new ExternalIdentityInfo
        {
            Id = i.Id,
            Connection = !string.IsNullOrEmpty(i.Connection) ? i.Connection : ParseConnectionFromSubject(i.Subject),
            Email = i.EmailAtLinkTime,
            CreatedDateTime = i.CreationDateTime,
            LastUsedDateTime = i.LastUsedDateTime
        }).ToList();

        return GenericResponse<List<ExternalIdentityInfo>>.CreateSuccess(infos);
    }

    /// <summary>
    /// The identity must exist and belong to userId, and the two failures return distinct messages.
    /// </summary>
    public async Task<BasicResponse> DeleteExternalIdentityAsync(Guid identityId, Guid userId)
    {
        await using var conn = _serverDataConnectionManager.GetConnection(nameof(DeleteExternalIdentityAsync));

        UserExternalIdentity? identity = await conn.GetAsync<UserExternalIdentity>(identityId);
        if (identity == null)
        {
            return Response<BasicResponse>.CreateError(new[] { "External identity not found." });
        }

        if (identity.UserId != userId)
        {
            return Response<BasicResponse>.CreateError(new[] { "External identity does not belong to this user." });
        }

        // Guard: cannot remove the last external identity if account has no password
        int identityCount = await conn.CountExternalIdentitiesByUserIdAsync(userId);

        // The count includes the identity being removed, so a value of 1 or less means the delete
        // would leave the user with no external identity.
        if (identityCount <= 1)
        {
            CommonUser? user = _userManager.GetUserById(userId);
            if (user != null && !user.HasPassword)
            {
                return Response<BasicResponse>.CreateError(new[] { "Set a password before unlinking your last social account." });
            }
        }

        conn.Delete(identity);
        await conn.SaveChangesAsync();

        logger.Info(LogMessage.Create($"Unlinked external identity {identityId} (connection: {identity.Connection}) from user {userId}"));
        return BasicResponse.CreateSuccess();
    }

    /// <summary>
    /// Redeems a pending link created by ExchangeAuth0TokenAsync. The state is removed from the
    /// cache before the owner and age checks run. Any attempt therefore consumes it, and after a
    /// failed check the user must do a new social login.
    /// </summary>
    public async Task<BasicResponse> LinkExternalIdentityAsync(Guid pendingLinkStateId, Guid userId)
    {
        if (_sessionCache == null)
        {
            return Response<BasicResponse>.CreateError(new[] { "Session cache is not available." });
        }

        PendingLinkState? state = await _sessionCache.GetPendingLinkStateAsync(pendingLinkStateId);
        if (state == null)
        {
            return Response<BasicResponse>.CreateError(new[] { "Linking state not found or expired. Please try the social login again." });
        }

        // Remove state immediately to prevent replay attacks
        await _sessionCache.RemovePendingLinkStateAsync(pendingLinkStateId);

        // Stops one signed-in user from redeeming a pending state created for another account.
        if (state.TargetUserId != userId)
        {
            return Response<BasicResponse>.CreateError(new[] { "This linking request is for a different account." });
        }

        TimeSpan elapsed = DateTime.UtcNow - state.AuthTime;
        // Example: an AuthTime 12 minutes ago gives TotalMinutes 12, which is over 10, so the
        // request fails; exactly 10 minutes still passes.
        if (elapsed.TotalMinutes > 10)
        {
            return Response<BasicResponse>.CreateError(new[] { "Linking state expired. Please try the social login again." });
        }

        // Delegates with the values captured at token exchange, so no fresh token data is
        // involved.
        return await LinkExternalIdentityAsync(state.Subject, state.Email, state.EmailVerified, state.Connection, userId);
    }

    /// <summary>
    /// Repeating a link for the same user is a no-op: an existing link to userId returns success
    /// without changes, while a link to anyone else is an error.
    /// </summary>
    public async Task<BasicResponse> LinkExternalIdentityAsync(string subject, string email, bool emailVerified, string connection, Guid userId)
    {
        await using var conn = _serverDataConnectionManager.GetConnection(nameof(LinkExternalIdentityAsync));

        // Check if this external identity is already linked to another user
        UserExternalIdentity? existing = await conn.GetExternalIdentityAsync("auth0", subject);
        if (existing != null)
        {
            if (existing.UserId == userId)
            {
                return BasicResponse.CreateSuccess(); // Already linked to this user
            }
            return Response<BasicResponse>.CreateError(new[] { "This external account is already linked to a different user." });
        }

        UserExternalIdentity identity = new UserExternalIdentity
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            Provider = "auth0",
            Subject = subject,
            EmailAtLinkTime = email,
            EmailVerifiedAtLinkTime = emailVerified,
            Connection = connection,
            CreationDateTime = DateTime.UtcNow,
            LastUsedDateTime = DateTime.UtcNow
        };

        await conn.InsertAsync(identity);

        // Handle race condition: another request may insert this identity concurrently
        try
        {
            await conn.SaveChangesAsync();
        }
        catch (DbUpdateException)
        {
            // Unique constraint violation — identity was inserted concurrently between our
            // existence check and save. Fetch the winner and return appropriate response.
            UserExternalIdentity? concurrent = await conn.GetExternalIdentityAsync("auth0", subject);
            // A null re-read also falls through to the different-user error.
            if (concurrent != null && concurrent.UserId == userId)
            {
                return BasicResponse.CreateSuccess(); // Already linked to this user (by concurrent request)
            }
            return Response<BasicResponse>.CreateError(new[] { "This external account is already linked to a different user." });
        }

        logger.Info(LogMessage.Create($"Linked Auth0 identity {subject} to user {userId}"));
        return BasicResponse.CreateSuccess();
    }

    /// <summary>
    /// Shared by the direct existing-identity path and the race fallback in
    /// CreateNewSocialUserAsync. Missing and disabled users get the same message. The LastUsed
    /// update and the new authentication token are saved together, and the login bookkeeping and
    /// account info follow only after that save.
    /// </summary>
    private async Task<AuthenticationResponse> HandleExistingIdentityAsync(ServerDataConnection conn, UserExternalIdentity identity, Guid machineId, string? signature = null)
    {
        CommonUser? user = _userManager.GetUserById(identity.UserId);
        if (user == null || !user.IsEnabled)
        {
            AuthenticationResponse errorResponse = new AuthenticationResponse();
            errorResponse.Status = ResponseStatus.Error;
            errorResponse.Errors = new List<string> { "Account not found or disabled." };
            return errorResponse;
        }

        // Update last used
        identity.LastUsedDateTime = DateTime.UtcNow;
        conn.Update(identity);

        AuthenticationToken authenticationToken = new AuthenticationToken
        {
            Id = Guid.NewGuid(),
            MachineId = machineId,
            UserId = user.Id,
            CreationDateTime = DateTime.UtcNow,
            LastUsedDateTime = DateTime.UtcNow
        };
        await conn.InsertAsync(authenticationToken);
        await conn.SaveChangesAsync();

        _userManager.HandleSuccessfulLogin(user.Id);

        // signature takes precedence; the machine id string is used only when no signature was
        // given.
        GenericResponse<FullAccountInfo> fullAccountInfo = _userManager.GetFullAccountInfo(user.Id, signature ?? machineId.ToString());

        AuthenticationResponse response = new AuthenticationResponse();
        response.Status = ResponseStatus.Success;
        response.AuthenticationTokenId = authenticationToken.Id;
        response.AccountInfo = fullAccountInfo.Item;
        return response;
    }

    /// <summary>
    /// Used both for incoming tokens and for stored identities lacking a Connection; null or empty
    /// input returns null.
    /// </summary>
    private static string? ParseConnectionFromSubject(string? subject)
    {
        if (string.IsNullOrEmpty(subject))
        {
            return null;
        }

        // Auth0 sub formats:
        // "auth0|user_id" -> "auth0"
        // "google-oauth2|id" -> "google-oauth2"
        // "twitter|id" -> "twitter"
        // "oauth2|{connection}|{id}" -> "{connection}"
        string[] parts = subject.Split('|');
        // Example: "oauth2|corp|42" splits into three parts led by "oauth2", so "corp" is
        // returned.
        if (parts.Length >= 3 && parts[0] == "oauth2")
        {
            return parts[1];
        }

        // Example: "twitter|42" gives two parts and returns "twitter"; an "oauth2|x" subject with
        // only two parts also lands here and returns "oauth2".
        if (parts.Length >= 2)
        {
            return parts[0];
        }

        // A subject without any '|' splits into a single part, so it yields no connection.
        return null;
    }

    /// <summary>
    /// Creates the account through the user manager without using conn, then re-reads the user by
    /// email to get its id. It stages the identity link and authentication token on conn and saves
    /// them together. If that save throws DbUpdateException, the new account is deleted and the
    /// caller is logged in through whichever identity won, or gets a conflict error.
    /// </summary>
    private async Task<AuthenticationResponse> CreateNewSocialUserAsync(
        ServerDataConnection conn, string subject, string? email, bool emailVerified,
        string? connection, string firstName, string lastName, Guid machineId, string? signature = null)
    {
        // Reached only when no identity and no account match, and without an email there is
        // nothing to create the account under.
        if (string.IsNullOrEmpty(email))
        {
            AuthenticationResponse errorResponse = new AuthenticationResponse();
            errorResponse.Status = ResponseStatus.Error;
            errorResponse.Errors = new List<string> { "Email address is required to create an account." };
            return errorResponse;
        }

        // Use the passwordless account creation method on UserManager to preserve all validations
        // (email, firstName, lastName, subscription terms, global settings, etc.)
        StringResponse createResponse = await _userManager.CreateExternalAccountAsync(email!, firstName, lastName, emailVerified);

        // Errors from the user manager's validations are passed back unchanged. The
        // null-coalescing only keeps string.Join from throwing on a null list.
        if (createResponse.HasErrors())
        {
            logger.Error(LogMessage.Create($"Failed to create account for Auth0 user {subject}: {string.Join(", ", createResponse.Errors ?? new List<string>())}"));
            AuthenticationResponse errorResponse = new AuthenticationResponse();
            errorResponse.Status = ResponseStatus.Error;
            errorResponse.Errors = createResponse.Errors;
            return errorResponse;
        }

        // Look up the created user to create the external identity link
        CommonUser? newUser = _userManager.GetUserByEmailAddress(email!);
        // The id comes from a fresh lookup by email; the value of the creation response is not
        // read.
        if (newUser == null)
        {
            AuthenticationResponse errorResponse = new AuthenticationResponse();
            errorResponse.Status = ResponseStatus.Error;
            errorResponse.Errors = new List<string> { "Account creation succeeded but user not found." };
            return errorResponse;
        }

        // Create external identity link (store Connection)
        UserExternalIdentity externalIdentity = new UserExternalIdentity
        {
            Id = Guid.NewGuid(),
            UserId = newUser.Id,
            Provider = "auth0",
            Subject = subject,
            EmailAtLinkTime = email!,
            EmailVerifiedAtLinkTime = emailVerified,
            Connection = connection,
            CreationDateTime = DateTime.UtcNow,
            LastUsedDateTime = DateTime.UtcNow
        };
        await conn.InsertAsync(externalIdentity);

        AuthenticationToken authenticationToken = new AuthenticationToken
        {
            Id = Guid.NewGuid(),
            MachineId = machineId,
            UserId = newUser.Id,
            CreationDateTime = DateTime.UtcNow,
            LastUsedDateTime = DateTime.UtcNow
        };
        await conn.InsertAsync(authenticationToken);

        // Handle race condition: another request may create the same external identity concurrently
        try
        {
            await conn.SaveChangesAsync();
        }
        catch (DbUpdateException)
        {
            // Race condition detected: another concurrent request created the same external identity.
            // Fetch the winner's user and return their response instead.
            // Also clean up the orphaned user we just created.
            try
            {
                // A failed cleanup is only logged, so the caller still gets the winner's login or
                // the conflict error.
                await _userManager.DeleteAccountAsync(newUser.Id);
            }
            catch (Exception cleanupEx)
            {
                logger.Error(LogMessage.Create($"Failed to clean up orphaned user {newUser.Id}: {cleanupEx.Message}"));
            }

            UserExternalIdentity? existingIdentity = await conn.GetExternalIdentityAsync("auth0", subject);
            if (existingIdentity != null)
            {
                // The concurrent winner is logged in on the same connection, and IsNewUser is not
                // set on this path.
                return await HandleExistingIdentityAsync(conn, existingIdentity, machineId, signature);
            }
            AuthenticationResponse errorResponse = new AuthenticationResponse();
            errorResponse.Status = ResponseStatus.Error;
            errorResponse.Errors = new List<string> { "Account creation conflict. Please try again." };
            return errorResponse;
        }

        // Reached only after the identity link and the token have both been saved.
        _userManager.HandleSuccessfulLogin(newUser.Id);

        GenericResponse<FullAccountInfo> fullAccountInfo = _userManager.GetFullAccountInfo(newUser.Id, signature ?? machineId.ToString());

        AuthenticationResponse response = new AuthenticationResponse();
        response.Status = ResponseStatus.Success;
        response.AuthenticationTokenId = authenticationToken.Id;
        response.AccountInfo = fullAccountInfo.Item;
        // Set only here, so callers can tell a freshly created account from a login through an
        // existing link.
        response.IsNewUser = true;
        return response;
    }
}
