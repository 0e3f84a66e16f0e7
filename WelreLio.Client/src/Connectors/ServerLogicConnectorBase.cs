/*
 * Declares the full set of operations a client runs against a WelreLio server: authentication,
 * accounts, brain access, sync, attachments, calendars, updates, purchases, dictionaries,
 * identities, AI conversations, message of the day and shared thought links. The class holds no
 * state and no logic, so every behavior comes from a subclass. RemoteServerLogicConnectorFactory
 * returns a RemoteServerLogicConnector through this type. Most members return a response wrapper,
 * which lets callers inspect a result or status rather than rely only on exceptions. A few AI
 * conversation members return a plain Task or list with no wrapper.
 */
using WelreLio.Client.Model;
using WelreLio.Core.AI;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;
using WelreLio.Core.Response;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.DataExchange;

namespace WelreLio.Client.Connectors
{
    public abstract class ServerLogicConnectorBase
    {
        public abstract Task<bool> IsServerAvailableAsync();
        public abstract Endpoint GetEndpoint();
        public abstract Task<GenericResponse<bool>> DoesBrainExistAsync(Guid brainId);
        public abstract Task<AuthenticationResponse> AuthenticateAsync(string usernameOrEmailAddress, string password);
        public abstract Task<BasicResponse> VerifyTwoFactorAuthCodeAsync(Guid userId, string code);
        public abstract Task<SyncEligibilityResponse> GetSyncEligibilityAsync(Guid brainId, DateTime clientTime);
        public abstract Task<AccountInfoResponse> GetAccountInfoAsync();
        public abstract Task<GenericResponse<FullAccountInfo>> GetFullAccountInfoAsync(string machineSignature);
        public abstract Task<BasicResponse> DeleteRemoteBrainAsync(Guid brainId);
        public abstract Task<StringResponse> CreateAccountAsync(string email, string password, string firstName, string lastName, string username, bool newsletter, bool teamInterest, string startingGroup);
        /// <summary>
        /// targetId is nullable, so a short URL can be requested with no specific target, while
        /// targetType is always supplied.
        /// </summary>
        public abstract Task<GenericResponse<string>> GetShortUrlAsync(Guid brainId, Guid? targetId, ShortUrlEntityType targetType);
        public abstract Task<GenericResponse<string>> ResolveShortUrlAsync(string shortUrl);
        public abstract Task<BrainAccessResponse> GetBrainAccessAsync(Guid brainId);
        public abstract Task<GenericResponse<bool>> UpdateBrainAccessAsync(Guid brainId, BrainVisibility brainVisibility, List<BrainAccessor> brainAccessors);
        public abstract Task<BrainListResponse> GetBrainsListAsync();
        public abstract Task<GenericResponse<bool>> DeleteAccountAsync(Guid userId);
        public abstract Task<GenericResponse<string>> GetFrontEndBaseUrlAsync();
        /// <summary>
        /// start is an int offset into the brain's sync point ids, letting callers fetch them in
        /// pages.
        /// </summary>
        public abstract Task<GenericResponse<List<Guid>>> GetSyncPointIdsAsync(Guid brainId, int start);
        public abstract Task<BasicResponse> SendPasswordResetEmailAsync(string username);
        public abstract Task<BasicResponse> SendVerificationLinkAsync(Guid userId);

        #region Server Sync HTTP Adapters
        /// <summary>
        /// Fetches a specific chunk of the compressed server delta file.
        /// </summary>
        /// <param name="syncId">The sync operation ID.</param>
        /// <param name="startOffset">The absolute byte offset to start reading from.</param>
        /// <param name="chunkSize">The requested size of the chunk.</param>
        /// <returns>A BlobReadResponse containing the raw bytes for this chunk.</returns>
        public abstract Task<BlobReadResponse> GetServerSyncDeltaChunkAsync(Guid syncId, long startOffset, int chunkSize);
        #endregion

