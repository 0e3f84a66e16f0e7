/*
 * Manages who can reach a brain and the brain's lifecycle, using two stores: the server store
 * holds access entries, invitations and ServerBrain records, and a per-brain store holds settings
 * and brain elements. Reads build one accessor list from explicit entries, the caller's
 * organization groups and users, and open invitations. Writes apply an edited list back to entries
 * and invitations, then save the visibility setting, then send access emails. Access checks match
 * entries against the user and the user's groups. Deletion records a Deleting state with an
 * attempt count, clears the brain store, its files and the server record, then fires an event.
 */
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;
using WelreLio.Cloud.Core.Model;

namespace WelreLio.Cloud.Core.Data;

/// <summary>
/// Each public method opens and disposes its own connections, except the overloads that take a
/// ServerDataConnection, which run on the caller's connection and leave it open.
/// </summary>
public class ServerLogicHelper
{
    private static readonly ILogger logger = LogManager.GetLogger(typeof(ServerLogicHelper).FullName);

    private readonly IServerDataConnectionManager _serverDataConnectionManager;
    private readonly IBrainDataConnectionManager _brainDataConnectionManager;
    private readonly IUserManager _userManager;
    private readonly MailManager _mailManager;
    private readonly EventBus _eventBus;
    private readonly ICoreBlobStore _coreBlobStore;

    /// <summary>
    /// Caps deletion attempts: the count is kept as text in BrainStateContext and checked in
    /// DeleteBrainAsync.
    /// </summary>
    const int MAX_DELETE_BRAIN_TRY_COUNT = 2;

    public ServerLogicHelper(IServerDataConnectionManager serverDataConnectionManager, IBrainDataConnectionManager brainDataConnectionManager, IUserManager userManager, MailManager mailManager, EventBus eventBus, ICoreBlobStore coreBlobStore)
    {
        _serverDataConnectionManager = serverDataConnectionManager;
        _brainDataConnectionManager = brainDataConnectionManager;
        _userManager = userManager;
        _mailManager = mailManager;
        _eventBus = eventBus;
        _coreBlobStore = coreBlobStore;
}

    /// <summary>
    /// Returns the full accessor list, including organization members, together with the visibility
    /// read from the brain's own store.
    /// </summary>
    public async Task<BrainAccessResponse> GetBrainAccessAsync(Guid brainId, Guid userIdToFindOrganizationFrom, Version appVersion)
    {
        var accessors = await this.GetBrainAccessorsAsync(brainId, userIdToFindOrganizationFrom, true);
        var brainVisibility = BrainVisibility.Private;
        // The brain store is opened with an Admin access context built for the requesting user.
        await using (var conn = _brainDataConnectionManager.GetConnection(new AccessContext(userIdToFindOrganizationFrom, "", brainId, "", AccessType.Admin, true), "GetBrainAccessAsync"))
        {
            var visibilitySetting = await conn.GetAsync<BrainSetting>(BrainSetting.GetId(brainId, BrainSettingKey.Visibility));
            Enum.TryParse<BrainVisibility>(visibilitySetting?.Value, out brainVisibility);
            // This version has no protected visibilities, so every client (appVersion) gets the
            // stored value.
        }
        return BrainAccessResponse.CreateSuccess(null, brainVisibility, accessors);
    }

