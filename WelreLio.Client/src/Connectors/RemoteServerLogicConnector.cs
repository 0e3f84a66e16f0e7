/*
 * Exposes server operations as async methods, turning each call into a RemoteRequest against a
 * "ServerLogic/..." route and handing it to the shared RemoteClient. Each method builds a request
 * with CreateRequest, adds named parameters, a file or a stream, then awaits ProcessRequestAsync
 * or ProcessRequestWithSessionBypassAsync; the bypass path serves the sign-in, account creation,
 * verification, password reset, diagnostic bundle, unauthenticated update and dictionary routes.
 * The state is the RemoteClient, the BackendPlatformInfo whose machine signature goes with the
 * sign-in routes, a logger, and one static Newtonsoft settings object for AI payloads. Upload of a
 * client sync delta spans three methods linked only by the sync id, so their order is left to the
 * caller and the server. The AI streaming method reads the response line by line, raises
 * AiQuotaExceededException for error lines and yields the others as events.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelreLio.Client.AI;
using WelreLio.Client.Model;
using WelreLio.Core.AI;
using WelreLio.Core.DataExchange;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;
using WelreLio.Core;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace WelreLio.Client.Connectors
{
	/// <summary>
	/// Remote implementation of ServerLogicConnectorBase: most overrides are stateless wrappers
	/// around one RemoteClient round trip, and what the server returns goes straight back to the
	/// caller without checks or retries.
	/// </summary>
	public class RemoteServerLogicConnector : ServerLogicConnectorBase
	{
		/// <summary>
		/// Used only by StreamAiProxyAsync, at debug level, to note lines that look like errors and
		/// the ones that turn out not to be.
		/// </summary>
		private static readonly ILogger logger = LogManager.GetLogger(typeof(RemoteServerLogicConnector).FullName);

		/// <summary>
		/// Shared by every method for building and sending requests; it is not null-checked, so a
		/// null client fails with NullReferenceException on the first call rather than at
		/// construction.
		/// </summary>
		private readonly RemoteClient remoteClient;

		/// <summary>
		/// Read only for its MachineSignature, in AuthenticateAsync and
		/// ExchangeExternalAuth0TokenAsync; the property is read on each call, so whatever
		/// signature it holds at that moment is sent.
		/// </summary>
		private readonly BackendPlatformInfo _backendPlatformInfo;

		/// <summary>
		/// Stores both references as given, with no validation or copying.
		/// </summary>
		public RemoteServerLogicConnector(RemoteClient remoteClient, BackendPlatformInfo backendPlatformInfo)
		{
			this.remoteClient = remoteClient;
			_backendPlatformInfo = backendPlatformInfo;
		}

		/// <summary>
		/// The flag passed to the client is always false here, whatever the caller wants; the
		/// answer comes straight from RemoteClient.
		/// </summary>
		public override async Task<bool> IsServerAvailableAsync()
		{
			return await remoteClient.IsServerAvailableAsync(false);
		}

		/// <summary>
		/// Returns the client's current Endpoint directly, so it follows any change RemoteClient
		/// makes to it.
		/// </summary>
		public override Endpoint GetEndpoint()
		{
			return remoteClient.Endpoint;
		}

		/// <summary>
		/// The parameter key here is written "brainid", while the other routes use "brainId"; keep
		/// it as is unless the server side changes with it.
		/// </summary>
		public override async Task<GenericResponse<bool>> DoesBrainExistAsync(Guid brainId)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/DoesBrainExist").WithParameter("brainid", brainId);
			return await remoteClient.ProcessRequestAsync<GenericResponse<bool>>(request);
		}

		/// <summary>
		/// Sends credentials together with the machine signature, and goes through the
		/// session-bypass path rather than ProcessRequestAsync.
		/// </summary>
		public override async Task<AuthenticationResponse> AuthenticateAsync(string usernameOrEmailAddress, string password)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/Auth").WithParameter("usernameOrEmailAddress", usernameOrEmailAddress).WithParameter("password", password).WithParameter("signature", _backendPlatformInfo.MachineSignature);
			return await remoteClient.ProcessRequestWithSessionBypassAsync<AuthenticationResponse>(request);
		}

		/// <summary>
		/// The user is named by userId in the parameters, and the request takes the session-bypass
		/// path like the sign-in call it follows.
		/// </summary>
		public override async Task<BasicResponse> VerifyTwoFactorAuthCodeAsync(Guid userId, string code)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/Auth/TwoFactorAuth").WithParameter("userId", userId).WithParameter("code", code);
			return await remoteClient.ProcessRequestWithSessionBypassAsync<BasicResponse>(request);
		}

		/// <summary>
		/// Sent on the normal session path, so the server sees the current session along with the
		/// brain id.
		/// </summary>
		public override async Task<BasicResponse> DeleteRemoteBrainAsync(Guid brainId)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/DeleteBrain").WithParameter("brainId", brainId);
			return await remoteClient.ProcessRequestAsync<BasicResponse>(request);
		}

		/// <summary>
		/// All eight arguments become named parameters, including the two flags and startingGroup;
		/// nothing is trimmed or validated here, so empty or null values reach the server
		/// unchanged.
		/// </summary>
		public override async Task<StringResponse> CreateAccountAsync(string email, string password, string firstName, string lastName, string username, bool newsletter, bool teamInterest, string startingGroup)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/CreateAccount").WithParameter("email", email).WithParameter("password", password).WithParameter("firstName", firstName).WithParameter("lastName", lastName).WithParameter("username", username).WithParameter("newsletter", newsletter).WithParameter("teamInterest", teamInterest).WithParameter("startingGroup", startingGroup);
			return await remoteClient.ProcessRequestWithSessionBypassAsync<StringResponse>(request);
		}

		public override async Task<AccountInfoResponse> GetAccountInfoAsync()
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetAccountInfo");
			return await remoteClient.ProcessRequestAsync<AccountInfoResponse>(request);
		}

		/// <summary>
		/// The machine signature comes from the caller here, not from _backendPlatformInfo as in
		/// the sign-in methods.
		/// </summary>
		public override async Task<GenericResponse<WelreLio.Core.Model.Transient.FullAccountInfo>> GetFullAccountInfoAsync(string machineSignature)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetFullAccountInfo").WithParameter("machineSignature", machineSignature);
			return await remoteClient.ProcessRequestAsync<GenericResponse<WelreLio.Core.Model.Transient.FullAccountInfo>>(request);
		}

		public override async Task<BrainListResponse> GetBrainsListAsync()
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetBrainsList");
			return await remoteClient.ProcessRequestAsync<BrainListResponse>(request);
		}

		public override async Task<GenericResponse<bool>> DeleteAccountAsync(Guid userId)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/DeleteAccount").WithParameter("userId", userId);
			return await remoteClient.ProcessRequestAsync<GenericResponse<bool>>(request);
		}

		/// <summary>
		/// One of the few calls that sets RemoteRequestType.Get explicitly; calls that name no type
		/// get whatever default CreateRequest applies.
		/// </summary>
		public override async Task<GenericResponse<string>> GetFrontEndBaseUrlAsync()
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetFrontEndBaseUrl", RemoteRequestType.Get);
			return await remoteClient.ProcessRequestAsync<GenericResponse<string>>(request);
		}

		/// <summary>
		/// Besides the caller's brain id and client clock, a syncFrameworkVersion is sent that is
		/// fixed in code, not taken from the caller.
		/// </summary>
		public override async Task<SyncEligibilityResponse> GetSyncEligibilityAsync(Guid brainId, DateTime clientTime)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetSyncEligibility").WithParameter("brainId", brainId).WithParameter("clientTime", clientTime).WithParameter("syncFrameworkVersion", 12);
			return await remoteClient.ProcessRequestAsync<SyncEligibilityResponse>(request);
		}

		/// <summary>
		/// start is passed through for the server to page from; this method keeps no cursor, so the
		/// caller must advance it between calls.
		/// </summary>
		public override async Task<GenericResponse<List<Guid>>> GetSyncPointIdsAsync(Guid brainId, int start)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetSyncPointIds").WithParameter("brainId", brainId).WithParameter("start", start);
			return await remoteClient.ProcessRequestAsync<GenericResponse<List<Guid>>>(request);
		}

		/// <summary>
		/// targetId is nullable and is sent as is, so a null target reaches the server as a null
		/// parameter.
		/// </summary>
		public override async Task<GenericResponse<string>> GetShortUrlAsync(Guid brainId, Guid? targetId, ShortUrlEntityType targetType)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetShortUrl").WithParameter("brainId", brainId).WithParameter("targetId", targetId).WithParameter("targetType", targetType);
			return await remoteClient.ProcessRequestAsync<GenericResponse<string>>(request);
		}

		public override async Task<GenericResponse<string>> ResolveShortUrlAsync(string urlKey)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/ResolveShortUrl").WithParameter("urlKey", urlKey);
			return await remoteClient.ProcessRequestAsync<GenericResponse<string>>(request);
		}

		public override async Task<BrainAccessResponse> GetBrainAccessAsync(Guid brainId)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetBrainAccess").WithParameter("brainId", brainId);
			return await remoteClient.ProcessRequestAsync<BrainAccessResponse>(request);
		}

		public override async Task<GenericResponse<bool>> UpdateBrainAccessAsync(Guid brainId, BrainVisibility brainVisibility, List<BrainAccessor> brainAccessors)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/UpdateBrainAccess").WithParameter("brainId", brainId).WithParameter("brainVisibility", brainVisibility)
				.WithParameter("brainAccessors", brainAccessors);
			return await remoteClient.ProcessRequestAsync<GenericResponse<bool>>(request);
		}

		public override async Task<BasicResponse> SendVerificationLinkAsync(Guid userId)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/SendVerificationLink").WithParameter("userId", userId);
			return await remoteClient.ProcessRequestWithSessionBypassAsync<BasicResponse>(request);
		}

		public override async Task<BasicResponse> SendPasswordResetEmailAsync(string username)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/SendPasswordResetEmail").WithParameter("username", username);
			return await remoteClient.ProcessRequestWithSessionBypassAsync<BasicResponse>(request);
		}

		/// <summary>
		/// A Download request that reads one slice of the server delta; the caller walks the
		/// offsets, e.g. a 150000-byte delta read in 65536-byte chunks needs offsets 0, 65536 and
		/// 131072, the last covering the remaining 18464 bytes.
		/// </summary>
		public override async Task<BlobReadResponse> GetServerSyncDeltaChunkAsync(Guid syncId, long startOffset, int chunkSize)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetServerSyncDeltaChunk", RemoteRequestType.Download)
				.WithParameter("syncId", syncId)
				.WithParameter("startOffset", startOffset)
				.WithParameter("chunkSize", chunkSize);
			return await remoteClient.ProcessRequestAsync<BlobReadResponse>(request);
		}

		/// <summary>
		/// Also a Download request; the result type is the same BlobReadResponse used for sync
		/// delta chunks and attachments.
		/// </summary>
		public override async Task<BlobReadResponse> GetBrainThumbnailAsync(Guid brainId)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetBrainThumbnail", RemoteRequestType.Download).WithParameter("brainId", brainId);
			return await remoteClient.ProcessRequestAsync<BlobReadResponse>(request);
		}

		/// <summary>
		/// The provider enum is cast to int before sending, unlike the other enum parameters here,
		/// which are passed as enum values.
		/// </summary>
		public override async Task<StringResponse> GetOAuth2UrlAsync(OAuth2ProviderType providerType)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetOAuth2Url", RemoteRequestType.Post).WithParameter("providerType", (int)providerType);
			return await remoteClient.ProcessRequestAsync<StringResponse>(request);
		}

		/// <summary>
		/// Set to RemoteRequestType.Post explicitly, as are the calendar, attachment, error report
		/// and diagnostic routes below.
		/// </summary>
		public override async Task<CalendarSyncInfoResponse> GetCalendarSyncInfoAsync(Guid brainId)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetCalendarSyncInfo", RemoteRequestType.Post).WithParameter("brainId", brainId);
			return await remoteClient.ProcessRequestAsync<CalendarSyncInfoResponse>(request);
		}

		/// <summary>
		/// Sends the entity query and the client's accessor-to-access-type map with the brain id,
		/// so the server can compare them with its own state before a sync.
		/// </summary>
		public override async Task<GenericResponse<PreSyncStatus>> GetPreSyncStatusAsync(Guid brainId, EntityQuery entityQuery, Dictionary<Guid, AccessType> clientAccessors)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetPreSyncStatus", RemoteRequestType.Post)
				.WithParameter("brainId", brainId)
				.WithParameter("entityQuery", entityQuery)
				.WithParameter("clientAccessors", clientAccessors);
			return await remoteClient.ProcessRequestAsync<GenericResponse<PreSyncStatus>>(request);
		}

		/// <summary>
		/// The exception travels as a plain string under the given sync id; formatting it is up to
		/// the caller.
		/// </summary>
		public override async Task<BasicResponse> SubmitSyncErrorReportAsync(Guid syncId, string exception)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/SubmitSyncErrorReport", RemoteRequestType.Post).WithParameter("syncId", syncId).WithParameter("exception", exception);
			return await remoteClient.ProcessRequestAsync<BasicResponse>(request);
		}

		public override async Task<GenericResponse<List<GoogleCalendarCollection>>> GetGoogleCalendarsAsync()
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetGoogleCalendars", RemoteRequestType.Post);
			return await remoteClient.ProcessRequestAsync<GenericResponse<List<GoogleCalendarCollection>>>(request);
		}

		/// <summary>
		/// Links the brain to one calendar of a stored OAuth2 authorization; the calendar id is
		/// passed as the caller gives it.
		/// </summary>
		public override async Task<BasicResponse> AssociateGoogleCalendarAsync(Guid brainId, Guid oAuth2AuthorizationId, string calendarId)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/AssociateGoogleCalendar", RemoteRequestType.Post).WithParameter("brainId", brainId).WithParameter("oAuth2AuthorizationId", oAuth2AuthorizationId)
				.WithParameter("calendarId", calendarId);
			return await remoteClient.ProcessRequestAsync<BasicResponse>(request);
		}

		public override async Task<BasicResponse> DisassociateGoogleCalendarAsync(Guid brainId)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/DisassociateGoogleCalendar", RemoteRequestType.Post).WithParameter("brainId", brainId);
			return await remoteClient.ProcessRequestAsync<BasicResponse>(request);
		}

		public override async Task<GenericResponse<DateTime>> GetAttachmentModifiedDateTimeAsync(Guid brainId, Guid attachmentId)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetAttachmentModifiedDateTime", RemoteRequestType.Post).WithParameter("brainId", brainId).WithParameter("attachmentId", attachmentId);
			return await remoteClient.ProcessRequestAsync<GenericResponse<DateTime>>(request);
		}

		/// <summary>
		/// The optional progress callback is forwarded to RemoteClient; when null, no progress is
		/// reported.
		/// </summary>
		public override async Task<BlobReadResponse> GetAttachmentFileAsync(Guid brainId, Guid attachmentId, Func<bool, double, Task> progressCallbackAsync = null)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetAttachmentFile", RemoteRequestType.Download).WithParameter("brainId", brainId).WithParameter("attachmentId", attachmentId);
			return await remoteClient.ProcessRequestAsync<BlobReadResponse>(request, progressCallbackAsync);
		}

		/// <summary>
		/// Not async: it returns the client's Task directly, so an exception thrown while building
		/// the request reaches the caller synchronously instead of inside the returned Task.
		/// </summary>
		public override Task<GenericResponse<HashSet<Guid>>> GetMissingFileAttachmentsAsync(Guid brainId, List<Guid> attachmentIds, Func<bool, double, Task> progressCallback = null)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetMissingFileAttachments", RemoteRequestType.Post).WithParameter("brainId", brainId).WithParameter("attachmentIds", attachmentIds);
			return remoteClient.ProcessRequestAsync<GenericResponse<HashSet<Guid>>>(request, progressCallback);
		}

		public override async Task<BasicResponse> RemoveExternalAccountAsync(Guid oAuth2AuthorizationId)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/RemoveExternalAccount", RemoteRequestType.Post).WithParameter("oAuth2AuthorizationId", oAuth2AuthorizationId);
			return await remoteClient.ProcessRequestAsync<BasicResponse>(request);
		}

		/// <summary>
		/// The stream is attached under the fixed name "DiagnosticBundle.zip"; it is not disposed
		/// here, so the caller still owns it.
		/// </summary>
		public override async Task<BasicResponse> SubmitDiagnosticBundleAsync(Stream bundleStream)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/SubmitDiagnosticBundle", RemoteRequestType.Post).WithStream("DiagnosticBundle.zip", bundleStream);
			return await remoteClient.ProcessRequestWithSessionBypassAsync<BasicResponse>(request);
		}

		/// <summary>
		/// Starts a sync under a caller-chosen syncId that the chunk, status, commit and finalize
		/// calls later reuse; the returned AccessType is whatever the server grants.
		/// </summary>
		public override async Task<GenericResponse<AccessType>> InitializeSyncAsync(Guid syncId, Guid brainId, EntityQuery entityQuery, SyncJobType syncJobType, List<Guid> attachmentsToRevert, bool isLightSync)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/InitializeSync")
				.WithParameter("syncId", syncId)
				.WithParameter("brainId", brainId)
				.WithParameter("entityQuery", entityQuery)
				.WithParameter("syncJobType", syncJobType)
				.WithParameter("isLightSync", isLightSync)
				.WithParameter("attachmentsToRevert", attachmentsToRevert);
			return await remoteClient.ProcessRequestAsync<GenericResponse<AccessType>>(request);
		}

		/// <summary>
		/// Sends one chunk as a file named "local.brz", with buffer and length handed to WithFile
		/// together; chunkIndex and totalBytesSent are the caller's counters, and no state is kept
		/// here between chunks.
		/// </summary>
		public override async Task<BasicResponse> WriteClientSyncDeltaChunkAsync(Guid syncId, byte[] buffer, int chunkIndex, int length, long totalBytesSent)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/WriteClientSyncDeltaChunk", RemoteRequestType.Post)
				.WithFile("local.brz", buffer, length)
				.WithParameter("syncId", syncId)
				.WithParameter("chunkIndex", chunkIndex)
				.WithParameter("totalBytesSent", totalBytesSent);
			return await remoteClient.ProcessRequestAsync<BasicResponse>(request);
		}

		/// <summary>
		/// Announces the total delta length for the sync id before any chunk is written.
		/// </summary>
		public override async Task<BasicResponse> InitializeClientSyncDeltaAsync(Guid syncId, long deltaLength)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/InitializeClientSyncDelta", RemoteRequestType.Post).WithParameter("syncId", syncId).WithParameter("deltaLength", deltaLength);
			return await remoteClient.ProcessRequestAsync<BasicResponse>(request);
		}

		/// <summary>
		/// The chunk count and md5 string are supplied by the caller; no hashing or counting
		/// happens in this method.
		/// </summary>
		public override async Task<BasicResponse> FinalizeClientSyncDeltaAsync(Guid syncId, int chunkCount, string md5)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/FinalizeClientSyncDelta", RemoteRequestType.Post).WithParameter("syncId", syncId).WithParameter("chunkCount", chunkCount).WithParameter("md5", md5);
			return await remoteClient.ProcessRequestAsync<BasicResponse>(request);
		}

		/// <summary>
		/// Polls the server's view of the sync; this method keeps no status of its own.
		/// </summary>
		public override async Task<SyncStatusResponse> GetCurrentSyncStatusAsync(Guid syncId)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetCurrentSyncStatus").WithParameter("syncId", syncId);
			return await remoteClient.ProcessRequestAsync<SyncStatusResponse>(request);
		}

		/// <summary>
		/// Commits the sync points held by the server under this syncId.
		/// </summary>
		public override async Task<BasicResponse> CommitSyncPointsAsync(Guid syncId)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/CommitSyncPoints").WithParameter("syncId", syncId);
			return await remoteClient.ProcessRequestAsync<BasicResponse>(request);
		}

		/// <summary>
		/// doesClientNeedNewSyncPoint is forwarded as is; the finalization result comes back inside
		/// the generic wrapper.
		/// </summary>
		public override async Task<GenericResponse<SyncFinalizationResponse>> FinalizeSyncAsync(Guid syncId, bool doesClientNeedNewSyncPoint)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/FinalizeSync").WithParameter("syncId", syncId).WithParameter("doesClientNeedNewSyncPoint", doesClientNeedNewSyncPoint);
			return await remoteClient.ProcessRequestAsync<GenericResponse<SyncFinalizationResponse>>(request);
		}

        /// <summary>
        /// The authenticated variant uses the session path; the unauthenticated one below uses the
        /// bypass path and adds isPaidUpgradeOffer.
        /// </summary>
        public override async Task<GenericResponse<UpdateInfo>> GetAuthenticatedUpdateInfoAsync(DistributionChannel distributionChannel, bool hasPerpetualLicense)
        {
            RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetAuthenticatedUpdateInfo")
				.WithParameter("distributionChannel", distributionChannel)
                .WithParameter("hasPerpetualLicense", hasPerpetualLicense);
            return await remoteClient.ProcessRequestAsync<GenericResponse<UpdateInfo>>(request);
        }

        public override async Task<GenericResponse<UpdateInfo>> GetUnauthenticatedUpdateInfoAsync(DistributionChannel distributionChannel, bool hasPerpetualLicense, bool isPaidUpgradeOffer)
        {
            RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetUnauthenticatedUpdateInfo")
				.WithParameter("distributionChannel", distributionChannel)
                .WithParameter("hasPerpetualLicense", hasPerpetualLicense)
                .WithParameter("isPaidUpgradeOffer", isPaidUpgradeOffer);
            return await remoteClient.ProcessRequestWithSessionBypassAsync<GenericResponse<UpdateInfo>>(request);
        }

		/// <summary>
		/// Sends the desired active flag and returns the AccountStatus the server reports
		/// afterwards.
		/// </summary>
		public override async Task<GenericResponse<AccountStatus>> UpdateAccountStatusAsync(bool isActive)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/UpdateAccountStatus").WithParameter("isActive", isActive);
			return await remoteClient.ProcessRequestAsync<GenericResponse<AccountStatus>>(request);
		}

		/// <summary>
		/// data is an opaque string passed through with the OS type; this method neither parses nor
		/// checks it.
		/// </summary>
		public override async Task<GenericResponse<bool>> HandleThirdPartyPurchasesAsync(OsType osType, string data)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/HandleThirdPartyPurchases").WithParameter("osType", osType).WithParameter("data", data);
			return await remoteClient.ProcessRequestAsync<GenericResponse<bool>>(request);
		}

		/// <summary>
		/// Same parameters as HandleThirdPartyPurchasesAsync, sent to a separate route.
		/// </summary>
		public override async Task<GenericResponse<bool>> ClaimThirdPartyPurchaseAsync(OsType osType, string data)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/ClaimThirdPartyPurchase").WithParameter("osType", osType).WithParameter("data", data);
			return await remoteClient.ProcessRequestAsync<GenericResponse<bool>>(request);
		}

		/// <summary>
		/// Manifest and dictionary downloads both use the session-bypass path.
		/// </summary>
		public override async Task<GenericResponse<List<DictionaryInfo>>> GetDictionariesManifestAsync()
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetDictionariesManifest", RemoteRequestType.Get);
			return await remoteClient.ProcessRequestWithSessionBypassAsync<GenericResponse<List<DictionaryInfo>>>(request);
		}

		/// <summary>
		/// languageCode is sent unchanged; the file comes back as a BlobReadResponse.
		/// </summary>
		public override async Task<BlobReadResponse> DownloadDictionaryAsync(string languageCode)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/DownloadDictionary", RemoteRequestType.Download).WithParameter("languageCode", languageCode);
			return await remoteClient.ProcessRequestWithSessionBypassAsync<BlobReadResponse>(request);
		}

		/// <summary>
		/// Uses the normal session path; the returned status is passed through without
		/// interpretation.
		/// </summary>
		public override async Task<GenericResponse<AiQuotaStatus>> CheckAiQuotaAsync()
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/CheckAiQuota");
			return await remoteClient.ProcessRequestAsync<GenericResponse<AiQuotaStatus>>(request);
		}

		public override async Task<GenericResponse<List<MotdMessageInfo>>> GetMotdMessagesAsync()
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetMotdMessages");
			return await remoteClient.ProcessRequestAsync<GenericResponse<List<MotdMessageInfo>>>(request);
		}

		/// <summary>
		/// Newtonsoft settings carrying converters for System.Text.Json JsonDocument and
		/// JsonElement, so AI payloads holding those types pass through Newtonsoft; used for the
		/// proxied request, saved messages and loaded conversations.
		/// </summary>
		private static readonly JsonSerializerSettings AiProxyJsonSettings = new JsonSerializerSettings
		{
				Converters = { new JsonDocumentNewtonsoftConverter(), new JsonElementNewtonsoftConverter() }
		};

		/// <summary>
		/// Sends the AI request once and yields events as lines arrive; cancellation flows to
		/// ProcessStreamingLinesAsync through the EnumeratorCancellation token.
		/// </summary>
		public override async IAsyncEnumerable<AiStreamEvent> StreamAiProxyAsync(AiProxyRequest request, [EnumeratorCancellation] CancellationToken cancellationToken = default(CancellationToken))
		{
			RemoteRequest remoteRequest = remoteClient.CreateRequest("ServerLogic/ProxyAiStreaming")
					.WithParameter("request", request, AiProxyJsonSettings);

			// CamelCase options are built per call and used only to deserialize ordinary events
			// below.
			JsonSerializerOptions serializerOptions = new JsonSerializerOptions
			{
					PropertyNamingPolicy = JsonNamingPolicy.CamelCase
			};

			await foreach (string rawLine in remoteClient.ProcessStreamingLinesAsync(remoteRequest, cancellationToken))
			{
				// A cheap substring test that gates the full parse; every line matching the first
				// pattern also matches the second, so any line containing the quoted token "error"
				// is parsed.
				if (rawLine.Contains("\"eventType\":\"error\"") || rawLine.Contains("\"error\""))
				{
					logger.Debug(LogMessage.Create("Detected potential error event in AI stream"));
					try
					{
						// Parsing may throw on malformed JSON; that is caught below and the line
						// goes on to normal deserialization.
						using (JsonDocument errorDoc = JsonDocument.Parse(rawLine))
						{
							JsonElement root = errorDoc.RootElement;
							if (root.TryGetProperty("error", out JsonElement errorProp))
							{
								// A line counts as an error when it has a root "error" property
								// and either has no eventType or has the string eventType "error".
								bool isError = true;
								if (root.TryGetProperty("eventType", out JsonElement eventTypeElem))
								{
									eventTypeElem = root.GetProperty("eventType");
									// For example {"error":"x","eventType":"delta"} is not an
									// error and is yielded normally, while {"error":"quota"} with
									// no eventType is.
									isError = eventTypeElem.ValueKind == JsonValueKind.String && eventTypeElem.GetString() == "error";
								}

								if (isError)
								{
									List<AiQuotaWindow> quotaWindows = null;
									bool isGloballyDisabled = false;
									bool isUserBlocked = false;
									DateTime? blockExpiry = default;

									// The windows are read only from a JSON array and are
									// deserialized with default options, not the camelCase options
									// above.
									if (root.TryGetProperty("quotaWindows", out JsonElement qwProp) && qwProp.ValueKind == JsonValueKind.Array)
									{
										quotaWindows = System.Text.Json.JsonSerializer.Deserialize<List<AiQuotaWindow>>(qwProp.GetRawText());
									}

									// GetBoolean throws InvalidOperationException for a
									// non-boolean value; the catch below then treats the line as a
									// normal event.
									if (root.TryGetProperty("isGloballyDisabled", out JsonElement gdProp))
										isGloballyDisabled = gdProp.GetBoolean();
									if (root.TryGetProperty("isUserBlocked", out JsonElement ubProp))
										isUserBlocked = ubProp.GetBoolean();

									// Parsed only when it is a string; an unparseable date throws
									// FormatException and likewise sends the line to normal
									// deserialization.
									if (root.TryGetProperty("blockExpiry", out JsonElement beProp) && beProp.ValueKind == JsonValueKind.String)
									{
										blockExpiry = beProp.GetDateTime();
									}

									// errorProp.GetString() throws if "error" is not a string or
									// null, which again drops to the general catch; otherwise this
									// throw ends the enumeration.
									throw new AiQuotaExceededException(
											errorProp.GetString(),
											quotaWindows,
											isGloballyDisabled,
											isUserBlocked,
											blockExpiry);
								}
							}
						}
					}
					catch (AiQuotaExceededException)
					{
						// Rethrown so the general catch below cannot swallow the quota error.
						throw;
					}
					catch (Exception)
					{
						// Any other failure only logs; the same raw line is then deserialized as
						// an ordinary event.
						logger.Debug(LogMessage.Create("NDJSON line matched error pattern but is not an error event, continuing"));
					}
				}

				// A null result is skipped, so lines the event type cannot read produce nothing
				// for the consumer.
				AiStreamEvent aiEvent = AiStreamEvent.Deserialize(rawLine, serializerOptions);
				if (aiEvent != null)
				{
					yield return aiEvent;
				}
			}
		}

		/// <summary>
		/// Messages are serialized with AiProxyJsonSettings; the BasicResponse is discarded, so
		/// only an exception thrown by RemoteClient tells the caller the save failed.
		/// </summary>
		public override async Task SaveAiConversationAsync(Guid conversationId, Guid brainId, List<AiMessage> messages, string modelId)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/SaveAiConversation")
					.WithParameter("conversationId", conversationId)
					.WithParameter("brainId", brainId)
					.WithParameter("messages", messages, AiProxyJsonSettings)
					.WithParameter("modelId", modelId);
			await remoteClient.ProcessRequestAsync<BasicResponse>(request);
		}

		public override async Task<List<AiConversationInfo>> ListAiConversationsAsync(Guid brainId, int limit, int offset, string searchQuery = null)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/ListAiConversations")
					.WithParameter("brainId", brainId)
					.WithParameter("limit", limit)
					.WithParameter("offset", offset)
					.WithParameter("searchQuery", searchQuery);

			// With a null response the method returns null; otherwise it returns Item, which may
			// itself be null.
			GenericResponse<List<AiConversationInfo>> conversationsResponse = await remoteClient.ProcessRequestAsync<GenericResponse<List<AiConversationInfo>>>(request);

			return conversationsResponse?.Item;
		}

		public override async Task<List<AiMessage>> LoadAiConversationAsync(Guid conversationId)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/LoadAiConversation").WithParameter("conversationId", conversationId);

			// Passes no progress callback and the AI settings, so JsonDocument or JsonElement
			// content in messages can be read back.
			GenericResponse<List<AiMessage>> conversationResponse = await remoteClient.ProcessRequestAsync<GenericResponse<List<AiMessage>>>(request, null, AiProxyJsonSettings);
			// Null when either the response or its Item is null.
			return conversationResponse?.Item;
		}

		public override async Task DeleteAiConversationAsync(Guid conversationId)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/DeleteAiConversation")
					.WithParameter("conversationId", conversationId);
			// The response is discarded, as in the title update and truncate calls below.
			await remoteClient.ProcessRequestAsync<BasicResponse>(request);
		}

		public override async Task UpdateAiConversationTitleAsync(Guid conversationId, string title)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/UpdateAiConversationTitle")
					.WithParameter("conversationId", conversationId)
					.WithParameter("title", title);
			await remoteClient.ProcessRequestAsync<BasicResponse>(request);
		}

		/// <summary>
		/// keepMessageCount is sent unchanged; which messages remain is decided by the server.
		/// </summary>
		public override async Task TruncateAiConversationAsync(Guid conversationId, int keepMessageCount)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/TruncateAiConversation")
					.WithParameter("conversationId", conversationId)
					.WithParameter("keepMessageCount", keepMessageCount);
			await remoteClient.ProcessRequestAsync<BasicResponse>(request);
		}

		/// <summary>
		/// customSlug is passed as given, null or empty included.
		/// </summary>
		public override async Task<GenericResponse<SharedThoughtLinkInfo>> CreateSharedThoughtLinkAsync(Guid brainId, Guid thoughtId, string thoughtName, string customSlug)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/CreateSharedThoughtLink")
					.WithParameter("brainId", brainId)
					.WithParameter("thoughtId", thoughtId)
					.WithParameter("thoughtName", thoughtName)
					.WithParameter("customSlug", customSlug);
			return await remoteClient.ProcessRequestAsync<GenericResponse<SharedThoughtLinkInfo>>(request);
		}

		/// <summary>
		/// The nullable flags are sent as is, so null values reach the server as nulls and their
		/// meaning is decided there.
		/// </summary>
		public override async Task<GenericResponse<SharedThoughtLinkInfo>> UpdateSharedThoughtLinkAsync(Guid linkId, string newSlug, bool? requiresLogin, bool? isActive)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/UpdateSharedThoughtLink")
					.WithParameter("linkId", linkId)
					.WithParameter("newSlug", newSlug)
					.WithParameter("requiresLogin", requiresLogin)
					.WithParameter("isActive", isActive);
			return await remoteClient.ProcessRequestAsync<GenericResponse<SharedThoughtLinkInfo>>(request);
		}

		public override async Task<BasicResponse> DeleteSharedThoughtLinkAsync(Guid linkId)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/DeleteSharedThoughtLink")
					.WithParameter("linkId", linkId);
			return await remoteClient.ProcessRequestAsync<BasicResponse>(request);
		}

		/// <summary>
		/// No brain filter is sent, unlike GetSharedThoughtLinksByBrainAsync below.
		/// </summary>
		public override async Task<GenericResponse<List<SharedThoughtLinkInfo>>> GetSharedThoughtLinksAsync()
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetSharedThoughtLinks");
			return await remoteClient.ProcessRequestAsync<GenericResponse<List<SharedThoughtLinkInfo>>>(request);
		}

		public override async Task<GenericResponse<List<SharedThoughtLinkInfo>>> GetSharedThoughtLinksByBrainAsync(Guid brainId)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetSharedThoughtLinksByBrain")
					.WithParameter("brainId", brainId);
			return await remoteClient.ProcessRequestAsync<GenericResponse<List<SharedThoughtLinkInfo>>>(request);
		}

		public override async Task<GenericResponse<SharedThoughtLinkInfo>> GetSharedThoughtLinkByThoughtAsync(Guid brainId, Guid thoughtId)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/GetSharedThoughtLinkByThought")
					.WithParameter("brainId", brainId)
					.WithParameter("thoughtId", thoughtId);
			return await remoteClient.ProcessRequestAsync<GenericResponse<SharedThoughtLinkInfo>>(request);
		}

		/// <summary>
		/// Exchanges an external identity token on the bypass path, adding the machine signature as
		/// AuthenticateAsync does.
		/// </summary>
		public override async Task<AuthenticationResponse> ExchangeExternalAuth0TokenAsync(string idToken)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/Auth/ExternalAuth0")
				.WithParameter("idToken", idToken)
				.WithParameter("signature", _backendPlatformInfo.MachineSignature);
			return await remoteClient.ProcessRequestWithSessionBypassAsync<AuthenticationResponse>(request);
		}

		/// <summary>
		/// Unlike the token exchange, this uses the normal session path, so a signed-in session is
		/// involved.
		/// </summary>
		public override async Task<BasicResponse> LinkExternalIdentityAsync(Guid pendingLinkStateId)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/Auth/LinkExternalIdentity")
				.WithParameter("pendingLinkStateId", pendingLinkStateId);
			return await remoteClient.ProcessRequestAsync<BasicResponse>(request);
		}

		public override async Task<GenericResponse<List<WelreLio.Core.Model.Transient.ExternalIdentityInfo>>> GetExternalIdentitiesAsync()
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/Auth/GetExternalIdentities");
			return await remoteClient.ProcessRequestAsync<GenericResponse<List<WelreLio.Core.Model.Transient.ExternalIdentityInfo>>>(request);
		}

		/// <summary>
		/// Removes one linked external identity by id over the session path.
		/// </summary>
		public override async Task<BasicResponse> DeleteExternalIdentityAsync(Guid identityId)
		{
			RemoteRequest request = remoteClient.CreateRequest("ServerLogic/Auth/DeleteExternalIdentity")
				.WithParameter("identityId", identityId);
			return await remoteClient.ProcessRequestAsync<BasicResponse>(request);
		}
	}
}