        public abstract Task<BlobReadResponse> GetBrainThumbnailAsync(Guid brainId);
        public abstract Task<StringResponse> GetOAuth2UrlAsync(OAuth2ProviderType providerType);
        public abstract Task<CalendarSyncInfoResponse> GetCalendarSyncInfoAsync(Guid brainId);
        /// <summary>
        /// entityQuery is nullable, and clientAccessors maps ids to the access the client holds,
        /// keyed by Guid.
        /// </summary>
        public abstract Task<GenericResponse<PreSyncStatus>> GetPreSyncStatusAsync(Guid brainId, EntityQuery? entityQuery, Dictionary<Guid, AccessType> clientAccessors);
        public abstract Task<BasicResponse> SubmitSyncErrorReportAsync(Guid syncId, string exception);
        public abstract Task<GenericResponse<List<GoogleCalendarCollection>>> GetGoogleCalendarsAsync();
        public abstract Task<BasicResponse> AssociateGoogleCalendarAsync(Guid brainId, Guid oAuth2AuthorizationId, string calendarId);
        public abstract Task<BasicResponse> DisassociateGoogleCalendarAsync(Guid brainId);
        public abstract Task<GenericResponse<DateTime>> GetAttachmentModifiedDateTimeAsync(Guid brainId, Guid attachmentId);
        /// <summary>
        /// The optional callback receives a bool and a double and returns a Task, so
        /// implementations can await each report. It defaults to null, so callers may omit it.
        /// </summary>
        public abstract Task<BlobReadResponse> GetAttachmentFileAsync(Guid brainId, Guid attachmentId, Func<bool, double, Task>? progressCallback = null);
        public abstract Task<GenericResponse<HashSet<Guid>>> GetMissingFileAttachmentsAsync(Guid brainId, List<Guid> attachmentIds, Func<bool, double, Task>? progressCallback = null);
        public abstract Task<BasicResponse> RemoveExternalAccountAsync(Guid oAuth2AuthorizationId);
        public abstract Task<BasicResponse> SubmitDiagnosticBundleAsync(Stream bundleStream);
        /// <summary>
        /// This returns an AccessType for the sync, takes the same nullable EntityQuery as
        /// GetPreSyncStatusAsync, and lists attachments to revert.
        /// </summary>
        public abstract Task<GenericResponse<AccessType>> InitializeSyncAsync(Guid syncId, Guid brainId, EntityQuery? entityQuery, SyncJobType syncJobType, List<Guid> attachmentsToRevert, bool isLightSync);
        /// <summary>
        /// This member and the next two share the sync id. Together they carry a declared total
        /// length, indexed chunks with a separate used length and running byte total, and a final
        /// chunk count with an MD5 string.
        /// </summary>
        public abstract Task<BasicResponse> InitializeClientSyncDeltaAsync(Guid syncId, long deltaLength);
        public abstract Task<BasicResponse> WriteClientSyncDeltaChunkAsync(Guid syncId, byte[] buffer, int chunkIndex, int length, long totalBytesSent);
        public abstract Task<BasicResponse> FinalizeClientSyncDeltaAsync(Guid syncId, int chunkCount, string md5);
        public abstract Task<SyncStatusResponse> GetCurrentSyncStatusAsync(Guid syncId);
        public abstract Task<BasicResponse> CommitSyncPointsAsync(Guid syncId);
        /// <summary>
        /// doesClientNeedNewSyncPoint is passed in, and the result comes back as a
        /// SyncFinalizationResponse inside the wrapper.
        /// </summary>
        public abstract Task<GenericResponse<SyncFinalizationResponse>> FinalizeSyncAsync(Guid syncId, bool doesClientNeedNewSyncPoint);
        public abstract Task<GenericResponse<UpdateInfo>> GetAuthenticatedUpdateInfoAsync(DistributionChannel distributionChannel, bool hasPerpetualLicense);
        /// <summary>
        /// The unauthenticated variant takes one more flag, isPaidUpgradeOffer, than the
        /// authenticated one.
        /// </summary>
        public abstract Task<GenericResponse<UpdateInfo>> GetUnauthenticatedUpdateInfoAsync(DistributionChannel distributionChannel, bool hasPerpetualLicense, bool isPaidUpgradeOffer);
        public abstract Task<GenericResponse<AccountStatus>> UpdateAccountStatusAsync(bool isActive);
        public abstract Task<GenericResponse<bool>> HandleThirdPartyPurchasesAsync(OsType osType, string data);
        public abstract Task<GenericResponse<bool>> ClaimThirdPartyPurchaseAsync(OsType osType, string data);
        public abstract Task<GenericResponse<List<DictionaryInfo>>> GetDictionariesManifestAsync();
        public abstract Task<BlobReadResponse> DownloadDictionaryAsync(string languageCode);
        public abstract Task<AuthenticationResponse> ExchangeExternalAuth0TokenAsync(string idToken);
        public abstract Task<BasicResponse> LinkExternalIdentityAsync(Guid pendingLinkStateId);
        public abstract Task<GenericResponse<List<ExternalIdentityInfo>>> GetExternalIdentitiesAsync();
        public abstract Task<BasicResponse> DeleteExternalIdentityAsync(Guid identityId);