    /// <summary>
    /// Builds the list in up to four passes: explicit access entries, then organization groups and
    /// users, then missing addresses, then pending invitations. When userIdToFindOrganizationFrom
    /// is Guid.Empty or returnTeamMembers is false, only the first pass runs, so invitations are
    /// not included either.
    /// </summary>
    public async Task<List<BrainAccessor>> GetBrainAccessorsAsync(Guid brainId, Guid userIdToFindOrganizationFrom, bool returnTeamMembers)
    {
        var brainAccessors = new List<BrainAccessor>();
        
        await using (var conn = _serverDataConnectionManager.GetConnection("GetBrainAccessorsAsync"))
        {
            var brainAccessEntries = await conn.GetBrainAccessEntriesForBrainAsync(brainId);
            foreach (ServerBrainAccessEntry entry in brainAccessEntries)
            {
                var brainAccessor = new BrainAccessor()
                {
                    AccessorId = entry.AccessorId,
                    AccessType = entry.AccessType,
                    IsPending = false,
                    IsOrganizationUser = false
                };
                // An accessor id that matches no user is treated as a group; if no group matches
                // either, Name stays null until the address pass fills it.
                var user = await _userManager.GetUserByIdAsync(entry.AccessorId);
                if (user != null)
                {
                    brainAccessor.BrainAccessorUserType = user.BrainAccessorUserType;
                    brainAccessor.Name = user.FirstName + " " + user.LastName;
                }
                else
                {
                    var group = _userManager.GetGroupById(brainAccessor.AccessorId);
                    brainAccessor.IsGroup = true;
                    brainAccessor.BrainAccessorUserType = BrainAccessorUserType.Group;
                    brainAccessor.Name = group?.Name;
                }
                brainAccessors.Add(brainAccessor);
            }
        }

        // Everything up to the end of this block needs the requesting user's organization.
        if ((userIdToFindOrganizationFrom != Guid.Empty) && returnTeamMembers)
        {

        var user = await _userManager.GetUserByIdAsync(userIdToFindOrganizationFrom);
        var groups = _userManager.GetGroupsByOrganizationId(user.OrganizationId);
        foreach (var g in groups)
        {
            // SingleOrDefault throws if two accessors share an id, so ids in the list must be
            // unique.
            var existingBrainAccessor = brainAccessors.SingleOrDefault(a => a.AccessorId == g.Id);
            if (existingBrainAccessor == null)
            {
                // Members with no access entry are listed with AccessType.NoValue so the client can
                // show everyone in the organization.
                existingBrainAccessor = new BrainAccessor()
                {
                    AccessorId = g.Id,
                    AccessType = AccessType.NoValue
                };
                brainAccessors.Add(existingBrainAccessor);
            }
            // Fields are overwritten on accessors that already came from an entry too, but their
            // AccessType from the entry is kept.
            existingBrainAccessor.BrainAccessorUserType = BrainAccessorUserType.Group;
            existingBrainAccessor.EmailAddress = g.Name;
            existingBrainAccessor.Name = g.Name;
            existingBrainAccessor.IsOrganizationUser = true; // unless brain was removed from group, we know this will be true
            existingBrainAccessor.IsPending = false; // unless user accepts invitation
            existingBrainAccessor.IsGroup = true;
        }

        // Users are merged after groups, so if a user and a group shared an id, the user's fields
        // would win.
        var users = _userManager.GetUsersByOrganizationId(user.OrganizationId);
        foreach (var u in users)
        {
            var existingBrainAccessor = brainAccessors.SingleOrDefault(a => a.AccessorId == u.Id);
            if (existingBrainAccessor == null)
            {
                existingBrainAccessor = new BrainAccessor()
                {
                    AccessorId = u.Id,
                    AccessType = AccessType.NoValue
                };
                brainAccessors.Add(existingBrainAccessor);
            }
            existingBrainAccessor.BrainAccessorUserType = u.BrainAccessorUserType;
            existingBrainAccessor.EmailAddress = u.EmailAddress;
            existingBrainAccessor.Name = u.FirstName + " " + u.LastName;
            existingBrainAccessor.IsOrganizationUser = true; // unless brain was removed from team or org was removed from team, we know this will be true
            existingBrainAccessor.IsPending = false; // unless user accepts invitation
            existingBrainAccessor.IsGroup = false;
        }
        // Every accessor still without an address gets one here: from its group, from its user, or
        // from the Not Found text. The invitation match below compares against these addresses.
        foreach (var brainAccessor in brainAccessors.Where(a => String.IsNullOrEmpty(a.EmailAddress)))
        {
            var isFound = false;
            if (brainAccessor.IsGroup)
            {
                var group = _userManager.GetGroupById(brainAccessor.AccessorId);
                if (group != null)
                {
                    isFound = true;
                    brainAccessor.EmailAddress = group.Name;
                    brainAccessor.Name = group.Name;
                }
            }
            else
            {
                var u = await _userManager.GetUserByIdAsync(brainAccessor.AccessorId);
                if (u != null)
                {
                    isFound = true;
                    brainAccessor.EmailAddress = u.EmailAddress;
                    brainAccessor.Name = u.FirstName + " " + u.LastName;
                }
            }
            if (!isFound)
            {
                // For example, an accessor id with no user or group gets "<id> (Not Found)" as
                // both address and name.
                brainAccessor.EmailAddress = $"{brainAccessor.AccessorId} (Not Found)";
                brainAccessor.Name = $"{brainAccessor.AccessorId} (Not Found)";
            }
        }

        // Invitations are read on a second, separate server connection after the first one is
        // disposed.
        await using (var conn = _serverDataConnectionManager.GetConnection("GetBrainAccessorsAsync"))
        {
            var invitations = await conn.GetInvitationsByBrainIdAsync(brainId);
            foreach (Invitation invitation in invitations)
            {
                // Matching ignores case, so an invitation for an address that already belongs to a
                // listed accessor is not added again.
                var existingBrainAccessor = brainAccessors.SingleOrDefault(a => a.EmailAddress.ToLower() == invitation.EmailAddress.ToLower());
                if (existingBrainAccessor == null)
                {
                    // The invitation's own Id becomes AccessorId, and UpdateBrainAccessAsync uses
                    // that id to find the invitation again.
                    existingBrainAccessor = new BrainAccessor()
                    {
                        AccessorId = invitation.Id,
                        AccessType = AccessType.Reader,
                        BrainAccessorUserType = BrainAccessorUserType.Invited,
                        EmailAddress = invitation.EmailAddress,
                        IsOrganizationUser = false,
                        IsPending = true,
                        Name = invitation.EmailAddress,
                        IsGroup = false
                    };
                    brainAccessors.Add(existingBrainAccessor);
                }
            }
        }
        }

        return brainAccessors;
    }

