/*
 * Makes sure a user's meta brain exists with its seed rows and the expected home thought, then
 * uses it to attach URLs and file paths to the inbox thought and to list inbox attachments newest
 * first. EnsureMetaBrainExistsAsync runs before any context is handed out, and a per-instance set
 * of verified user ids lets later calls skip that check. Callers that get a BrainContext from
 * GetMetaBrainContextAsync own it and must dispose it.
 */
using WelreLio.Core.Data;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys;
using VulcanShared.Model;


namespace Vulcan.Model
{
    public class MetaBrainManager
    {
        /// <summary>
        /// User ids whose meta brain has passed the full check on this instance. An id is added
        /// only at the end of a successful check, so a check that throws is retried on the next
        /// call.
        /// </summary>
        WelreLio.Sys.ConcurrentSet<Guid> _verifiedUserIds = new WelreLio.Sys.ConcurrentSet<Guid>();
        readonly IBrainDataConnectionManager _brainDataConnectionManager;
        readonly BrainProvider _brainProvider;
        readonly WelreLio.Client.IClientLogic _clientLogic;
        public MetaBrainManager(
            IBrainDataConnectionManager brainDataConnectionManager,
            BrainProvider brainProvider,
            WelreLio.Client.IClientLogic clientLogic
            )
        {
            _brainDataConnectionManager = brainDataConnectionManager;
            _brainProvider = brainProvider;
            _clientLogic = clientLogic;
        }

        public async Task<string> GetBrainIdStringAsync(Guid userId)
        {
            await EnsureMetaBrainExistsAsync(userId);
            return UserMetaBrainHelper.GetBrainId(userId).ToString();
        }

        private async Task EnsureMetaBrainExistsAsync(Guid userId)
        {
            // Two calls for the same user that both start before either finishes each run the
            // whole check, which is why the seed writes use InsertIfMissingAsync.
            if (_verifiedUserIds.Contains(userId)) { return; }
            // The access context, built from the user id and the account key, is reused by every
            // connection opened below, including the one in EnsureThoughtExistsAsync.
            var accessContext = UserMetaBrainHelper.GetAccessContext(userId, _clientLogic.GetAccountKey(userId));
            var metaBrainId = UserMetaBrainHelper.GetBrainId(userId);

            var metaBrainContext = await _brainProvider.TryGetBrainContextForBackendUseAsync(
                userId: userId,
                brainId: metaBrainId
                );

            // No context means the meta brain has not been created yet, or that opening it failed
            // (as when another context of it opens at the same time, at sign-in), so only the
            // missing seed rows are written, in one connection and saved together.
            if (metaBrainContext is null)
            {
                await using (var conn = _brainDataConnectionManager.GetConnection(
                    accessContext: accessContext,
                    callerName: nameof(EnsureMetaBrainExistsAsync)
                    ))
                {

                    await conn.InsertIfMissingAsync(UserMetaBrainHelper.GetInitialSyncPoint(userId));
                    await conn.InsertIfMissingAsync(UserMetaBrainHelper.GetInboxThought(userId));
                    await conn.InsertIfMissingAsync(UserMetaBrainHelper.GetMetaHomeThought(userId));
                    await conn.InsertIfMissingAsync(UserMetaBrainHelper.GetHiddenBrainsFieldDefinition(userId));
                    await conn.InsertIfMissingAsync(UserMetaBrainHelper.GetHiddenBrainsFieldInstance(userId));

                    // Each setting type except Unknown gets a field definition, but a field
                    // instance is added only for types outside DictionaryTypes.
                    foreach (var userSetting in Enum.GetValues<WelreLio.Core.Model.UserSettingType>())
                    {
                        if (userSetting == WelreLio.Core.Model.UserSettingType.Unknown) { continue; }

                        await conn.InsertIfMissingAsync(UserMetaBrainHelper.GetUserSettingFieldDefinition(userId, userSetting));

                        if (!WelreLio.Core.Model.UserSettings.DictionaryTypes.Contains(userSetting))
                        {
                            await conn.InsertIfMissingAsync(UserMetaBrainHelper.GetUserSettingFieldInstance(userId, userSetting));
                        }
                    }
                    // One save commits every insert above, so the seed rows are written together.
                    await conn.SaveChangesAsync();
                }

                // The context is fetched again after seeding, and the new meta brain's home
                // thought is pointed at the meta home thought.
                metaBrainContext = await _brainProvider.TryGetBrainContextForBackendUseAsync(
                    userId: userId,
                    brainId: metaBrainId
                    );

                if (metaBrainContext is not null)
                {
                    await metaBrainContext.SetHomeThoughtAsync(WelreLio.Core.UserMetaBrainHelper.GetMetaHomeThoughtId(userId));
                }
                else
                {
                    //shouldn't happen.
                    throw new Exception("We just checked that a User Meta Brain exists but cannot get a BrainContext for that brain.");
                }
            }

            var thtId = WelreLio.Core.UserMetaBrainHelper.GetMetaHomeThoughtId(userId);

            // An existing brain whose home thought differs, or one just seeded, is repointed, and
            // the thought row is checked so the home thought refers to a stored thought.
            if (metaBrainContext.Brain.HomeThoughtId != thtId)
            {
                await metaBrainContext.SetHomeThoughtAsync(thtId);
                await EnsureThoughtExistsAsync(accessContext, thtId);
            }

            // The context is disposed before the id is marked verified, and that mark is skipped
            // if any earlier step throws.
            metaBrainContext.Dispose();
            _verifiedUserIds.TryAdd(userId);
        }