        #region AI Methods
        public abstract Task<GenericResponse<AiQuotaStatus>> CheckAiQuotaAsync();
        #endregion

        #region MOTD (Message of the Day) Methods
        public abstract Task<GenericResponse<List<MotdMessageInfo>>> GetMotdMessagesAsync();
        #endregion
        /// <summary>
        /// The attribute marks the token as the one an async-iterator override receives from
        /// WithCancellation, so cancellation reaches the stream.
        /// </summary>
        public abstract IAsyncEnumerable<AiStreamEvent> StreamAiProxyAsync(AiProxyRequest request, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default);
        /// <summary>
        /// This and the other conversation members that return Task or a bare list carry no
        /// response object, so failures can only surface as exceptions or empty results.
        /// </summary>
        public abstract Task SaveAiConversationAsync(Guid conversationId, Guid brainId, List<AiMessage> messages, string modelId);
        /// <summary>
        /// limit and offset page the list, and searchQuery is optional, defaulting to null.
        /// </summary>
        public abstract Task<List<AiConversationInfo>> ListAiConversationsAsync(Guid brainId, int limit, int offset, string? searchQuery = null);
        public abstract Task<List<AiMessage>> LoadAiConversationAsync(Guid conversationId);
        public abstract Task DeleteAiConversationAsync(Guid conversationId);
        public abstract Task UpdateAiConversationTitleAsync(Guid conversationId, string title);
        /// <summary>
        /// keepMessageCount is the number of messages to keep, given as an int.
        /// </summary>
        public abstract Task TruncateAiConversationAsync(Guid conversationId, int keepMessageCount);
        
        #region Shared Thought Links Methods
        /// <summary>
        /// customSlug is optional and defaults to null, while the thought's name is always passed.
        /// </summary>
        public abstract Task<GenericResponse<SharedThoughtLinkInfo>> CreateSharedThoughtLinkAsync(Guid brainId, Guid thoughtId, string thoughtName, string? customSlug = null);
        /// <summary>
        /// Each setting is nullable and defaults to null, so a caller can pass only the ones it
        /// names.
        /// </summary>
        public abstract Task<GenericResponse<SharedThoughtLinkInfo>> UpdateSharedThoughtLinkAsync(Guid linkId, string? newSlug = null, bool? requiresLogin = null, bool? isActive = null);
        public abstract Task<BasicResponse> DeleteSharedThoughtLinkAsync(Guid linkId);
        public abstract Task<GenericResponse<List<SharedThoughtLinkInfo>>> GetSharedThoughtLinksAsync();
        public abstract Task<GenericResponse<SharedThoughtLinkInfo>> GetSharedThoughtLinkByThoughtAsync(Guid brainId, Guid thoughtId);
        /// <summary>
        /// The three list queries differ only in scope: all links, the link for one thought, and
        /// links within one brain.
        /// </summary>
        public abstract Task<GenericResponse<List<SharedThoughtLinkInfo>>> GetSharedThoughtLinksByBrainAsync(Guid brainId);
        #endregion
    }
}