    /// <summary>
    /// Saves what the access settings edited: the brain's visibility and its accessors. Only an
    /// owner may do it. An accessor set to None loses its entry (or invitation); a pending accessor
    /// is kept as an invitation for its address; any other gets or updates its entry. With
    /// sendUserEmail each newly granted user or invited address is told. Item is true when the
    /// caller is no longer an owner afterwards, i.e. ownership has moved.
    /// </summary>
    public async Task<GenericResponse<bool>> UpdateBrainAccessAsync(Guid brainId, Guid userId, BrainVisibility brainVisibility, List<BrainAccessor> brainAccessors, bool sendUserEmail = true)
    {
        // Addresses are collected here and emailed only after both stores have been saved.
        var newlyGrantedEmailAddresses = new List<string>();
        bool isStillOwner;
        await using (var conn = _serverDataConnectionManager.GetConnection("UpdateBrainAccessAsync"))
        {
            // No entry or invitation changes unless the caller already holds Admin access.
            if (!await DoesUserHaveBrainAccessAsync(conn, userId, AccessType.Admin, brainId))
            {
                return Response<GenericResponse<bool>>.CreateUnauthorizedError();
            }

            // Entries and invitations are read once before the loop. The deletes, inserts and
            // updates below are followed by a single SaveChangesAsync.
            var entries = await conn.GetBrainAccessEntriesForBrainAsync(brainId);
            var invitations = await conn.GetInvitationsByBrainIdAsync(brainId);
            foreach (var accessor in brainAccessors)
            {
                if (accessor.IsPending)
                {
                    // An invitation that exists and is not set to None is left unchanged, because
                    // invitations store no access type.
                    var invitation = invitations.SingleOrDefault(i => i.Id == accessor.AccessorId);
                    if (accessor.AccessType == AccessType.NoValue)
                    {
                        if (invitation != null)
                            conn.Delete(invitation);
                    }
                    else if (invitation == null)
                    {
                        // Reusing the accessor id as the invitation Id keeps reads and writes
                        // matched by the same key.
                        await conn.InsertAsync(new Invitation { Id = accessor.AccessorId, BrainId = brainId, EmailAddress = accessor.EmailAddress, CreationDateTime = DateTime.UtcNow });
                        newlyGrantedEmailAddresses.Add(accessor.EmailAddress);
                    }
                    continue;
                }

                // Only accessors present in the list are touched; entries for accessors left out
                // of the list stay as they are.
                var entry = entries.SingleOrDefault(e => e.AccessorId == accessor.AccessorId);
                if (accessor.AccessType == AccessType.NoValue)
                {
                    if (entry != null)
                        conn.Delete(entry);
                }
                else if (entry == null)
                {
                    await conn.InsertAsync(new ServerBrainAccessEntry(brainId, accessor.AccessorId, accessor.AccessType));
                    // Groups and accessors without an address are never emailed.
                    if (!accessor.IsGroup && !string.IsNullOrEmpty(accessor.EmailAddress))
                        newlyGrantedEmailAddresses.Add(accessor.EmailAddress);
                }
                else if (entry.AccessType != accessor.AccessType)
                {
                    entry.AccessType = accessor.AccessType;
                    conn.Update(entry);
                }
            }

            await conn.SaveChangesAsync();
            // Checked again after saving, so the result reflects the new entries. For example, an
            // owner who sets their own entry to Reader, with no Admin group, gets false here and
            // Item true.
            isStillOwner = await DoesUserHaveBrainAccessAsync(conn, userId, AccessType.Admin, brainId);
        }

        // The visibility is a setting of the brain itself, stored by name as GetBrainAccessAsync reads it.
        string brainName;
        await using (var brainConn = _brainDataConnectionManager.GetConnection(new AccessContext(userId, "", brainId, "", AccessType.Admin, true), "UpdateBrainAccessAsync"))
        {
            var visibilitySetting = await brainConn.GetAsync<BrainSetting>(BrainSetting.GetId(brainId, BrainSettingKey.Visibility));
            // The visibility setting is created if missing, rewritten only when its stored text
            // differs, and left alone otherwise.
            if (visibilitySetting == null)
            {
                visibilitySetting = BrainSetting.CreateNew(brainId, BrainSettingKey.Visibility);
                visibilitySetting.Value = brainVisibility.ToString();
                await brainConn.InsertAsync(visibilitySetting);
            }
            else if (visibilitySetting.Value != brainVisibility.ToString())
            {
                visibilitySetting.Value = brainVisibility.ToString();
                brainConn.UpdateSyncable(visibilitySetting);
            }
            await brainConn.SaveChangesAsync();
            // The brain name is used only in the access emails; a missing setting gives "".
            brainName = (await brainConn.GetAsync<BrainSetting>(BrainSetting.GetId(brainId, BrainSettingKey.BrainName)))?.Value ?? "";
        }

        if (sendUserEmail && newlyGrantedEmailAddresses.Count > 0)
        {
            // An unknown inviting user leaves the inviter name empty rather than stopping the
            // emails.
            var invitor = await _userManager.GetUserByIdAsync(userId);
            string invitorName = invitor == null ? "" : invitor.FirstName + " " + invitor.LastName;
            foreach (string emailAddress in newlyGrantedEmailAddresses)
            {
                await _userManager.ProcessNewAccessGrantedAsync(brainId, brainName, invitorName, emailAddress);
            }
        }

        return GenericResponse<bool>.CreateSuccess(!isStillOwner);
    }