        /// <summary>
        /// Reads the thought in one connection and, only when it is absent, inserts the user's meta
        /// home thought in a second connection. The inserted row comes from accessContext.UserId
        /// and not from thtId, so this is only meaningful when thtId is that thought's id.
        /// </summary>
        private async Task EnsureThoughtExistsAsync(AccessContext accessContext, Guid thtId)
        {
            List<Thought> thoughts;
            await using (var conn = _brainDataConnectionManager.GetConnection(accessContext, callerName: nameof(EnsureThoughtExistsAsync)))
            {
                thoughts = await conn.GetThoughtsAsync(new List<Guid>() { thtId });
            }
            // SingleOrDefault throws if more than one returned thought has this id.
            var thought = thoughts.SingleOrDefault(t => t.Id == thtId);
            if (thought is null)
            {
                await using (var conn2 = _brainDataConnectionManager.GetConnection(accessContext, callerName: nameof(EnsureThoughtExistsAsync)))
                {
                    var metaHomeThought = UserMetaBrainHelper.GetMetaHomeThought(accessContext.UserId);
                    await conn2.InsertAsync(metaHomeThought);
                    await conn2.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Removes every attachment in the meta brain whose external URL location equals url, then
        /// attaches url to the inbox thought, so repeating a URL replaces its earlier attachment
        /// instead of adding another. If the lookup fails, nothing is removed and the attach still
        /// runs.
        /// </summary>
        public async Task<AttachmentsResponse> AttachUrlToInboxAsync(Guid userId, string title, string url)
        {
            using (var metaBrainContext = await GetMetaBrainContextAsync(userId: userId))
            {
                var inboxThoughtId = UserMetaBrainHelper.GetInboxThoughtId(userId);

                var response = await metaBrainContext.GetAttachmentsByLocationAsync(AttachmentType.ExternalUrl, url);
                if (response.IsSuccess() && response.Item.Any())
                {
                    foreach (var attach in response.Item)
                    {
                        // The removals are not user actions, so they add nothing to undo.
                        await metaBrainContext.RemoveAttachmentAsync(attach.Id, isUserAction: false);
                    }
                }

                return await metaBrainContext.AttachExternalUrlPathAsync(
                    thoughtId: inboxThoughtId,
                    entityType: WelreLio.Core.Model.Attachment.EntityType.Thought,
                    title: title,
                    url: url
                    );
            }
        }

        /// <summary>
        /// Unlike the URL path, nothing is removed first: KeepBoth with ignoreExisting false keeps
        /// an existing attachment of the same path, and the inbox thought is not activated.
        /// </summary>
        public async Task<AttachmentsResponse> AttachFileOrFolderToInboxAsync(Guid userId, string path)
        {
            using (var metaBrainContext = await GetMetaBrainContextAsync(userId: userId))
            {
                var inboxThought = UserMetaBrainHelper.GetInboxThought(userId);

                return await metaBrainContext.AttachPathsToExistingEntityAsync(
                    inboxThought,
                    WelreLio.Client.BrainContext.GetAttachmentsDispositionDictionary(AttachmentDisposition.External, path),
                    AttachmentConflictResolution.KeepBoth,
                    ignoreExisting: false,
                    activateThought: false,
                    path
                    );
            }
        }

        /// <summary>
        /// Returns the inbox thought's top-level attachments, leaving out notes and asset
        /// attachments. Any error yields an empty list instead of throwing.
        /// </summary>
        private async static Task<List<Attachment>> GetAttachmentsAsync(BrainContext metaBrainContext, Guid inboxThoughtId)
        {
            var response = await metaBrainContext.GetTopLevelAttachmentsAsync(
                sourceId: inboxThoughtId,
                sourceType: WelreLio.Core.Model.Attachment.EntityType.Thought,
                includeNotesAndAssetAttachments: false
            );

            if (response.HasErrors())
            {
                return new List<Attachment>();
            }

            //since we have everything into memory, might as well sort by date
            var atts = response.Item;
            // Sorts the response list in place, newest first: for creation times 5 and 3, x > y
            // returns -1, so the item created at 5 comes first. Equal times return 0, and their
            // order is not fixed.
            atts.Sort((x, y) =>
            {
                if (x.CreationDateTime < y.CreationDateTime) return 1;
                if (x.CreationDateTime > y.CreationDateTime) return -1;
                return 0;
            });

            return atts;
        }

        /// <summary>
        /// Runs the existence check and then opens a separate context for the caller, who must
        /// dispose it; the check's own context was already disposed.
        /// </summary>
        public async Task<BrainContext> GetMetaBrainContextAsync(Guid userId)
        {
            await EnsureMetaBrainExistsAsync(userId: userId);
            var brainId = UserMetaBrainHelper.GetBrainId(userId: userId);
            var response = await _brainProvider.TryGetBrainContextForBackendUseAsync(userId, brainId);

            if (response is not null)
            {
                return response;
            }
            // Reached only if welrelio was verified but the provider still returns no context.
            throw new Exception("Failed to retrieve meta brain context.");
        }

        /// <summary>
        /// Uses the caller's context as given; the user id only selects the inbox thought, and the
        /// meta brain is not checked here.
        /// </summary>
        public async static Task<List<Attachment>> RetrieveAttachmentsAsync(BrainContext brainContext, Guid userId)
        {
            var inboxThoughtId = UserMetaBrainHelper.GetInboxThoughtId(userId);
            return await GetAttachmentsAsync(brainContext, inboxThoughtId);
        }
    }
}
