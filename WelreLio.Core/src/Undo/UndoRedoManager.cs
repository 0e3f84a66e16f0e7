/*
 * Keeps undo and redo histories in memory for each access context, keyed by CombinedKey, and
 * replays the commands of chosen actions against the brain's data store and blob store. Add
 * records a new action unless that key is locked. It first tries to fold the action into the
 * newest undo entry, then clears the redo list. UndoRedoShiftAsync moves actions between the two
 * lists, runs their data and file commands on one connection, saves once, and returns a merged
 * UndoRedoResult telling the caller which entity updates and refreshes to apply. A separate map
 * stamps the last change time per key.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Request;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Core.Undo;

/// <summary>
/// Collects what an undo or redo step changed: entity update requests in four separate lists, plus
/// refresh flags. Flags only ever turn on, through the Request methods or Merge, so a combined
/// result asks for a refresh if any part did.
/// </summary>
public sealed class UndoRedoResult
{
    private readonly List<ThoughtUpdateRequest> thoughtUpdateRequests = [];
    private readonly List<EntityUpdateRequest> linkUpdateRequests = [];
    private readonly List<EntityUpdateRequest> attachmentUpdateRequests = [];
    private readonly List<CalendarEventUpdateRequest> calendarEventUpdateRequests = [];

    /// <summary>
    /// Each getter yields from the private list lazily, so callers cannot add through it, and a
    /// view taken now also shows requests added later.
    /// </summary>
    public IEnumerable<ThoughtUpdateRequest> ThoughtUpdateRequests
    {
        get
        {
            foreach (var req in thoughtUpdateRequests)
            {
                yield return req;
            }
        }
    }

    public IEnumerable<EntityUpdateRequest> LinkUpdateRequests
    {
        get
        {
            foreach (var req in linkUpdateRequests)
            {
                yield return req;
            }
        }
    }

    public IEnumerable<EntityUpdateRequest> AttachmentUpdateRequests
    {
        get
        {
            foreach (var req in attachmentUpdateRequests)
            {
                yield return req;
            }
        }
    }

    public IEnumerable<CalendarEventUpdateRequest> CalendarEventUpdateRequests
    {
        get
        {
            foreach (var req in calendarEventUpdateRequests)
            {
                yield return req;
            }
        }
    }

    public bool NeedsPinsRefresh { get; private set; }
    public bool NeedsBrainSettingsRefresh { get; private set; }
    public bool NeedsWallpaperRefresh { get; private set; }
    public bool NeedsContentRefresh { get; private set; }
    public bool NeedsTypesRefresh { get; private set; }
    public bool NeedsTagsRefresh { get; private set; }

    /// <summary>
    /// Appends the other result's requests after this one's, keeping their order, and ORs every
    /// flag. Passing this same instance would enumerate each list while appending to it, which List
    /// throws on.
    /// </summary>
    public void Merge(UndoRedoResult result)
    {
        thoughtUpdateRequests.AddRange(result.ThoughtUpdateRequests);
        linkUpdateRequests.AddRange(result.LinkUpdateRequests);
        attachmentUpdateRequests.AddRange(result.AttachmentUpdateRequests);
        calendarEventUpdateRequests.AddRange(result.CalendarEventUpdateRequests);
        NeedsPinsRefresh |= result.NeedsPinsRefresh;
        NeedsBrainSettingsRefresh |= result.NeedsBrainSettingsRefresh;
        NeedsWallpaperRefresh |= result.NeedsWallpaperRefresh;
        NeedsContentRefresh |= result.NeedsContentRefresh;
        NeedsTypesRefresh |= result.NeedsTypesRefresh;
        NeedsTagsRefresh |= result.NeedsTagsRefresh;
    }

    public void RequestPinsRefresh() => NeedsPinsRefresh = true;
    public void RequestBrainSettingsRefresh() => NeedsBrainSettingsRefresh = true;
    public void RequestWallpaperRefresh() => NeedsWallpaperRefresh = true;
    public void RequestContentRefresh() => NeedsContentRefresh = true;
    public void RequestTypesRefresh() => NeedsTypesRefresh = true;
    public void RequestTagsRefresh() => NeedsTagsRefresh = true;

    public void AddThoughtUpdateRequest(ThoughtUpdateRequest request) => thoughtUpdateRequests.Add(request);
    public void AddLinkUpdateRequest(EntityUpdateRequest request) => linkUpdateRequests.Add(request);
    public void AddAttachmentUpdateRequest(EntityUpdateRequest request) => attachmentUpdateRequests.Add(request);
    public void AddCalendarEventUpdateRequest(CalendarEventUpdateRequest request) => calendarEventUpdateRequests.Add(request);
}

/// <summary>
/// A snapshot of one context's history as GetStack hands it out: undo items run oldest first, and
/// the next redo sits at index 0 of the redo items.
/// </summary>
public sealed class UndoRedoStack(List<UndoRedoAction> undoItems, List<UndoRedoAction> redoItems)
{
    public List<UndoRedoAction> UndoItems { get; } = undoItems;
    public List<UndoRedoAction> RedoItems { get; } = redoItems;
}

public sealed class UndoRedoManager
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.Undo.UndoRedoManager");
    /// <summary>
    /// Two note saves on the same thought are folded together only when the earlier action's
    /// CreatedAt is no more than this far in the past.
    /// </summary>
    private static readonly TimeSpan NOTE_SQUASH_WINDOW = TimeSpan.FromMinutes(1);

    private readonly IBrainDataConnectionManager brainDataConnectionManager;
    private readonly ICoreBlobStore blobStore;
    private readonly IBrainFilePathResolverFactory brainFilePathResolverFactory;
    private readonly UnloadAttachmentEventBus unloadAttachmentEventBus;
    /// <summary>
    /// Histories keyed by AccessContext.CombinedKey. Each undo list runs oldest to newest, and each
    /// redo list puts the next action to redo first.
    /// </summary>
    private readonly Dictionary<string, List<UndoRedoAction>> undoActions = [];
    private readonly Dictionary<string, List<UndoRedoAction>> redoActions = [];
    /// <summary>
    /// A key set to true makes Add ignore new actions for that context; a missing key counts as
    /// unlocked.
    /// </summary>
    private readonly Dictionary<string, bool> locks = [];
    /// <summary>
    /// The last change time per key, written by Add and UndoRedoShiftAsync and read by
    /// GetBrainLastUpdated.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> lastUpdateTime = [];

    public UndoRedoManager(IBrainDataConnectionManager brainDataConnectionManager, ICoreBlobStore blobStore, IBrainFilePathResolverFactory brainFilePathResolverFactory, UnloadAttachmentEventBus unloadAttachmentEventBus)
    {
        this.brainDataConnectionManager = brainDataConnectionManager;
        this.blobStore = blobStore;
        this.brainFilePathResolverFactory = brainFilePathResolverFactory;
        this.unloadAttachmentEventBus = unloadAttachmentEventBus;
    }

    /// <summary>
    /// Creates an empty list for the key on first use and returns the live stored list, not a copy,
    /// so Clear or Add on the result changes the history itself.
    /// </summary>
    List<UndoRedoAction> EnsureDictionary(Dictionary<string, List<UndoRedoAction>> dictionary, AccessContext accessContext)
    {
        var pairKey = accessContext.CombinedKey;

        lock (dictionary)
        {
            if (!dictionary.ContainsKey(pairKey))
            {
                dictionary.Add(pairKey, []);
            }
        }

        return dictionary[pairKey];
    }

    /// <summary>
    /// Relies on the undo list for the key already existing, since the indexer throws
    /// KeyNotFoundException otherwise. Inserting at the front makes the most recently undone action
    /// the first one redone.
    /// </summary>
    private void MoveUndoToRedo(AccessContext accessContext, UndoRedoAction action)
    {
        var pairKey = accessContext.CombinedKey;
        undoActions[pairKey].Remove(action);
        var l = EnsureDictionary(redoActions, accessContext);
        l.Insert(0, action);
    }

    /// <summary>
    /// Appends to the end of the undo list, so a redone action becomes the newest undo entry again.
    /// </summary>
    private void MoveRedoToUndo(AccessContext accessContext, UndoRedoAction action)
    {
        var pairKey = accessContext.CombinedKey;
        redoActions[pairKey].Remove(action);
        var l = EnsureDictionary(undoActions, accessContext);
        l.Add(action);
    }

    public void Add(AccessContext accessContext, UndoRedoAction action)
    {
        var pairKey = accessContext.CombinedKey;

        // While the stack is locked, the action is discarded, not queued for later.
        if (locks.ContainsKey(pairKey) && locks[pairKey])
        {
            return;
        }

        // The squash and merge helpers index undoActions[pairKey] directly, so the list must exist
        // before they run.
        EnsureDictionary(undoActions, accessContext);

        SetBrainLastUpdated(accessContext);

        bool merged = false;

        // A failure in either helper is logged and treated as not merged, so the action is still
        // appended below.
        try
        {
            merged = TrySquashNoteAction(accessContext, action);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Exception attempting to squash note undo actions: {ex}"));
        }

        if (!merged)
        {
            try
            {
                merged = MergeSubAttachmentIntoParent(accessContext, action);
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Exception attempting to merge undo actions: {ex}"));
            }
        }

        if (!merged)
        {
            undoActions[pairKey].Add(action);
        }

        // Any new action, including one folded into the previous entry, empties what could be
        // redone.
        if (redoActions.ContainsKey(pairKey))
        {
            redoActions[pairKey].Clear();
        }
    }

    /// <summary>
    /// Returns copies, so the caller can read or change them without touching the stored history.
    /// </summary>
    public UndoRedoStack GetStack(AccessContext accessContext)
    {
        var undoActions = EnsureDictionary(this.undoActions, accessContext).ToList();
        var redoActions = EnsureDictionary(this.redoActions, accessContext).ToList();
        return new UndoRedoStack(undoActions, redoActions);
    }

    private List<UndoRedoAction> GetUndoActions(AccessContext accessContext, int steps)
    {
        logger.Debug(LogMessage.Create("UndoRedoManager.GetUndoActions(" + accessContext.BrainId + ", " + steps + ")"));
        var actions = new List<UndoRedoAction>();
        var original = EnsureDictionary(undoActions, accessContext).ToList();

        // Here steps is negative. The loop walks from the newest entry down to index Count +
        // steps, clamped at 0. With 5 entries and steps -2 it takes indices 4 then 3; with steps
        // -10 it takes all five. It iterates a copy because MoveUndoToRedo removes from the live
        // list, and the redo list ends up with entry 3 ahead of entry 4.
        for (var i = original.Count - 1; i >= Math.Max(0, original.Count + steps); i--)
        {
            actions.Add(original[i]);
            MoveUndoToRedo(accessContext, original[i]);
        }

        return actions;
    }

    private List<UndoRedoAction> GetRedoActions(AccessContext accessContext, int steps)
    {
        logger.Debug(LogMessage.Create("UndoRedoManager.GetRedoActions(" + accessContext.BrainId + ", " + steps + ")"));
        var actions = new List<UndoRedoAction>();
        // With redo items [A, B, C] and steps 2, the loop runs for i = 0 and 1, taking A then B
        // and appending each to the undo list in that order. With steps 0, Min gives -1 and
        // nothing is taken.
        var original = EnsureDictionary(redoActions, accessContext).ToList();

        // steps is positive and taken from the front; steps beyond the redo items are bounded by
        // the stack size.
        for (var i = 0; i <= Math.Min(steps, original.Count) - 1; i++)
        {
            actions.Add(original[i]);
            MoveRedoToUndo(accessContext, original[i]);
        }

        return actions;
    }

    /// <summary>
    /// Empties both lists for the context but keeps their keys; the lock flag and the last-update
    /// time stay as they are.
    /// </summary>
    public void ClearStack(AccessContext accessContext)
    {
        EnsureDictionary(undoActions, accessContext).Clear();
        EnsureDictionary(redoActions, accessContext).Clear();
    }

    /// <summary>
    /// Until UnlockUndoRedoStack is called for the same key, Add drops every action for this
    /// context; GetStack, ClearStack and UndoRedoShiftAsync still work.
    /// </summary>
    public void LockUndoRedoStack(AccessContext accessContext)
    {
        var pairKey = accessContext.CombinedKey;

        if (locks.ContainsKey(pairKey))
        {
            locks[pairKey] = true;
        }
        else
        {
            locks.Add(pairKey, true);
        }
    }

    /// <summary>
    /// Does nothing for a key that was never locked, which already counts as unlocked.
    /// </summary>
    public void UnlockUndoRedoStack(AccessContext accessContext)
    {
        var pairKey = accessContext.CombinedKey;

        if (locks.ContainsKey(pairKey))
        {
            locks[pairKey] = false;
        }
    }

    /// <summary>
    /// Negative steps undo that many actions, while zero or positive steps redo. Zero takes no
    /// action but still opens a connection, saves and stamps the update time. Actions move between
    /// the lists before any command runs, so if a command throws, they stay moved and the
    /// SaveChangesAsync call after the loop is never reached. Commands run in action order: undone
    /// actions newest first, redone ones oldest first, with each action's commands in their stored
    /// order.
    /// </summary>
    public async Task<GenericResponse<UndoRedoResult>> UndoRedoShiftAsync(AccessContext accessContext, int steps)
    {
        var undoRedoCommands = new List<UndoRedoCommand>();
        var result = new UndoRedoResult();

        if (steps < 0)
        {
            var undoActions = GetUndoActions(accessContext, steps);
            foreach (var undoAction in undoActions)
            {
                undoRedoCommands.AddRange(undoAction.UndoCommands);
                result.Merge(undoAction.Result);
            }
        }
        else
        {
            var redoActions = GetRedoActions(accessContext, steps);
            foreach (var redoAction in redoActions)
            {
                undoRedoCommands.AddRange(redoAction.RedoCommands);
                result.Merge(redoAction.Result);
            }
        }

        var updateBrainThumbnail = false;

        var pathResolver = brainFilePathResolverFactory.CreateWithAccessContext(accessContext);
        await using (var conn = brainDataConnectionManager.GetConnection(accessContext, "UndoRedoShiftAsync"))
        {
            foreach (var undoRedoCommand in undoRedoCommands)
            {
                // Data commands go through the connection; the save after the loop runs once for
                // the whole batch.
                if (undoRedoCommand.IsDataOperation)
                {
                    await conn.HandleUndoRedoCommandAsync(undoRedoCommand);
                }
                else if (undoRedoCommand.IsFileOperation)
                {
                    // File commands carry the attachment as JSON in Data. ExtraData must be a Guid
                    // for the trash commands and a string path for the path commands, or the casts
                    // below throw InvalidCastException.
                    var attachment = JsonConvert.DeserializeObject<Attachment>(undoRedoCommand.Data);
                    // A change to a brain-level wallpaper.png or brainIcon.png marks the brain
                    // thumbnail for a date update after the main save.
                    if (attachment.SourceType == Attachment.EntityType.Brain)
                    {
                        if (attachment.Name == "wallpaper.png" ||
                            attachment.Name == "brainIcon.png")
                        {
                            updateBrainThumbnail = true;
                        }
                    }

                    var fullAttachmentPath = pathResolver.ResolveFullAttachmentLocation(attachment);

                    switch (undoRedoCommand.CommandType)
                    {
                        case UndoRedoCommandType.RestoreAttachmentFromTrash:
                            blobStore.RestoreAttachmentFromTrash(accessContext, attachment, (Guid)undoRedoCommand.ExtraData);
                            break;
                        case UndoRedoCommandType.MoveAttachmentToTrash:
                            // Listeners are told to unload the file at its resolved path before
                            // the blob store moves it; restoring from trash fires no such event.
                            unloadAttachmentEventBus.FireUnloadAttachment(new UnloadAttachmentEventArgs(fullAttachmentPath));
                            blobStore.MoveAttachmentToTrash(accessContext, attachment, (Guid)undoRedoCommand.ExtraData);
                            break;
                        case UndoRedoCommandType.MoveAttachmentToPath:
                            unloadAttachmentEventBus.FireUnloadAttachment(new UnloadAttachmentEventArgs(fullAttachmentPath));
                            await blobStore.MoveAttachmentToPathAsync(accessContext, attachment, (string)undoRedoCommand.ExtraData);
                            break;
                        case UndoRedoCommandType.RestoreAttachmentFromPath:
                            unloadAttachmentEventBus.FireUnloadAttachment(new UnloadAttachmentEventArgs(fullAttachmentPath));
                            await blobStore.RestoreAttachmentFromPathAsync(accessContext, attachment, (string)undoRedoCommand.ExtraData);
                            break;
                        default:
                            throw new InvalidOperationException($"Unexpected command type: {undoRedoCommand.CommandType}");
                    }
                }
                else
                {
                    throw new InvalidOperationException($"Unexpected command type: {undoRedoCommand.CommandType}");
                }
            }

            await conn.SaveChangesAsync();
        }

        // Runs on a second connection after the first is disposed. It sets the ThumbnailDate
        // setting to now, inserting the setting if absent, then saves separately.
        if (updateBrainThumbnail)
        {
            var thumbnailDateId = BrainSetting.GetId(accessContext.BrainId, BrainSettingKey.ThumbnailDate);
            await using var conn = brainDataConnectionManager.GetConnection(accessContext, "UndoRedoShiftAsync");
            var thumbnailDateSetting = await conn.GetAsync<BrainSetting>(thumbnailDateId);
            if (thumbnailDateSetting != null)
            {
                thumbnailDateSetting.Value = Utils.GetPersistedDateTimeString(DateTime.UtcNow);
                conn.UpdateSyncable(thumbnailDateSetting);
            }
            else
            {
                var model = BrainSetting.CreateNew(accessContext.BrainId, BrainSettingKey.ThumbnailDate);
                model.Value = Utils.GetPersistedDateTimeString(DateTime.UtcNow);
                await conn.InsertAsync(model);
            }

            await conn.SaveChangesAsync();
        }

        SetBrainLastUpdated(accessContext);
        
        return GenericResponse<UndoRedoResult>.CreateSuccess(result);
    }

    public void SetBrainLastUpdated(AccessContext accessContext)
    {
        lastUpdateTime[accessContext.CombinedKey] = DateTime.UtcNow;
    }

    /// <summary>
    /// Keys never stamped yield DateTime.MinValue, so any real time compares as later.
    /// </summary>
    public DateTime GetBrainLastUpdated(AccessContext accessContext)
    {
        return lastUpdateTime.TryGetValue(accessContext.CombinedKey, out var time) ? time : DateTime.MinValue;
    }

    /// Merges an "add attachment" action that creates a subdirectory/subfile into the
    /// preceding "add attachment" action that created its top-level internal directory,
    /// so a single undo step reverts both.
    private bool MergeSubAttachmentIntoParent(AccessContext accessContext, UndoRedoAction currentAction)
    {
        // Only add-attachment actions take part, and the current one must have exactly one redo
        // command that moves a sub-directory or sub-file into place. More than one such command
        // makes SingleOrDefault throw, which Add logs and treats as not merged.
        if (currentAction.LocalizationId != "Undo.AddAttachment")
        {
            return false;
        }

        var currentIsSubAttachment = currentAction.RedoCommands
            .SingleOrDefault(c =>
                c.CommandType == UndoRedoCommandType.MoveAttachmentToPath &&
                (c.HasExtraData(AttachmentType.SubDirectory) || c.HasExtraData(AttachmentType.SubFile)));

        if (currentIsSubAttachment == null)
        {
            return false;
        }

        // Only the newest undo entry is a candidate, and it must also be an add-attachment action.
        var previousAction = undoActions[accessContext.CombinedKey].LastOrDefault();
        if (previousAction == null || previousAction.LocalizationId != currentAction.LocalizationId)
        {
            return false;
        }

        // The preceding action must have created an internal directory.
        var previousIsTopLevelDirectory = previousAction.RedoCommands
            .SingleOrDefault(c =>
                c.CommandType == UndoRedoCommandType.MoveAttachmentToPath &&
                c.HasExtraData(AttachmentType.InternalDirectory));

        if (previousIsTopLevelDirectory == null)
        {
            return false;
        }

        // Both actions must target the same single thought or the same single link.
        var thisThoughtIds = new HashSet<Guid>(currentAction.Result.ThoughtUpdateRequests.Select(r => r.EntityId));
        var thisLinkIds = new HashSet<Guid>(currentAction.Result.LinkUpdateRequests.Select(r => r.EntityId));
        var prevThoughtIds = new HashSet<Guid>(previousAction.Result.ThoughtUpdateRequests.Select(r => r.EntityId));
        var prevLinkIds = new HashSet<Guid>(previousAction.Result.LinkUpdateRequests.Select(r => r.EntityId));

        // The ids are deduplicated, so several requests for one thought still count once. For
        // example, current {T} and previous {T} pair up, while previous {T, U} does not.
        var isPairedThoughtPaste = thisThoughtIds.Count == 1 && prevThoughtIds.Count == 1 &&
                                 thisThoughtIds.Single() == prevThoughtIds.Single();
        var isPairedLinkPaste = thisLinkIds.Count == 1 && prevLinkIds.Count == 1 &&
                              thisLinkIds.Single() == prevLinkIds.Single();

        if (!isPairedThoughtPaste && !isPairedLinkPaste)
        {
            return false;
        }

        // The sub-attachment must lie under the preceding directory's location.
        var currentAttachment = JsonConvert.DeserializeObject<Attachment>(currentIsSubAttachment.Data);
        var previousAttachment = JsonConvert.DeserializeObject<Attachment>(previousIsTopLevelDirectory.Data);

        // This is a case-insensitive plain prefix test: a previous location of Docs/Folder matches
        // a current location of docs/folder/a.txt.
        if (!currentAttachment.Location.StartsWith(previousAttachment.Location, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The previous action absorbs the current one, which is then not added to the stack.
        previousAction.Merge(currentAction);
        return true;
    }

    /// <summary>
    /// Folds a note save into the newest undo entry when both are note saves on the same single
    /// thought within the window. The new action's commands and result are then dropped, and only
    /// the earlier entry's commands stay.
    /// </summary>
    private bool TrySquashNoteAction(AccessContext accessContext, UndoRedoAction currentAction)
    {
        if (currentAction.LocalizationId != "Undo.SaveNotes")
        {
            return false;
        }

        var previousAction = undoActions[accessContext.CombinedKey].LastOrDefault();
        if (previousAction == null || previousAction.LocalizationId != "Undo.SaveNotes")
        {
            return false;
        }

        if (DateTime.UtcNow - previousAction.CreatedAt > NOTE_SQUASH_WINDOW)
        {
            return false;
        }

        var currentThoughtIds = new HashSet<Guid>(currentAction.Result.ThoughtUpdateRequests.Select(r => r.EntityId));
        var prevThoughtIds = new HashSet<Guid>(previousAction.Result.ThoughtUpdateRequests.Select(r => r.EntityId));
        if (currentThoughtIds.Count != 1 || prevThoughtIds.Count != 1 ||
            currentThoughtIds.Single() != prevThoughtIds.Single())
        {
            return false;
        }

        // Refreshing CreatedAt makes the window slide. Saves at 0 s, 50 s and 100 s all fold into
        // the first entry, because each is compared with the previous save's time, not the first
        // one's.
        previousAction.CreatedAt = DateTime.UtcNow;
        return true;
    }
}