    /// <summary>
    /// The three overloads chain together: look up the user and group ids, open a connection, then
    /// pick the best matching entry.
    /// </summary>
    public async Task<AccessType> GetUserAccessTypeForBrainAsync(Guid userId, Guid brainId)
    {
        var user = await _userManager.GetUserByIdAsync(userId);
        var groupIds = _userManager.GetGroupIdsByUserId(userId);
        return await GetUserAccessTypeForBrainAsync(user, groupIds, brainId);
    }

    public async Task<AccessType> GetUserAccessTypeForBrainAsync(CommonUser user, List<Guid> groupIds, Guid brainId)
    {
        await using (var conn = _serverDataConnectionManager.GetConnection("GetUserAccessTypeForBrainAsync"))
        {
            return await GetUserAccessTypeForBrainAsync(conn, user, groupIds, brainId);
        }
    }

    public async Task<AccessType> GetUserAccessTypeForBrainAsync(ServerDataConnection conn, CommonUser user, List<Guid> groupIds, Guid brainId)
    {
        var entry = await GetServerBrainAccessEntryForUserForBrainAsync(conn, user, groupIds, brainId);
        // NoValue is returned when no entry matches the user or their groups.
        return entry?.AccessType ?? AccessType.NoValue;
    }

    public async Task<CoreBrainAccessEntry> GetServerBrainAccessEntryForUserForBrainAsync(ServerDataConnection conn, CommonUser user, List<Guid> groupIds, Guid brainId)
    {
        var entries = await conn.GetBrainAccessEntriesForBrainAsync(brainId);
        return ServerBrainAccessEntry.GetBest(entries, user, groupIds);
    }

    /// <summary>
    /// True when any entry for the user directly, or for any of the user's groups, is at least the
    /// required level. For example, a user with a direct Reader entry and an Admin group passes an
    /// Admin check.
    /// </summary>
    public async Task<bool> DoesUserHaveBrainAccessAsync(ServerDataConnection conn, Guid userId, AccessType requiredAccessType, Guid brainId)
    {
        var brainAccessEntries = await conn.GetBrainAccessEntriesForBrainAsync(brainId);
        var groupIds = _userManager.GetGroupIdsByUserId(userId);
        if (brainAccessEntries.Any(e => (e.AccessorId == userId || groupIds.Contains(e.AccessorId)) && e.AccessType.IsAccessTypeAtLeast(requiredAccessType)))
        {
            return true;
        }
        return false;
    }

