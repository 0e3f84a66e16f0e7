/*
 * Serves a cloud client's server-side requests. It covers session start, brain access lists and
 * listing, sync-point paging, password reset, thumbnails, attachments, Google Calendar linking,
 * diagnostic bundles and App Store receipt handling. Most brain-facing methods follow one pattern:
 * first a short-lived ServerDataConnection checks rights through
 * ServerLogicHelper.DoesUserHaveBrainAccessAsync and is disposed, then a BrainDataConnection built
 * from an AccessContext reads the brain's own content. Purchases flow from
 * HandleThirdPartyPurchases or ClaimThirdPartyPurchase through ValidateAppleReceiptAsync and
 * PostToAppleVerifyAsync. They then go to ProcessReceiptPurchasesAsync, which resolves each
 * purchase's owner with ResolvePurchaseOwnerAsync and ResolveAttribution before calling the sales
 * API and the event bus. Several public methods simply forward to the helper or another service.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ICSharpCode.SharpZipLib.Zip;
using WelreLio.Cloud.Core.Diagnostics;
using WelreLio.Cloud.Core.Model;
using WelreLio.Core.Model.Api;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.DataExchange;
using WelreLio.Core.Diagnostics;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.OffscreenStage;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using WelreLio.Core.Model;

namespace WelreLio.Cloud.Core.Data
{
    /// <summary>
    /// Holds only readonly injected services plus static members, so concurrent calls share no
    /// per-request state inside this class; anything stateful lives in the connections, caches and
    /// connectors it calls.
    /// </summary>
    public class ServerLogic
    {
        /// <summary>
        /// Static, so every instance writes to the same named logger; the structured "event=..."
        /// messages further down are emitted through it.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Cloud.Core.Data.ServerLogic");

        private const bool SKIP_AUTHORIZATION_OF_TRIVIAL_OPERATIONS = true;

        /// <summary>
        /// Server connections here serve server-wide records such as tokens, brains, access
        /// entries, verification codes and OAuth grants, while brain connections serve a brain's
        /// own content such as settings, sync points and attachments.
        /// </summary>
        private readonly IBrainDataConnectionManager brainDataConnectionManager;
        private readonly IServerDataConnectionManager serverDataConnectionManager;
        private readonly ICoreBlobStore coreBlobStore;
        private readonly IServerBlobStore serverBlobStore;
        private readonly BrainLogic brainLogic;
        private readonly IUserSessionCache userSessionCache;
        private readonly BrainThumbnailGenerator brainThumbnailGenerator;
        private readonly CoreFilePathResolver coreFilePathResolver;
        private readonly OAuth2HelperFactory oAuth2HelperFactory;
        private readonly IGoogleCalendarSyncManager googleCalendarSyncManager;
        private readonly MailManager mailManager;
        private readonly SyncLogic syncLogic;
        private readonly IDiagnosticReportProcessor diagnosticReportProcessor;
        private readonly IShortUrlManager shortUrlManager;
        private readonly IUserManager userManager;
        private readonly CloudConfiguration cloudConfiguration;
        private readonly WelreLio.Core.EventBus eventBus;
        private readonly GeolocationService geolocationService;
        private readonly ServerLogicHelper _serverLogicHelper;
        private readonly SalesApiConnector _salesApiConnector;
        private readonly IDictionaryProvider _dictionaryProvider;

        /// <summary>
        /// Each dependency is stored as given with no null checks, so a missing service only
        /// surfaces when the first method that uses it runs.
        /// </summary>
        public ServerLogic(IBrainDataConnectionManager brainDataConnectionManager,
            IServerDataConnectionManager serverDataConnectionManager, ICoreBlobStore coreBlobStore, IServerBlobStore serverBlobStore,
            BrainLogic brainLogic, IUserSessionCache userSessionCache, BrainThumbnailGenerator brainThumbnailGenerator,
            CoreFilePathResolver coreFilePathResolver, OAuth2HelperFactory oAuth2HelperFactory,
            IGoogleCalendarSyncManager googleCalendarSyncManager, MailManager mailManager, SyncLogic syncLogic, IDiagnosticReportProcessor diagnosticReportProcessor,
            IShortUrlManager shortUrlManager, IUserManager userManager, CloudConfiguration cloudConfiguration, WelreLio.Core.EventBus eventBus, GeolocationService geolocationService,
            ServerLogicHelper serverLogicHelper, SalesApiConnector salesApiConnector,
            IDictionaryProvider dictionaryProvider
        )
        {
            this.brainDataConnectionManager = brainDataConnectionManager;
            this.serverDataConnectionManager = serverDataConnectionManager;
            this.coreBlobStore = coreBlobStore;
            this.serverBlobStore = serverBlobStore;
            this.brainLogic = brainLogic;
            this.userSessionCache = userSessionCache;
            this.brainThumbnailGenerator = brainThumbnailGenerator;
            this.coreFilePathResolver = coreFilePathResolver;
            this.oAuth2HelperFactory = oAuth2HelperFactory;
            this.googleCalendarSyncManager = googleCalendarSyncManager;
            this.mailManager = mailManager;
            this.syncLogic = syncLogic;
            this.diagnosticReportProcessor = diagnosticReportProcessor;
            this.shortUrlManager = shortUrlManager;
            this.userManager = userManager;
            this.cloudConfiguration = cloudConfiguration;
            this.eventBus = eventBus;
            this.geolocationService = geolocationService;
            _serverLogicHelper = serverLogicHelper;
            _salesApiConnector = salesApiConnector;
            _dictionaryProvider = dictionaryProvider;
        }

        /// <summary>
        /// Both the token lookup and the user lookup fail with the same generic "Error" message, so
        /// a caller cannot tell which check rejected it. On success the returned session id refers
        /// to a session already stored in the cache.
        /// </summary>
        public async Task<NewSessionResponse> StartNewSessionAsync(Guid authenticationTokenId, IPAddress ipAddress,
            Guid machineId)
        {
            AuthenticationToken authenticationToken;
            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("StartNewSessionAsync"))
            {
                authenticationToken = await conn.GetAsync<AuthenticationToken>(authenticationTokenId);
                // A missing token and a token issued to another machine are rejected identically;
                // the machine id must match the one recorded on the token exactly.
                if (authenticationToken == null || authenticationToken.MachineId != machineId)
                {
                    return Response<NewSessionResponse>.CreateError(ResponseStatus.Error, "Error");
                }

                // The token's last-used time is saved before the user is loaded, so it is updated
                // even when the user lookup below then fails.
                authenticationToken.LastUsedDateTime = DateTime.UtcNow;
                conn.Update(authenticationToken);
                await conn.SaveChangesAsync();
            }

            // Runs after the server connection is disposed, so the user lookup is not part of the
            // token update's save.
            CommonUser userResult = await userManager.GetUserByIdAsync(authenticationToken.UserId);
            if (userResult == null)
            {
                return Response<NewSessionResponse>.CreateError(ResponseStatus.Error, "Error");
            }

            // The IP is kept as its string form; a null ipAddress would throw here before any
            // session is created.
            UserSession userSession = UserSession.NewLogicSession(ipAddress.ToString());
            userSession.UserId = userResult.Id;
            userSession.AccountType = userResult.AccountType;
            // Seeding happens before the session is put in the cache, and it needs UserId to be
            // set, which the line above guarantees.
            await SeedRecentIpAddressesAsync(userSession);
            await userSessionCache.SetSessionAsync(userSession, true);
            return new NewSessionResponse { Status = ResponseStatus.Success, SessionId = userSession.Id };
        }

        /// <summary>
        /// Copies up to three distinct IP addresses from the same user's other sessions into the
        /// new one, visiting the most recently active sessions first. For example, if session A
        /// (newest) knows [ip1, ip2] and session B knows [ip2, ip3, ip4], an initially empty list
        /// ends as [ip1, ip2, ip3]. Any failure is logged as a warning and swallowed, so session
        /// creation never fails because of seeding.
        /// </summary>
        private async Task SeedRecentIpAddressesAsync(UserSession newSession)
        {
            try
            {
                IEnumerable<UserSession> otherSessions = (await userSessionCache.GetSessionsForUserAsync(newSession.UserId!.Value))
                    .OrderByDescending(s => s.LastActivity);

                foreach (UserSession sibling in otherSessions)
                {
                    foreach (string ip in sibling.GetKnownIpAddresses())
                    {
                        // The cap is tested before each add, so the list never passes three
                        // entries here, and a list that already holds three returns at once.
                        if (newSession.RecentIpAddresses.Count >= 3)
                        {
                            return;
                        }

                        // Skips addresses already present, so an IP known to several sessions is
                        // counted once.
                        if (!newSession.RecentIpAddresses.Contains(ip))
                        {
                            newSession.RecentIpAddresses.Add(ip);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Failed to seed recent IP addresses for new session: {ex}"));
            }
        }

        public Task<GenericResponse<bool>> DoesBrainExistAsync(Guid brainId)
        {
            return _serverLogicHelper.DoesBrainExistAsync(brainId);
        }

        /// <summary>
        /// Reader access is checked against the same user id that is later used to look up the
        /// organization. The check's connection is disposed before the helper builds the response.
        /// </summary>
        public async Task<BrainAccessResponse> GetBrainAccessAsync(Guid brainId, Guid userIdToFindOrganizationFrom, Version appVersion)
        {
            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("GetBrainAccessAsync"))
            {
                if (!await _serverLogicHelper.DoesUserHaveBrainAccessAsync(conn, userIdToFindOrganizationFrom, AccessType.Reader,
                    brainId))
                {
                    return Response<BrainAccessResponse>.CreateUnauthorizedError();
                }
            }

            BrainAccessResponse response = await _serverLogicHelper.GetBrainAccessAsync(brainId, userIdToFindOrganizationFrom, appVersion);
            if (response.IsSuccess())
            {
                // The public short URL is attached only to successful responses, so error
                // responses never trigger a short-URL lookup.
                string shortUrl = await shortUrlManager.GetShortUrlAsync(brainId, userIdToFindOrganizationFrom, null, default);
                response.PublicUrl = shortUrl;
            }

            return response;
        }

        public Task<GenericResponse<bool>> UpdateBrainAccessAsync(Guid brainId, Guid userId,
            BrainVisibility brainVisibility, List<BrainAccessor> brainAccessors)
        {
            return _serverLogicHelper.UpdateBrainAccessAsync(brainId, userId, brainVisibility, brainAccessors);
        }

        /// <summary>
        /// Reads the brain, its calendar association and the OAuth grant in one connection, then
        /// asks Google for the account email and calendar name after that connection is closed. A
        /// brain with no association id yields IsAssociated = false without any external call.
        /// </summary>
        public async Task<CalendarSyncInfoResponse> GetCalendarSyncInfoAsync(Guid brainId)
        {
            GoogleCalendarAssociation? calendarAssociation = null;
            OAuth2Authorization? auth = null;

            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("GetCalendarSyncInfoAsync"))
            {
                ServerBrain brain = await conn.GetAsync<ServerBrain>(brainId);
                if (brain.GoogleCalendarAssociationId.HasValue)
                {
                    calendarAssociation = await conn.GetAsync<GoogleCalendarAssociation>(brain.GoogleCalendarAssociationId.Value);
                    auth = await conn.GetAsync<OAuth2Authorization>(calendarAssociation.OAuth2AuthorizationId);
                }
            }

            if (calendarAssociation != null)
            {
                IOAuth2Helper helper = oAuth2HelperFactory.Get(OAuth2ProviderType.Google);
                // auth is set in the same branch as calendarAssociation, so once the association
                // is non-null the null-forgiving operator holds.
                string emailAddress = await helper.GetUserInfoAsync(auth!);
                string calendarName = await googleCalendarSyncManager.GetCalendarNameAsync(auth!, calendarAssociation.CalendarId);

                return new CalendarSyncInfoResponse
                {
                    IsAssociated = true,
                    EmailAddress = emailAddress,
                    CalendarName = calendarName,
                    CalendarId = calendarAssociation.CalendarId
                };
            }

            return new CalendarSyncInfoResponse { IsAssociated = false };
        }

        /// <summary>
        /// Only the existence and Admin checks run before returning. The deletion itself runs on
        /// the thread pool, so a success response means deletion was started, not finished, and
        /// later failures appear only in the log.
        /// </summary>
        public async Task<BasicResponse> BeginDeleteBrainIfAuthorizedAsync(Guid brainId, Guid userId)
        {
            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("BeginDeleteBrainIfAuthorizedAsync"))
            {
                ServerBrain? brainToDelete = await conn.GetAsync<ServerBrain>(brainId);
                if (brainToDelete == null)
                {
                    return Response<BasicResponse>.CreateError("Brain not found");
                }

                if (!await _serverLogicHelper.DoesUserHaveBrainAccessAsync(conn, userId, AccessType.Admin, brainId))
                {
                    return Response<BasicResponse>.CreateUnauthorizedError();
                }
            }

            // The background task is not awaited. Its own try/catch logs anything DeleteBrainAsync
            // throws, and the task is also handed to EnableExceptionLogging under this method's
            // label.
            WelreLio.Sys.Extensions.EnableExceptionLogging(
                Task.Run(async () =>
                {
                    try
                    {
                        await DeleteBrainAsync(brainId);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(LogMessage.Create($"Exception caught trying to delete Brain {brainId}: {ex}"));
                    }
                }),
                "ServerLogic.BeginDeleteBrainIfAuthorizedAsync");

            return BasicResponse.CreateSuccess();
        }

        public Task DeleteBrainAsync(Guid brainId)
        {
            // Always passes Guid.Empty as the helper's second id argument.
            return _serverLogicHelper.DeleteBrainAsync(brainId, Guid.Empty);
        }

        public Task SetBrainStateAsync(Guid brainId, BrainState brainState, string brainStateContext)
        {
            // Like DeleteBrainAsync, always passes Guid.Empty as the helper's second id argument.
            return _serverLogicHelper.SetBrainStateAsync(brainId, Guid.Empty, brainState, brainStateContext);
        }

        /// <summary>
        /// Runs synchronously and returns (id, display name) pairs for the users sharing the
        /// caller's organization id.
        /// </summary>
        public GenericResponse<List<Tuple<Guid, string>>> GetOrganizationUsers(Guid userId)
        {
            CommonUser currentUser = userManager.GetUserById(userId);
            List<CommonUser> organizationUsers = userManager.GetUsersByOrganizationId(currentUser.OrganizationId);
            List<Tuple<Guid, string>> results = new List<Tuple<Guid, string>>();
            foreach (CommonUser organizationUser in organizationUsers)
            {
                // String concatenation turns a null part into an empty string, so FirstName "Ann"
                // with a null LastName gives "Ann " with a trailing space.
                results.Add(new Tuple<Guid, string>(organizationUser.Id,
                    organizationUser.FirstName + " " + organizationUser.LastName));
            }

            return GenericResponse<List<Tuple<Guid, string>>>.CreateSuccess(results);
        }
        /// <summary>
        /// Applies adds, removes and modifications in that order and saves them with one
        /// SaveChangesAsync. The existing entries are read once before the inserts, so removals and
        /// modifications can only target entries that existed when the call began. An accessor
        /// added and modified in the same call is not found, and adds are not checked against
        /// existing entries.
        /// </summary>
        public async Task<BasicResponse> UpdateBrainAccessEntriesAsync(Guid brainId, List<Tuple<Guid, AccessType>> itemsToAdd,
            List<Guid> itemsToRemove, List<Tuple<Guid, AccessType>> itemsToModify, Guid userId)
        {
            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("UpdateBrainAccessEntriesAsync"))
            {
                if (!await _serverLogicHelper.DoesUserHaveBrainAccessAsync(conn, userId, AccessType.Admin, brainId))
                {
                    return Response<BasicResponse>.CreateUnauthorizedError();
                }

                List<ServerBrainAccessEntry> existingEntries = await conn.GetBrainAccessEntriesForBrainAsync(brainId);
                foreach (Tuple<Guid, AccessType> newItem in itemsToAdd)
                {
                    await conn.InsertAsync(new ServerBrainAccessEntry(brainId, newItem.Item1, newItem.Item2));
                }

                foreach (Guid item in itemsToRemove)
                {
                    // Single throws when the accessor has no entry or more than one. The exception
                    // leaves the method before SaveChangesAsync runs, so the queued deletes and
                    // updates of this batch are not saved.
                    conn.Delete(existingEntries.Single(e => e.AccessorId == item));
                }

                foreach (Tuple<Guid, AccessType> item in itemsToModify)
                {
                    // Same Single rule as for removals; modifying an accessor that has no
                    // pre-existing entry aborts the batch.
                    ServerBrainAccessEntry existingEntry = existingEntries.Single(e => e.AccessorId == item.Item1);
                    existingEntry.AccessType = item.Item2;
                    conn.Update(existingEntry);
                }

                await conn.SaveChangesAsync();
            }

            return BasicResponse.CreateSuccess();
        }

        /// <summary>
        /// Gathers access entries for the user and every group the user belongs to, keeps the
        /// strongest access per brain, loads those brains and keeps only the Available ones. It
        /// then reads each brain's settings to build BrainInfo. accessTypes is filled from all
        /// entries, so it can name brains that are left out of results because they are not
        /// Available.
        /// </summary>
        public async Task<BrainListResponse> GetBrainsListAsync(Guid userId)
        {
            List<BrainInfo> results = new List<BrainInfo>();
            HashSet<Guid> brainIds = new HashSet<Guid>();
            Dictionary<Guid, AccessType> accessTypes = new Dictionary<Guid, AccessType>();
            List<Guid> accessorsForUser = userManager.GetGroupIdsByUserId(userId);

            List<ServerBrain> availableBrains;
            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("GetBrainsListAsync"))
            {
                // The capacity reserves one slot for the user's own id, which is placed first,
                // ahead of the group ids.
                List<Guid> accessors = new List<Guid>(accessorsForUser.Count + 1) { userId };

                accessors.AddRange(accessorsForUser);
                foreach (ServerBrainAccessEntry accessEntry in await conn.GetBrainAccessEntriesForAccessorsAsync(accessors))
                {
                    // A HashSet, so a brain reached through both the user and a group is fetched
                    // once.
                    brainIds.Add(accessEntry.BrainId);
                    AddAccessType(accessTypes, accessEntry.BrainId, accessEntry.AccessType);
                }

                List<ServerBrain> brainsFound = await conn.GetManyAsync<ServerBrain>(brainIds);
                // Brains in any state other than Available, for example during deletion, are
                // dropped from the list.
                availableBrains = brainsFound.Where(b => b.BrainState == BrainState.Available).ToList();
            }

            if (availableBrains.Count > 0)
            {
                List<Guid> brainIdList = availableBrains.Select(b => b.Id).ToList();

                // Each brain's settings are read through a connection to that brain, so a store that
                // keeps one database per brain answers as well as one holding all brains.
                List<BrainSetting> allBrainSettings = new List<BrainSetting>();
                foreach (Guid brainId in brainIdList)
                {
                    // Opened with Admin rights for the settings read only; the caller's actual
                    // rights are the ones reported in accessTypes.
                    AccessContext accessContext = new AccessContext(userId, userId.ToString(), brainId, brainId.ToString(), AccessType.Admin, true);
                    // A using declaration inside the loop body, so each brain's connection is
                    // disposed at the end of its own iteration before the next one opens.
                    await using BrainDataConnection brainDataConnection = brainDataConnectionManager.GetConnection(accessContext, "GetBrainsListAsync");
                    allBrainSettings.AddRange(await brainDataConnection.GetAllForBrainsAsync<BrainSetting>([brainId]));
                }

                Dictionary<Guid, List<BrainSetting>> brainSettings = allBrainSettings.GroupBy(s => s.BrainId)
                    .ToDictionary(g => g.Key, g => g.ToList());
                foreach (ServerBrain brain in availableBrains)
                {
                    // A brain with no stored settings still gets an entry, built from an empty
                    // list.
                    BrainSettings settingsForBrain = BrainSettings.Build(brainSettings.GetValueOrDefault(brain.Id) ?? [], brain.Id);
                    BrainInfo brainInfo = BrainInfo.FromSettings(brain.Id, settingsForBrain);
                    results.Add(brainInfo);
                }
            }

            return BrainListResponse.CreateSuccess(results, accessTypes);
        }

        /// <summary>
        /// Keeps one access type per brain, preferring the type that comes earlier in
        /// AccessTypeHelper.AccessTypePriority. For example, if the stored type sits at index 2 and
        /// the new one at index 0, the new one replaces it; at equal index the stored type stays. A
        /// type missing from the array gets IndexOf -1 and so outranks every listed type.
        /// </summary>
        private void AddAccessType(Dictionary<Guid, AccessType> accessTypes, Guid brainId, AccessType accessType)
        {
            if (accessTypes.ContainsKey(brainId))
            {
                if (Array.IndexOf(AccessTypeHelper.AccessTypePriority, accessType)
                    < Array.IndexOf(AccessTypeHelper.AccessTypePriority, accessTypes[brainId]))
                {
                    accessTypes[brainId] = accessType;
                }
            }
            else
            {
                accessTypes.Add(brainId, accessType);
            }
        }


        public GenericResponse<String> GetOpenAiApiKey(Guid userId, string ipAddress)
        {
            return GenericResponse<String>.CreateSuccess("invalid");
        }

        public async Task<GenericResponse<bool>> DeleteAccountAsync(Guid userId)
        {
            return await userManager.DeleteAccountAsync(userId);
        }

        public GenericResponse<String> GetFrontEndBaseUrl()
        {
            // Returns the front-end base URL from configuration as-is.
            return GenericResponse<String>.CreateSuccess(cloudConfiguration.FrontEndBaseUrl);
        }

        /// <summary>
        /// Returns at most 100 sync point ids starting at the given start value. A user's own meta
        /// brain skips the server-side brain and access checks entirely. For any other brain, a
        /// brain id with no record yields an empty success list rather than an error. A caller
        /// pages by advancing start until fewer than 100 ids come back.
        /// </summary>
        public async Task<GenericResponse<List<Guid>>> GetSyncPointIdsAsync(Guid brainId, int start, Guid userId)
        {
            if (!UserMetaBrainHelper.IsUserMetaBrainId(brainId, userId))
            {
                // Don't let a user get sync point IDs for a Brain that they don't have access to!
                await using (ServerDataConnection conn =
                             serverDataConnectionManager.GetConnection("GetSyncPointIdsAsync"))
                {
                    ServerBrain? brain = await conn.GetAsync<ServerBrain>(brainId);
                    if (brain == null)
                    {
                        // A missing brain is answered with an empty list, so the client sees "no
                        // sync points" instead of a failure.
                        return GenericResponse<List<Guid>>.CreateSuccess(new List<Guid>());
                    }

                    if (!await _serverLogicHelper.DoesUserHaveBrainAccessAsync(conn, userId, AccessType.Reader, brainId))
                    {
                        return Response<GenericResponse<List<Guid>>>.CreateUnauthorizedError();
                    }
                }
            }

            // The access check above used Reader, but the brain connection is opened with Admin,
            // which the insert of an initial sync point below may need.
            AccessContext accessContext = new AccessContext(userId, "", brainId, "", AccessType.Admin, true);
            BrainDataConnection conn2 =
                brainDataConnectionManager.GetConnection(accessContext, "GetSyncPointIdsAsync");
            await using (conn2)
            {
                const int PAGE_SIZE = 100;
                List<Guid> results = await conn2.GetSyncPointIdsAsync(start, PAGE_SIZE);
                // Only the first page of a meta brain that has no sync points creates the initial
                // one. A later page or an empty regular brain just returns the empty list.
                if (start == 0 && results.Count == 0 && UserMetaBrainHelper.IsUserMetaBrainId(brainId, userId))
                {
                    // First request and no sync points: we should create the initial sync point
                    SyncPoint initialSyncPoint = UserMetaBrainHelper.GetInitialSyncPoint(userId);
                    await conn2.InsertAsync(initialSyncPoint);
                    await conn2.SaveChangesAsync();
                    // The new id is appended to the list already returned, so the caller receives
                    // it on this same request.
                    results.Add(initialSyncPoint.Id);
                }

                return GenericResponse<List<Guid>>.CreateSuccess(results);
            }
        }

        /// <summary>
        /// Runs in a fixed order: parse the code, compare the passwords, look up the code, delete
        /// every authentication token of the user, delete the code and finally set the password.
        /// Each stage uses its own connection. Because tokens are deleted before the code is
        /// consumed, a failure there leaves the code usable for another attempt.
        /// </summary>
        public async Task<BasicResponse> ResetPasswordAsync(String verificationCode, String newPassword, String confirmPassword)
        {
            // A code that is not a valid Guid is rejected before any database access.
            if (!Guid.TryParse(verificationCode, out Guid verificationCodeId))
            {
                return Response<BasicResponse>.CreateError("Malformed verification code");
            }

            // The comparison is ordinal and case-sensitive; two nulls count as matching.
            if (newPassword != confirmPassword)
            {
                return Response<BasicResponse>.CreateError("Passwords do not match");
            }

            VerificationCode? verificationCodeObject;
            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("ResetPasswordAsync"))
            {
                verificationCodeObject = await conn.GetAsync<VerificationCode>(verificationCodeId);
            }

            if (verificationCodeObject == null)
            {
                return Response<BasicResponse>.CreateError("Invalid verification code");
            }

            try
            {
                await using ServerDataConnection conn = serverDataConnectionManager.GetConnection("ResetPasswordAsync");
                // Deleting every authentication token signs the user out of all machines, because
                // StartNewSessionAsync needs a stored token.
                foreach (AuthenticationToken authenticationToken in await conn.GetAuthenticationTokensByUserIdAsync(
                    verificationCodeObject.UserId))
                {
                    conn.Delete(authenticationToken);
                }

                await conn.SaveChangesAsync();
            }
            catch (Exception e)
            {
                // Returns before the verification code is deleted, so the same code can be
                // submitted again.
                return Response<BasicResponse>.CreateError("Error while clearing existing sessions.");
            }

            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("ResetPasswordAsync"))
            {
                // The code is consumed before the password changes, so it cannot be replayed after
                // this point.
                conn.Delete(verificationCodeObject);
                await conn.SaveChangesAsync();
            }

            // Runs last and synchronously, after the sessions are cleared and the code is gone.
            userManager.SetUserPassword(verificationCodeObject.UserId, newPassword);

            return BasicResponse.CreateSuccess();
        }

        /// <summary>
        /// Checks Reader access on a server connection, then renders through the overload below
        /// with a Reader context.
        /// </summary>
        public async Task<BlobReadResponse> GetBrainThumbnailAsync(Guid brainId, Guid userId)
        {
            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("GetBrainThumbnailAsync"))
            {
                if (!await _serverLogicHelper.DoesUserHaveBrainAccessAsync(conn, userId, AccessType.Reader, brainId))
                {
                    return Response<BlobReadResponse>.CreateUnauthorizedError();
                }
            }

            AccessContext accessContext = new AccessContext(userId, "", brainId, "", AccessType.Reader, true);

            return await GetBrainThumbnailAsync(accessContext);
        }

        /// <summary>
        /// Renders a fresh thumbnail on every call rather than reading a stored one. The timestamp
        /// in the response is the generation time, not the brain's modification time.
        /// </summary>
        public async Task<BlobReadResponse> GetBrainThumbnailAsync(AccessContext accessContext)
        {

            MemoryStream ms = new MemoryStream();
            await brainThumbnailGenerator.GenerateBrainThumbnailAsync(accessContext, ms);
            // Rewinds after rendering so the response's reader starts at the first byte; the
            // MemoryStream passes to the response without being disposed here.
            ms.Position = 0;
            return BlobReadResponse.CreateSuccess(ms, DateTime.UtcNow);
        }

        /// <summary>
        /// Deletes files directly in the temp root, without recursing, whose last access time is
        /// more than 12 hours old. For example, at 18:00 UTC the cutoff is 06:00 UTC, so a file
        /// last accessed at 05:59 is removed. Errors on single files are logged and skipped, while
        /// a failure to list the root itself is not caught here.
        /// </summary>
        public void CleanUpOldTempFiles()
        {
            DateTime cutOff = DateTime.UtcNow.AddHours(-12);
            foreach (string directory in Directory.EnumerateFiles(coreFilePathResolver.ResolveTempRoot()))
            {
                try
                {
                    // The variable named directory holds a file path, since EnumerateFiles yields
                    // files only.
                    FileInfo directoryInfo = new FileInfo(directory);
                    if (directoryInfo.LastAccessTimeUtc < cutOff)
                    {
                        File.Delete(directory);
                    }
                }
                catch (Exception e)
                {
                    logger.Warn(LogMessage.Create($"Exception for temp file [{directory}] {e}"));
                }
            }
        }

        /// <summary>
        /// Reports HasChanges = true at once if the client's map of accessor to access type differs
        /// from the server's entries in either direction. Only when both sides match exactly does
        /// it ask SyncLogic whether the brain's content changed. For example, server {A: Reader}
        /// against client {A: Reader, B: Admin} passes the first loop and fails the second on B.
        /// </summary>
        public async Task<GenericResponse<PreSyncStatus>> GetPreSyncStatusAsync(Guid userId, Guid brainId, EntityQuery entityQuery, Dictionary<Guid, AccessType> clientAccessors)
        {
            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("GetPreSyncStatusAsync"))
            {
                List<ServerBrainAccessEntry> existingAccessEntries = await conn.GetBrainAccessEntriesForBrainAsync(brainId);
                foreach (ServerBrainAccessEntry serverAccessEntry in existingAccessEntries)
                {
                    // Catches both a server entry missing on the client and the same accessor with
                    // a different access type.
                    if (!clientAccessors.ContainsKey(serverAccessEntry.AccessorId) || clientAccessors[serverAccessEntry.AccessorId] != serverAccessEntry.AccessType)
                    {
                        return GenericResponse<PreSyncStatus>.CreateSuccess(new() { HasChanges = true });
                    }
                }

                foreach (KeyValuePair<Guid, AccessType> clientAccessor in clientAccessors)
                {
                    // Catches accessors the client still lists that the server no longer has.
                    if (!existingAccessEntries.Any(e => e.AccessorId == clientAccessor.Key))
                    {
                        return GenericResponse<PreSyncStatus>.CreateSuccess(new() { HasChanges = true });
                    }
                }

                // The server connection stays open while SyncLogic runs, because the call sits
                // inside the using block.
                bool brainHasChanges = await syncLogic.GetHasChangesAsync(new AccessContext(userId, "", brainId, "", AccessType.Admin, true), entityQuery);
                return GenericResponse<PreSyncStatus>.CreateSuccess(new() { HasChanges = brainHasChanges });
            }
        }

        /// <summary>
        /// With isActive false the session is removed from the cache and a fixed placeholder is
        /// returned; with isActive true the user manager decides the status from the session.
        /// </summary>
        public async Task<GenericResponse<AccountStatus>> UpdateAccountStatusAsync(UserSession userSession, bool isActive)
        {
            if (isActive == false)
            {
                // No need to check the existing status
                // Just simply remove the session
                await userSessionCache.RemoveSessionAsync(userSession.UserId!.Value, userSession.Id);

                // We don't know what the isExceedingLicense status should be
                // Since the client uses the Http connection when isActive = false, we can only return a placeholder.  It is not used
                return GenericResponse<AccountStatus>.CreateSuccess(new AccountStatus { IsExceedingLicense = false });
            }

            return await userManager.UpdateAccountStatusAsync(userSession);
        }

        /// <summary>
        /// Lists the calendars of each authorized Google grant the user holds. Grants that fail
        /// VerifyAccessAsync are skipped silently, so the result can be shorter than the number of
        /// stored grants. The calls run one grant after another.
        /// </summary>
        public async Task<GenericResponse<List<GoogleCalendarCollection>>> GetGoogleCalendarsAsync(Guid userId)
        {
            List<GoogleCalendarCollection> result = new List<GoogleCalendarCollection>();
            List<OAuth2Authorization> oAuth2Authorizations;
            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("GetGoogleCalendarsAsync"))
            {
                oAuth2Authorizations = (await conn.GetOAuth2AuthorizationsAsync(userId))
                    .Where(a => a.ProviderType == OAuth2ProviderType.Google && a.AuthorizationState == OAuth2AuthorizationState.Authorized).ToList();
            }

            IOAuth2Helper helper = oAuth2HelperFactory.Get(OAuth2ProviderType.Google);
            foreach (OAuth2Authorization oAuth2Authorization in oAuth2Authorizations)
            {
                if (await helper.VerifyAccessAsync(oAuth2Authorization))
                {
                    string emailAddress = await helper.GetUserInfoAsync(oAuth2Authorization);
                    List<GoogleCalendar> calendars = await googleCalendarSyncManager.GetCalendarsAsync(oAuth2Authorization);
                    result.Add(new GoogleCalendarCollection
                    {
                        OAuth2AuthorizationId = oAuth2Authorization.Id,
                        EmailAddress = emailAddress,
                        Calendars = calendars
                    });
                }
            }

            return GenericResponse<List<GoogleCalendarCollection>>.CreateSuccess(result);
        }

        /// <summary>
        /// Loads the user's grants and the brain and checks Admin access in one connection. It then
        /// confirms that the grant belongs to the user and is a Google grant, and that the calendar
        /// id exists under that grant. An existing association for the same brain and calendar is
        /// reused unchanged, keeping the grant id it was created with; otherwise a new one is
        /// inserted. The brain then points at it.
        /// </summary>
        public async Task<BasicResponse> AssociateGoogleCalendarAsync(Guid brainId, Guid userId, Guid oAuth2AuthorizationId, string calendarId)
        {
            List<OAuth2Authorization> oAuth2Authorizations;
            ServerBrain brain;
            bool doesUserHaveBrainAccess;
            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("AssociateGoogleCalendarAsync"))
            {
                oAuth2Authorizations = await conn.GetOAuth2AuthorizationsAsync(userId);
                brain = await conn.GetAsync<ServerBrain>(brainId);
                if (brain == null)
                {
                    return Response<BasicResponse>.CreateError("Brain not found");
                }

                doesUserHaveBrainAccess = await _serverLogicHelper.DoesUserHaveBrainAccessAsync(conn, userId, AccessType.Admin, brainId);
            }

            if (!doesUserHaveBrainAccess)
            {
                return Response<BasicResponse>.CreateUnauthorizedError();
            }

            // Searching only the user's own grants means a grant id belonging to someone else is
            // reported as not found.
            OAuth2Authorization? oAuth2Authorization =
                oAuth2Authorizations.SingleOrDefault(a => a.Id == oAuth2AuthorizationId && a.ProviderType == OAuth2ProviderType.Google);

            if (oAuth2Authorization == null)
            {
                return Response<BasicResponse>.CreateError("OAuth2 Authorization not found");
            }

            // Fetches the grant's calendars from Google, so an unknown or inaccessible calendar id
            // is rejected before anything is written.
            GoogleCalendar? calendar = (await googleCalendarSyncManager.GetCalendarsAsync(oAuth2Authorization)).SingleOrDefault(c => c.Id == calendarId);
            if (calendar == null)
            {
                return Response<BasicResponse>.CreateError("Google Calendar not found");
            }

            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("AssociateGoogleCalendarAsync"))
            {
                GoogleCalendarAssociation? calendarAssociation = await conn.GetGoogleCalendarAssociationAsync(brain.Id, calendarId);
                if (calendarAssociation == null)
                {
                    calendarAssociation = GoogleCalendarAssociation.CreateNew(brain.Id, calendarId, oAuth2AuthorizationId);
                    await conn.InsertAsync(calendarAssociation);
                }

                // The brain entity came from the first, already disposed connection and is saved
                // through this second one with an explicit Update.
                brain.GoogleCalendarAssociationId = calendarAssociation.Id;
                conn.Update(brain);
                await conn.SaveChangesAsync();
                return BasicResponse.CreateSuccess();
            }
        }

        /// <summary>
        /// Only clears the brain's pointer to its calendar association; the association record
        /// itself is left in place. The brain is read in one connection, and the Admin check and
        /// update run in a second.
        /// </summary>
        public async Task<BasicResponse> DisassociateGoogleCalendarAsync(Guid brainId, Guid userId)
        {
            ServerBrain brain;
            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("DisassociateGoogleCalendarAsync"))
            {
                brain = await conn.GetAsync<ServerBrain>(brainId);
                if (brain == null)
                {
                    return Response<BasicResponse>.CreateError("Brain not found");
                }
            }

            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("DisassociateGoogleCalendarAsync"))
            {
                if (!await _serverLogicHelper.DoesUserHaveBrainAccessAsync(conn, userId, AccessType.Admin, brainId))
                {
                    return Response<BasicResponse>.CreateUnauthorizedError();
                }

                brain.GoogleCalendarAssociationId = null;
                conn.Update(brain);
                await conn.SaveChangesAsync();
                return BasicResponse.CreateSuccess();
            }
        }

        /// <summary>
        /// Meta brains skip the access check, as in GetSyncPointIdsAsync. An attachment without a
        /// recorded file modification time falls back to its general modification time and logs a
        /// warning, so the caller always gets a date for an existing attachment.
        /// </summary>
        public async Task<GenericResponse<DateTime>> GetAttachmentFileModificationDateTimeAsync(Guid brainId, Guid attachmentId, Guid userId)
        {
            if (!UserMetaBrainHelper.IsUserMetaBrainId(brainId, userId))
            {
                await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("GetAttachmentFileModificationDateTimeAsync"))
                {
                    if (!await _serverLogicHelper.DoesUserHaveBrainAccessAsync(conn, userId, AccessType.Reader, brainId))
                    {
                        return Response<GenericResponse<DateTime>>.CreateUnauthorizedError();
                    }
                }
            }

            AccessContext accessContext = new AccessContext(userId, "", brainId, "", AccessType.Admin, true);
            BrainDataConnection conn2 = brainDataConnectionManager.GetConnection(accessContext, "GetAttachmentFileModificationDateTimeAsync");
            await using (conn2)
            {
                Attachment? attachment = await conn2.GetAsync<Attachment>(attachmentId);
                if (attachment == null)
                {
                    return Response<GenericResponse<DateTime>>.CreateError(ResponseStatus.NotFound, "Attachment not found");
                }

                if (!attachment.FileModificationDateTime.HasValue)
                {
                    logger.Warn(LogMessage.Create($"Attachment {attachment.Id} has no file modification date - using modification date"));
                    return GenericResponse<DateTime>.CreateSuccess(attachment.ModificationDateTime);
                }

                DateTime fileModificationDateTime = attachment.FileModificationDateTime!.Value;
                return GenericResponse<DateTime>.CreateSuccess(fileModificationDateTime);
            }
        }

        /// <summary>
        /// The attachment metadata is read and its brain connection disposed before the blob is
        /// read. The blob read gets the same Reader context used for the connection.
        /// </summary>
        public async Task<BlobReadResponse> GetAttachmentFileAsync(Guid brainId, Guid attachmentId, Guid userId)
        {
            if (!UserMetaBrainHelper.IsUserMetaBrainId(brainId, userId))
            {
                await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("GetAttachmentFileAsync"))
                {
                    if (!await _serverLogicHelper.DoesUserHaveBrainAccessAsync(conn, userId, AccessType.Reader, brainId))
                    {
                        return Response<BlobReadResponse>.CreateUnauthorizedError();
                    }
                }
            }

            AccessContext accessContext = new AccessContext(userId, "", brainId, "", AccessType.Reader, true);
            BrainDataConnection conn2 = brainDataConnectionManager.GetConnection(accessContext, "GetAttachmentFileAsync");
            Attachment? attachment;
            await using (conn2)
            {
                attachment = await conn2.GetAsync<Attachment>(attachmentId);
            }

            if (attachment == null)
            {
                return Response<BlobReadResponse>.CreateError(ResponseStatus.NotFound, "Attachment not found");
            }

            return await coreBlobStore.ReadAttachmentAsync(accessContext, attachment);
        }

        /// <summary>
        /// Returns the union of two kinds of ids: attachments whose record exists but whose blob is
        /// missing, and requested ids with no record at all. For example, a request for [a, b, c]
        /// where only a and b have records and only a has a blob returns {b, c}. Duplicate ids in
        /// the request collapse in the HashSet.
        /// </summary>
        public async Task<GenericResponse<HashSet<Guid>>> GetMissingFileAttachmentsAsync(Guid brainId, List<Guid> attachmentIds, Guid userId)
        {
            if (!UserMetaBrainHelper.IsUserMetaBrainId(brainId, userId))
            {
                await using (ServerDataConnection accessConn = serverDataConnectionManager.GetConnection("GetMissingFileAttachmentsAsync"))
                {
                    if (!await _serverLogicHelper.DoesUserHaveBrainAccessAsync(accessConn, userId, AccessType.Reader, brainId))
                    {
                        return Response<GenericResponse<HashSet<Guid>>>.CreateUnauthorizedError();
                    }
                }
            }

            HashSet<Guid> results = new HashSet<Guid>();
            AccessContext accessContext = new AccessContext(userId, "", brainId, "", AccessType.Reader, true);
            BrainDataConnection conn = brainDataConnectionManager.GetConnection(accessContext, "GetMissingFileAttachmentsAsync");
            List<Attachment> attachments;
            await using (conn)
            {
                attachments = await conn.GetManyAsync<Attachment>(attachmentIds);
            }

            foreach (Attachment attachment in attachments)
            {
                if (!coreBlobStore.AttachmentExists(accessContext, attachment))
                {
                    results.Add(attachment.Id);
                }
            }

            // Take care of the ones that don't exist on server for some reason
            HashSet<Guid> attachmentIdsFound = attachments.Select(a => a.Id).ToHashSet();
            foreach (Guid attachmentId in attachmentIds)
            {
                if (!attachmentIdsFound.Contains(attachmentId))
                {
                    results.Add(attachmentId);
                }
            }

            return GenericResponse<HashSet<Guid>>.CreateSuccess(results);
        }

        /// <summary>
        /// Only the owning user may remove a grant. The check compares the grant's stored user id
        /// with the caller. The provider-specific helper then performs the revocation; this method
        /// does not delete the stored grant itself.
        /// </summary>
        public async Task<BasicResponse> RemoveExternalAccountAsync(Guid userId, Guid oAuth2AuthorizationId)
        {
            OAuth2Authorization auth;
            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection("RemoveExternalAccountAsync"))
            {
                auth = await conn.GetAsync<OAuth2Authorization>(oAuth2AuthorizationId);
                if (auth.UserId != userId)
                {
                    return Response<BasicResponse>.CreateUnauthorizedError();
                }
            }

            await oAuth2HelperFactory.Get(auth.ProviderType).RevokeAccessAsync(auth);

            return BasicResponse.CreateSuccess();
        }

        /// <summary>
        /// Expects a seekable stream holding a zip archive. The first entry named exactly
        /// DiagnosticReport.json is deserialized with Newtonsoft.Json. The whole bundle is then
        /// stored under the report's id and the report is passed on for processing. Entry names
        /// include any folder path, so a report inside a subfolder does not match.
        /// </summary>
        public async Task<BasicResponse> SubmitDiagnosticBundleAsync(Stream bundleStream)
        {
            DiagnosticReport? diagnosticReport = null;
            // Rewinds first so ZipFile reads the archive from its start whatever the caller's
            // position was.
            bundleStream.Position = 0;
            // IsStreamOwner = false keeps the stream open when the ZipFile is disposed, because
            // the same stream is written to the blob store afterwards.
            using (ZipFile zipFile = new ZipFile(bundleStream) { IsStreamOwner = false })
            {
                foreach (ZipEntry zipEntry in zipFile)
                {
                    if (zipEntry.Name == "DiagnosticReport.json")
                    {
                        await using Stream inputStream = zipFile.GetInputStream(zipEntry);
                        using StreamReader sr = new StreamReader(inputStream);
                        await using JsonTextReader reader = new JsonTextReader(sr);

                        JsonSerializer serializer = new JsonSerializer();
                        diagnosticReport = serializer.Deserialize<DiagnosticReport>(reader);
                        // Stops at the first matching entry; any later entries are not read.
                        break;
                    }
                }
            }

            if (diagnosticReport == null)
            {
                return Response<BasicResponse>.CreateError("Diagnostic report not found in the bundle.");
            }

            // Reading the archive moved the position, so it is reset before the full bundle is
            // stored.
            bundleStream.Position = 0;
            // The bundle is stored before processing, so a processing failure leaves the stored
            // bundle in place.
            await serverBlobStore.WriteDiagnosticBundleAsync(diagnosticReport.Id, bundleStream);

            await diagnosticReportProcessor.ProcessDiagnosticReportAsync(diagnosticReport);

            return BasicResponse.CreateSuccess();
        }

        public Task<AccessType> GetUserAccessTypeForBrainAsync(Guid userId, Guid brainId)
        {
            return _serverLogicHelper.GetUserAccessTypeForBrainAsync(userId, brainId);
        }

        /// <summary>
        /// The production endpoint is used by default, and the sandbox one when useSandbox is true,
        /// as selected in ValidateAppleReceiptAsync.
        /// </summary>
        private const string APPLE_RECEIPT_VALIDATION_URL = "https://buy.itunes.apple.com/verifyReceipt";
        private const string APPLE_RECEIPT_VALIDATION_SANDBOX_URL = "https://sandbox.itunes.apple.com/verifyReceipt";

        /// <summary>
        /// Shared by every call and instance. The per-attempt limit comes from a
        /// CancellationTokenSource, while the client's own default timeout of 100 seconds still
        /// applies above it.
        /// </summary>
        private static readonly HttpClient _appleVerifyHttpClient = new HttpClient();
        private static readonly TimeSpan _appleVerifyTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Three delays allow at most four attempts. The worst case is about 4 × 15 s plus 3.5 s of
        /// waiting, roughly 63.5 s.
        /// </summary>
        private static readonly TimeSpan[] _appleVerifyBackoffs = { TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2) };

        /// <summary>
        /// POSTs the verifyReceipt payload to Apple with a 15s per-attempt timeout and up to 3 retries (500ms, 1s, 2s)
        /// on 5xx/408/HttpRequestException/timeout. Non-transient responses return as-is for downstream classification.
        /// </summary>
        private async Task<(bool IsSuccess, HttpStatusCode StatusCode, string ResponseBody)> PostToAppleVerifyAsync(string validationUrl, string payloadJson)
        {
            // Counts completed attempts and also indexes the next backoff delay.
            int attempt = 0;
            while (true)
            {
                try
                {
                    using CancellationTokenSource cts = new CancellationTokenSource(_appleVerifyTimeout);
                    using StringContent content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
                    using HttpResponseMessage response = await _appleVerifyHttpClient.PostAsync(validationUrl, content, cts.Token);
                    // The body is read before the status is classified, so it is returned with
                    // non-transient responses and discarded when retrying.
                    string responseBody = await response.Content.ReadAsStringAsync();

                    // Example: a 503 on attempts 0, 1 and 2 waits 500 ms, 1 s and 2 s in turn. A
                    // fourth 503 arrives with attempt 3, which is not below 3, so (false, 503,
                    // body) is returned. A 4xx other than 408 returns at once without retrying.
                    if ((response.StatusCode >= HttpStatusCode.InternalServerError || response.StatusCode == HttpStatusCode.RequestTimeout)
                        && attempt < _appleVerifyBackoffs.Length)
                    {
                        logger.Warn(LogMessage.Create($"Apple verifyReceipt returned transient {response.StatusCode}, retrying in {_appleVerifyBackoffs[attempt].TotalMilliseconds}ms (attempt {attempt + 1})"));
                        await Task.Delay(_appleVerifyBackoffs[attempt]);
                    }
                    else
                    {
                        // Returns the body even when the status is not a success, so the caller
                        // can log or report it.
                        return (response.IsSuccessStatusCode, response.StatusCode, responseBody);
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                {
                    // Timeouts from the CancellationTokenSource surface as TaskCanceledException
                    // and follow the same retry schedule as network errors.
                    if (attempt < _appleVerifyBackoffs.Length)
                    {
                        logger.Warn(LogMessage.Create($"Apple verifyReceipt {ex.GetType().Name}: {ex.Message}. Retrying in {_appleVerifyBackoffs[attempt].TotalMilliseconds}ms (attempt {attempt + 1})"));
                        await Task.Delay(_appleVerifyBackoffs[attempt]);
                    }
                    else
                    {
                        logger.Error(LogMessage.Create($"Apple verifyReceipt {ex.GetType().Name} after {attempt + 1} attempts: {ex.Message}"));
                        // Classified at the caller as infra-error (no HTTP status was returned).
                        return (false, 0, ex.Message);
                    }
                }
                // Reached only after a retry delay, since every other path returns.
                attempt++;
            }
        }

        /// <summary>
        /// Needs a signed-in user and supports only iOS; any other OS throws instead of returning
        /// an error response. If production reports a sandbox receipt, the method calls itself once
        /// with useSandbox true. That second call cannot recurse again because its flag is already
        /// set.
        /// </summary>
        public async Task<GenericResponse<bool>> HandleThirdPartyPurchases(UserSession session, OsType osType, string data, bool useSandbox = false)
        {
            if (!session.UserId.HasValue)
            {
                return Response<GenericResponse<bool>>.CreateUnauthorizedError();
            }

            if (osType != OsType.Ios)
            {
                throw new NotImplementedException("Android purchase handling is not implemented yet.");
            }

            (List<ThirdPartyPurchase> purchases, string? error, bool shouldRetryInSandbox) = await ValidateAppleReceiptAsync(data, useSandbox, session.UserId.Value);

            if (shouldRetryInSandbox && !useSandbox)
            {
                // The recursive call repeats the whole validation against the sandbox endpoint
                // with the same receipt data.
                return await HandleThirdPartyPurchases(session, osType, data, true);
            }

            if (error != null)
            {
                return Response<GenericResponse<bool>>.CreateError(error);
            }
            return await ProcessReceiptPurchasesAsync(session, purchases);
        }

        /// <summary>
        /// Claim third party purchases
        /// </summary>
        public async Task<GenericResponse<bool>> ClaimThirdPartyPurchase(UserSession session, OsType osType, string data, bool useSandbox = false)
        {
            // Follows the same checks and sandbox retry as HandleThirdPartyPurchases. In addition,
            // it records the session user as owner of the newest purchase before processing.
            if (session.UserId == null)
            {
                return Response<GenericResponse<bool>>.CreateUnauthorizedError();
            }

            if (osType != OsType.Ios)
            {
                throw new NotImplementedException("Android purchase handling is not implemented yet.");
            }

            (List<ThirdPartyPurchase> purchases, string? error, bool shouldRetryInSandbox) = await ValidateAppleReceiptAsync(data, useSandbox, session.UserId.Value);

            if (shouldRetryInSandbox && !useSandbox)
            {
                return await ClaimThirdPartyPurchase(session, osType, data, true);
            }

            if (error != null)
            {
                return Response<GenericResponse<bool>>.CreateError(error);
            }

            // Record the session user as owner of the most recent purchase
            // so server-side attribution works.
            if (purchases.Count > 0)
            {
                // Picks the purchase with the latest PurchaseDate. OrderByDescending is stable, so
                // among equal dates the first one in receipt order wins.
                ThirdPartyPurchase mostRecent = purchases.OrderByDescending(p => p.PurchaseDate).First();
                if (!string.IsNullOrEmpty(mostRecent.OriginalTransactionId))
                {
                    CommonUser sessionUser = userManager.GetUserById(session.UserId.Value);
                    // Tagged with the source "foreground-claim". A failure is only logged, and
                    // processing of all purchases continues regardless.
                    Response<BasicResponse> ownershipResponse = await _salesApiConnector.SetAppStorePurchaseOwnershipAsync(
                        mostRecent.OriginalTransactionId,
                        sessionUser.EmailAddress,
                        "foreground-claim");
                    if (ownershipResponse.IsSuccess())
                    {
                        logger.Info(LogMessage.Create($"event=iap.claim.recorded oti={mostRecent.OriginalTransactionId} userId={session.UserId} source=foreground-claim"));
                    }
                    else
                    {
                        logger.Error(LogMessage.Create($"event=iap.claim.setOwnership.fail oti={mostRecent.OriginalTransactionId} userId={session.UserId} errors={string.Join(";", ownershipResponse.Errors ?? new List<string>())}"));
                    }
                }
            }

            return await ProcessReceiptPurchasesAsync(session, purchases);
        }

        /// <summary>
        /// Groups purchases by resolved owner and sends each owner's group to the sales API in a
        /// separate call. Purchases with no resolvable owner are dropped with a warning. Only a
        /// failure for the session user's own group turns the result into an error; failures for
        /// other owners are just logged. Each successful group fires a sales-change event that is
        /// not awaited.
        /// </summary>
        private async Task<GenericResponse<bool>> ProcessReceiptPurchasesAsync(UserSession session, List<ThirdPartyPurchase> purchases)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            // An empty receipt counts as success without touching the user manager or sales API.
            if (purchases.Count == 0)
            {
                return GenericResponse<bool>.CreateSuccess(true);
            }

            // Group purchases by their resolved owner.
            CommonUser sessionUser = userManager.GetUserById(session.UserId!.Value);
            Dictionary<Guid, (CommonUser Owner, List<ThirdPartyPurchase> Purchases)> groups = new();

            foreach (ThirdPartyPurchase purchase in purchases)
            {
                // Resolution can call the sales API and write ownership mappings; exceptions from
                // those writes are not caught here and end the whole method.
                CommonUser? owner = await ResolvePurchaseOwnerAsync(purchase, sessionUser);
                if (owner == null)
                {
                    logger.Warn(LogMessage.Create($"event=iap.attribution.unresolved transactionId={purchase.TransactionId} originalTransactionId={purchase.OriginalTransactionId}"));
                    continue;
                }

                if (owner.Id != session.UserId.Value)
                {
                    logger.Info(LogMessage.Create($"event=iap.verify.crossUserAttribution sessionUserId={session.UserId} ownerUserId={owner.Id} transactionId={purchase.TransactionId}"));
                }

                // The tuple is a copy, but its List is shared by reference, so adding to
                // group.purchases below fills the list stored in the dictionary.
                if (!groups.TryGetValue(owner.Id, out (CommonUser owner, List<ThirdPartyPurchase> purchases) group))
                {
                    group = (owner, new List<ThirdPartyPurchase>());
                    groups[owner.Id] = group;
                }
                group.purchases.Add(purchase);
            }

            // Stays a success unless the session user's own group fails below.
            GenericResponse<bool> sessionUserResult = GenericResponse<bool>.CreateSuccess(true);

            foreach ((Guid ownerId, (CommonUser owner, List<ThirdPartyPurchase> ownerPurchases)) in groups)
            {
                Response<BasicResponse> salesApiResponse = await _salesApiConnector.HandleThirdPartyPurchasesAsync(owner.EmailAddress, ownerPurchases);

                if (!salesApiResponse.IsSuccess())
                {
                    logger.Error(LogMessage.Create($"event=iap.salesApi.fail userId={ownerId} purchaseCount={ownerPurchases.Count} errorCount={salesApiResponse.Errors?.Count ?? 0} durationMs={stopwatch.ElapsedMilliseconds}"));
                    // Errors for other owners are logged only, so the session user is not told
                    // about purchases attributed to someone else.
                    if (ownerId == session.UserId!.Value)
                    {
                        sessionUserResult = Response<GenericResponse<bool>>.CreateError(salesApiResponse.Errors);
                    }
                    continue;
                }

                logger.Info(LogMessage.Create($"event=iap.salesApi.success userId={ownerId} purchaseCount={ownerPurchases.Count} durationMs={stopwatch.ElapsedMilliseconds}"));

                // The event is fired per successful owner and not awaited; EnableExceptionLogging
                // receives the task with this label.
                WelreLio.Sys.Extensions.EnableExceptionLogging(
                    eventBus.FireSalesDbChangedAsync(new SalesDbChangedEventArgs(ownerId)),
                    "ServerLogic.HandleThirdPartyPurchases");
            }

            return sessionUserResult;
        }

        /// <summary>
        /// Owner is null when no tier resolved a user. A non-null BackfillSource tells
        /// ResolvePurchaseOwnerAsync to persist the ownership mapping.
        /// </summary>
        internal sealed record AttributionResult(CommonUser? Owner, string? BackfillSource);

        /// <summary>
        /// Resolves the owner of an incoming purchase using a three-tier trust ladder:
        ///   1. Existing ownership mapping for the original transaction id — trusted, no backfill.
        ///   2. Order lookup by the original transaction id — backfilled.
        ///   3. Session user — last resort, backfilled.
        /// When Tier 2 or Tier 3 resolves with a backfill source, the mapping is persisted
        /// via SetAppStorePurchaseOwnershipIfMissingAsync.
        /// </summary>
        internal async Task<CommonUser?> ResolvePurchaseOwnerAsync(ThirdPartyPurchase purchase, CommonUser sessionUser)
        {
            // Tier 1: existing ownership mapping.
            string? mappedEmail = null;
            // Tier 1 is tried only when the purchase has an original transaction id. A lookup
            // exception is logged and treated as "no mapping", so resolution falls through to the
            // next tier instead of failing.
            if (!string.IsNullOrEmpty(purchase.OriginalTransactionId))
            {
                try
                {
                    mappedEmail = await _salesApiConnector.GetUserEmailByOriginalTransactionIdAsync(purchase.OriginalTransactionId);
                }
                catch (Exception ex)
                {
                    logger.Warn(LogMessage.Create($"event=iap.attribution.lookupError tier=mapping originalTransactionId={purchase.OriginalTransactionId} " + ex.Message));
                }
            }

            // Tier 2: order lookup by transaction id (only when no mapping yet).
            string? ordersEmail = null;
            // Tier 2 runs only when Tier 1 produced no email. It passes the original transaction
            // id to the transaction-id lookup, and its exceptions are likewise logged and
            // swallowed.
            if (string.IsNullOrEmpty(mappedEmail) && !string.IsNullOrEmpty(purchase.OriginalTransactionId))
            {
                try
                {
                    ordersEmail = await _salesApiConnector.GetUserEmailByTransactionIdAsync(purchase.OriginalTransactionId);
                }
                catch (Exception ex)
                {
                    logger.Warn(LogMessage.Create($"event=iap.attribution.lookupError tier=ordersAuthCode originalTransactionId={purchase.OriginalTransactionId} " + ex.Message));
                }
            }

            // Passes the user manager's email lookup as a delegate, so the decision logic in
            // ResolveAttribution makes no service calls of its own.
            AttributionResult result = ResolveAttribution(
                mappingResolvedEmail: mappedEmail,
                ordersResolvedEmail: ordersEmail,
                sessionUser: sessionUser,
                userByEmail: userManager.GetUserByEmailAddress);

            // Persists the mapping only for Tier 2 or Tier 3 results that carry an original
            // transaction id. A Tier 3 result therefore records the session user as owner, and
            // later purchases with the same id resolve through Tier 1.
            if (result.BackfillSource != null && result.Owner != null && !string.IsNullOrEmpty(purchase.OriginalTransactionId))
            {
                await _salesApiConnector.SetAppStorePurchaseOwnershipIfMissingAsync(
                    purchase.OriginalTransactionId,
                    result.Owner.EmailAddress,
                    result.BackfillSource);
                logger.Info(LogMessage.Create($"event=iap.attribution.backfill source={result.BackfillSource} oti={purchase.OriginalTransactionId} userId={result.Owner.Id}"));
            }

            return result.Owner;
        }

        /// <summary>
        /// Pure decision table for purchase attribution. Resolution order is
        /// mapping → orders → session; only the latter two produce a backfill
        /// source so the caller persists the mapping.
        /// </summary>
        internal static AttributionResult ResolveAttribution(
            string? mappingResolvedEmail,
            string? ordersResolvedEmail,
            CommonUser? sessionUser,
            Func<string, CommonUser?> userByEmail)
        {
            // An email whose user is not found does not stop resolution; it falls through to the
            // next tier. For example, a mapped email for a deleted user plus an orders email for
            // an existing user resolves to the orders user with "orders-backfill".
            if (!string.IsNullOrEmpty(mappingResolvedEmail))
            {
                CommonUser? mapped = userByEmail(mappingResolvedEmail);
                if (mapped != null)
                {
                    return new AttributionResult(mapped, null);
                }
            }
            // Used only when the mapping tier gave no user, whether because it had no email or
            // because the email matched no one.
            if (!string.IsNullOrEmpty(ordersResolvedEmail))
            {
                CommonUser? orders = userByEmail(ordersResolvedEmail);
                if (orders != null)
                {
                    return new AttributionResult(orders, "orders-backfill");
                }
            }
            // Always taken when a session user is supplied, so with a non-null sessionUser the
            // result is never unresolved.
            if (sessionUser != null)
            {
                return new AttributionResult(sessionUser, "session-backfill");
            }
            // Reached only when both emails fail and no session user was passed.
            return new AttributionResult(null, null);
        }

        /// <summary>
        /// Returns one of three outcomes: a purchase list with no error, an error with no list, or
        /// a request to retry against the sandbox. The retry request comes back with a null list
        /// and a null error. Callers check the retry flag first, then the error, and only then use
        /// the list.
        /// </summary>
        private async Task<(List<ThirdPartyPurchase>? purchases, string? error, bool shouldRetryInSandbox)> ValidateAppleReceiptAsync(string data, bool useSandbox, Guid sessionUserId)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            string sharedSecret = cloudConfiguration.AppleSharedSecret;
            // Without a configured shared secret, the request to Apple is never sent and an error
            // is returned at once.
            if (string.IsNullOrEmpty(sharedSecret))
            {
                string error = "Apple shared secret is not configured (WelreLio:ThirdPartyStores:AppleSharedSecret).";
                logger.Error(LogMessage.Create($"event=iap.verify.fail reason=missingSharedSecret userId={sessionUserId} {error}"));
                return (null, error, false);
            }

            string validationUrl = useSandbox ? APPLE_RECEIPT_VALIDATION_SANDBOX_URL : APPLE_RECEIPT_VALIDATION_URL;
            // Serialized with Newtonsoft.Json into a JSON object carrying the receipt data and the
            // shared secret under the keys the endpoint expects.
            string payload = JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                { "receipt-data", data },
                { "password", sharedSecret }
            });

            (bool isSuccess, HttpStatusCode statusCode, string responseBody) = await PostToAppleVerifyAsync(validationUrl, payload);

            // Covers both non-success HTTP statuses and transport failures, which
            // PostToAppleVerifyAsync reports with status 0 after its retries.
            if (!isSuccess)
            {
                // statusCode == 0 indicates a pre-response error (timeout or network failure after retries).
                string error = $"HTTP request to Apple failed. Status Code: {statusCode}. Response: {responseBody}";
                logger.Error(LogMessage.Create($"event=iap.verify.fail reason=httpError httpStatus={statusCode} userId={sessionUserId} durationMs={stopwatch.ElapsedMilliseconds}"));
                return (null, error, false);
            }

            AppleReceiptValidationResponse? appleResponse = JsonConvert.DeserializeObject<AppleReceiptValidationResponse>(responseBody);

            // Handle cross-environment receipts: production returns 21007 for sandbox receipts
            if (appleResponse?.Status == 21007)
            {
                // Only a production call asks for the sandbox retry, which stops the caller from
                // looping.
                if (!useSandbox)
                {
                    return (null, null, true); // Signal caller to retry on sandbox
                }
                // Already tried sandbox and still got 21007 — unexpected, but treat as empty
                logger.Info(LogMessage.Create($"event=iap.verify.success sandbox=True purchaseCount=0 appAccountToken=(none) userId={sessionUserId} durationMs={stopwatch.ElapsedMilliseconds}"));
                return (new List<ThirdPartyPurchase>(), null, false);
            }

            // Any status other than 0, or a body that did not deserialize, is returned as an error
            // that includes the status.
            if (appleResponse == null || appleResponse.Status != 0)
            {
                string error = $"Receipt validation failed. Status: {appleResponse?.Status}";
                logger.Error(LogMessage.Create($"event=iap.verify.fail reason=appleStatus appleStatus={appleResponse?.Status} userId={sessionUserId} durationMs={stopwatch.ElapsedMilliseconds}"));
                return (null, error, false);
            }

            var purchases = new List<ThirdPartyPurchase>();
            string lastTokenSeen = "(none)";
            // A missing receipt or purchase list yields an empty list and success, which
            // ProcessReceiptPurchasesAsync then treats as nothing to do.
            if (appleResponse.Receipt?.InAppPurchases != null)
            {
                foreach (var inAppPurchase in appleResponse.Receipt.InAppPurchases)
                {
                    purchases.Add(new ThirdPartyPurchase
                    {
                        Store = useSandbox ? ThirdPartyPurchase.StoreType.AppleSandbox : ThirdPartyPurchase.StoreType.Apple,
                        ProductId = inAppPurchase.ProductId,
                        PurchaseDate = AppleDateParser.ParseAppleDate(inAppPurchase.PurchaseDate),
                        ExpirationDate = AppleDateParser.ParseAppleDate(inAppPurchase.ExpiresDate),
                        CancellationDate = !string.IsNullOrEmpty(inAppPurchase.CancellationDate)
                            ? AppleDateParser.ParseAppleDate(inAppPurchase.CancellationDate)
                            : null,
                        TransactionId = inAppPurchase.TransactionId,
                        OriginalTransactionId = inAppPurchase.OriginalTransactionId,
                        AccountToken = inAppPurchase.AppAccountToken
                    });
                    // Used only for the log line: it keeps the last non-empty token in receipt
                    // order. For example, tokens [t1, "", t2] log t2, and none at all log
                    // "(none)".
                    if (!string.IsNullOrEmpty(inAppPurchase.AppAccountToken))
                    {
                        lastTokenSeen = inAppPurchase.AppAccountToken;
                    }
                }
            }
            logger.Info(LogMessage.Create($"event=iap.verify.success sandbox={useSandbox} purchaseCount={purchases.Count} appAccountToken={lastTokenSeen} userId={sessionUserId} durationMs={stopwatch.ElapsedMilliseconds}"));
            return (purchases, null, false);
        }
        public async Task<GenericResponse<List<DictionaryInfo>>> GetDictionariesManifestAsync()
        {
            // Forwards to the dictionary provider and returns its manifest response unchanged.
            return await _dictionaryProvider.GetDictionariesManifestAsync();
        }

        public async Task<BlobReadResponse> DownloadDictionaryAsync(string languageCode)
        {
            // The language code is passed to the provider unchecked, so the provider decides how
            // to answer an unknown code.
            return await _dictionaryProvider.DownloadDictionaryAsync(languageCode);
        }
    }
}