    public async Task<GenericResponse<bool>> DoesBrainExistAsync(Guid brainId)
    {
        await using (var conn = _serverDataConnectionManager.GetConnection("DoesBrainExistAsync"))
        {
            var brain = await conn.GetAsync<ServerBrain>(brainId);
            // A missing brain gives a successful response with false, not an error.
            return GenericResponse<bool>.CreateSuccess(brain != null);
        }
    }

    public async Task DeleteBrainAsync(Guid brainId, Guid userId)
    {
        ServerBrain brain;
        await using (var conn = _serverDataConnectionManager.GetConnection("DeleteBrainAsync"))
        {
            // Welrelio must exist; a null brain throws when its state is read.
            brain = await conn.GetAsync<ServerBrain>(brainId);
        }

        // Attempt count trace: a brain not yet Deleting starts at 0 and is stored as "1". A second
        // call reads "1" and stores "2". A third call reads "2", equal to the cap, and returns. So
        // at most two attempts run.
        int tryCount = 0;
        if (brain.BrainState == BrainState.Deleting)
        {
            int.TryParse(brain.BrainStateContext, out tryCount);
            if (tryCount == MAX_DELETE_BRAIN_TRY_COUNT)
            {
                logger.Warn(LogMessage.Create($"Tried to delete Brain {brainId} {tryCount} times. Not trying any more."));

                return;
            }
        }

        // The state and count are saved before any data is removed, so a failed run leaves the
        // brain marked Deleting with its count.
        await SetBrainStateAsync(brainId, userId, BrainState.Deleting, (++tryCount).ToString());

        // One context serves the brain store, the blob store and the server delete, which reads
        // its BrainId.
        var accessContext = new AccessContext(userId, "", brainId, "", AccessType.Admin, true);

        // Removes every entity type held in welrelio's own store. Each call runs on its own, so a
        // failure leaves the earlier types removed, and the next attempt repeats the work.
        await using (var brainConn = _brainDataConnectionManager.GetConnection(accessContext, "DeleteBrainAsync"))
        {
            // Delete all brain elements
            await brainConn.DeleteAllInBrainAsync<Thought>();
            await brainConn.DeleteAllInBrainAsync<Link>();
            await brainConn.DeleteAllInBrainAsync<Attachment>();
            await brainConn.DeleteAllInBrainAsync<Tombstone>();
            await brainConn.DeleteAllInBrainAsync<SyncPoint>();
            await brainConn.DeleteAllInBrainAsync<BrainSetting>();
            await brainConn.DeleteAllInBrainAsync<BrainUser>();
            await brainConn.DeleteAllInBrainAsync<ModificationLog>();
            await brainConn.DeleteAllInBrainAsync<CalendarEvent>();
            await brainConn.DeleteAllInBrainAsync<FieldDefinition>();
            await brainConn.DeleteAllInBrainAsync<FieldInstance>();
        }

        // Files are removed only after welrelio store has been cleared, and before the server
        // record is deleted.
        _coreBlobStore.DeleteAllBrainFiles(accessContext);

        // Delete all server brain elements
        await using (var serverConn = _serverDataConnectionManager.GetConnection("DeleteBrainAsync"))
        {
            // The server record goes last, after the brain data and files, and is written by the
            // following SaveChangesAsync.
            serverConn.Delete<ServerBrain>(accessContext.BrainId);
            await serverConn.SaveChangesAsync();
        }

        // BrainState.Available is passed in the event, although the change type is Deleted.
        await _eventBus.FireUpdatedBrainsListAsync(new UpdatedBrainsListEventArgs(userId, brainId, BrainChangeType.Deleted, BrainState.Available));
    }

    /// <summary>
    /// The state is saved before the event fires. A failing event is only logged, so the saved
    /// state stands and callers such as DeleteBrainAsync carry on.
    /// </summary>
    public async Task SetBrainStateAsync(Guid brainId, Guid userId, BrainState brainState, string brainStateContext)
    {
        await using (var conn = _serverDataConnectionManager.GetConnection("SetBrainStateAsync"))
        {
            // Welrelio must exist; a null result throws when its state is set.
            var brain = await conn.GetAsync<ServerBrain>(brainId);
            brain.BrainState = brainState;
            brain.BrainStateContext = brainStateContext;
            conn.Update(brain);
            await conn.SaveChangesAsync();
            try
            {
                await _eventBus.FireUpdatedBrainsListAsync(new UpdatedBrainsListEventArgs(userId, brainId, BrainChangeType.StateChanged, brainState));
            }
            catch (Exception e)
            {
                logger.Warn(LogMessage.Create("Error while notifying EventBus of brain state change will be ignored: " + e.Message));
            }
        }
    }
}
