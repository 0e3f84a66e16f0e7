using System.Text.RegularExpressions;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;

namespace WelreLio.Core;

/// <summary>
/// Titles, history, settings in bulk, find-and-replace, paste and calendar changes.
/// </summary>
public partial class BrainLogic
{
    public async Task<GenericResponse<string>> GetContentTitleAsync(AccessContext accessContext, IAttachmentSource attachmentSource) =>
        attachmentSource is Link link && string.IsNullOrEmpty(link.Name)
            ? await GetLinkContentTitleFromThoughtIdsAsync(accessContext, link.ThoughtIdA, link.ThoughtIdB)
            : GenericResponse<string>.CreateSuccess(attachmentSource.CleanedUpName);

    /// <summary>
    /// "A – B" from the names of the link's thoughts.
    /// </summary>
    public async Task<GenericResponse<string>> GetLinkContentTitleFromThoughtIdsAsync(AccessContext accessContext, Guid thoughtIdA, Guid thoughtIdB)
    {
        if (!accessContext.CanRead)
            return Response<GenericResponse<string>>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetLinkContentTitleFromThoughtIdsAsync));
        var a = await conn.GetAsync<Thought>(thoughtIdA);
        var b = await conn.GetAsync<Thought>(thoughtIdB);
        return GenericResponse<string>.CreateSuccess($"{a?.CleanedUpName} – {b?.CleanedUpName}");
    }

    /// <summary>
    /// The name the thought (or link) had at the time, from its renames in the modification log;
    /// its current name when it was not renamed since.
    /// </summary>
    public async Task<GenericResponse<string>> GetHistoricalNameAsync(AccessContext accessContext, Guid entityId, DateTime dateTime)
    {
        if (!accessContext.CanRead)
            return Response<GenericResponse<string>>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetHistoricalNameAsync));
        var laterRename = conn.Query<ModificationLog>()
            .Where(l => l.SourceId == entityId && l.ModType == ModificationLog.ModificationType.ChangedName && l.ModificationDateTime > dateTime)
            .OrderBy(l => l.ModificationDateTime).FirstOrDefault();
        if (laterRename != null)
            return GenericResponse<string>.CreateSuccess(laterRename.OldValue);
        var name = (await conn.GetAsync<Thought>(entityId))?.Name ?? (await conn.GetAsync<Link>(entityId))?.Name;
        return GenericResponse<string>.CreateSuccess(name);
    }

    /// <summary>
    /// Writes the given values into the brain's settings (using the rows given where they are).
    /// </summary>
    public async Task<BasicResponse> SetBrainSettingsAsync(BrainTransaction tx, List<BrainSetting> settings, Dictionary<BrainSettingKey, string> settingsToUpdate)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        foreach (var (key, value) in settingsToUpdate)
        {
            var id = BrainSetting.GetId(tx.BrainId, key);
            var setting = settings?.FirstOrDefault(s => s.Id == id) ?? await tx.Conn.GetAsync<BrainSetting>(id) ?? BrainSetting.CreateNew(tx.BrainId, key);
            setting.Value = value;
            await SaveAsync(tx, setting);
        }
        tx.Evictor.WithBrainSettingsRefresh();
        return BasicResponse.CreateSuccess();
    }

    /// <summary>
    /// The bundle of the thoughts for copying (see the overload taking the ids first); the brain
    /// id is the one of <paramref name="accessContext"/>.
    /// </summary>
    public Task<GenericResponse<ThoughtClipboardBundle>> GetThoughtClipboardBundleAsync(AccessContext accessContext, Guid brainId, IEnumerable<Guid> thoughtIds,
        bool onlyTagAndTypeLinks) =>
        GetThoughtClipboardBundleAsync(thoughtIds, accessContext, onlyTagAndTypeLinks);

    /// <summary>
    /// Clears what a thought otherwise inherits from its type: its own colours.
    /// </summary>
    public async Task<BasicResponse> ClearInheritablePropertiesAsync(BrainTransaction tx, List<Guid> thoughtIds)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        foreach (var id in thoughtIds)
            await ChangeAsync<Thought>(tx, id, t => { t.ForegroundColorInt = null; t.BackgroundColorInt = null; });
        return BasicResponse.CreateSuccess();
    }

    public ThoughtListRangeResponse GetThoughtListRange(Guid listId, int startIndex, int count)
    {
        var list = coreCache.GetThoughtList(listId);
        return list == null
            ? Response<ThoughtListRangeResponse>.CreateError("List not found")
            : ThoughtListRangeResponse.CreateSuccess(list.Skip(startIndex).Take(count).ToList(), list.Count);
    }

    #region Find and replace

    private const int MaxNameLength = 10000;

    /// <summary>
    /// What replacing would do to the names (or labels, or link names, or attachment locations)
    /// of the given thoughts, or of all when none are given.
    /// </summary>
    public async Task<GenericResponse<List<FindAndReplaceResult>>> PreviewFindAndReplaceAsync(BrainTransaction tx, FindAndReplaceType type, string find,
        string replace, bool ignoreCase, bool isRegex, IEnumerable<Guid> thoughtIds)
    {
        if (!tx.AccessContext.CanRead)
            return Response<GenericResponse<List<FindAndReplaceResult>>>.CreateUnauthorizedError();
        var regex = new Regex(isRegex ? find : Regex.Escape(find), ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
        var ids = thoughtIds?.ToHashSet();
        var texts = new List<(Guid Id, EntityType Type, string? Text)>();
        switch (type)
        {
            case FindAndReplaceType.ThoughtName:
            case FindAndReplaceType.ThoughtLabel:
                foreach (var t in tx.Conn.Query<Thought>().Where(t => t.Kind != ThoughtKind.System).AsEnumerable().Where(t => ids == null || ids.Count == 0 || ids.Contains(t.Id)))
                    texts.Add((t.Id, EntityType.Thought, type == FindAndReplaceType.ThoughtName ? t.Name : t.Label));
                break;
            case FindAndReplaceType.LinkName:
                foreach (var l in tx.Conn.Query<Link>().AsEnumerable().Where(l => ids == null || ids.Count == 0 || ids.Contains(l.ThoughtIdA) || ids.Contains(l.ThoughtIdB)))
                    texts.Add((l.Id, EntityType.Link, l.Name));
                break;
            default:
                var attachmentType = type == FindAndReplaceType.URLAttachmentLocation ? AttachmentType.ExternalUrl : AttachmentType.ExternalFile;
                foreach (var a in tx.Conn.Query<Attachment>().Where(a => a.Type == attachmentType).AsEnumerable()
                             .Where(a => ids == null || ids.Count == 0 || ids.Contains(a.SourceId)))
                    texts.Add((a.Id, EntityType.Attachment, a.Location));
                break;
        }

        var results = new List<FindAndReplaceResult>();
        foreach (var (id, entityType, text) in texts)
        {
            if (string.IsNullOrEmpty(text) || !regex.IsMatch(text))
                continue;
            var after = regex.Replace(text, replace ?? "");
            var status = after.Length > MaxNameLength ? FindAndReplaceResultStatus.ExceedsMaximumLength
                : string.IsNullOrWhiteSpace(after) && type == FindAndReplaceType.ThoughtName ? FindAndReplaceResultStatus.CannotBeEmpty
                : FindAndReplaceResultStatus.Normal;
            results.Add(new FindAndReplaceResult { EntityId = id, EntityType = entityType, Before = text, After = after, Status = status });
        }
        return GenericResponse<List<FindAndReplaceResult>>.CreateSuccess(results);
    }

    /// <summary>
    /// Makes the previewed changes that are valid, as one undo step.
    /// </summary>
    public async Task<BasicResponse> ExecuteFindAndReplaceAsync(BrainTransaction tx, List<FindAndReplaceResult> previewResults, Action<int> progressCallback)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        tx.InitUndoRedo("Undo.FindAndReplace");
        var valid = previewResults.Where(r => r.Status == FindAndReplaceResultStatus.Normal).ToList();
        for (int i = 0; i < valid.Count; i++)
        {
            var r = valid[i];
            switch (r.EntityType)
            {
                case EntityType.Thought:
                    var thought = await tx.Conn.GetAsync<Thought>(r.EntityId);
                    if (thought?.Name == r.Before)
                        await SetThoughtNameAsync(tx, r.EntityId, r.After);
                    else if (thought?.Label == r.Before)
                        await SetThoughtLabelAsync(tx, r.EntityId, r.After);
                    break;
                case EntityType.Link:
                    await SetLinkNameAsync(tx, r.EntityId, r.After);
                    break;
                case EntityType.Attachment:
                    await ChangeAsync<Attachment>(tx, r.EntityId, a => a.Location = r.After);
                    break;
            }
            progressCallback?.Invoke((i + 1) * 100 / valid.Count);
        }
        return BasicResponse.CreateSuccess();
    }

    #endregion

    #region Paste

    /// <summary>
    /// Pastes the bundle under the target thought. Pasted thoughts or links that are already in
    /// the brain are conflicts: then nothing is pasted yet, the bundle is kept and the conflicts
    /// are returned for the user to resolve (<see cref="ResolvePasteConflictsAsync"/>).
    /// </summary>
    public async Task<GenericResponse<ThoughtPasteResponseData>> PasteThoughtsAsync(BrainTransaction tx, Guid targetThoughtId, ThoughtClipboardBundle bundle,
        bool pasteFromTextOutline, bool wasDuplicated)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<GenericResponse<ThoughtPasteResponseData>>.CreateUnauthorizedError();
        var data = new ThoughtPasteResponseData { BundleId = bundle.Id };
        if (!wasDuplicated)
        {
            foreach (var existing in await tx.Conn.GetManyAsync<Thought>(bundle.AllThoughts.Select(t => t.Id).Where(id => id != targetThoughtId)))
            {
                var target = existing.IsForgotten ? data.ConflictingForgottenThoughts
                    : existing.Kind == ThoughtKind.Type ? data.ConflictingTypes
                    : existing.Kind == ThoughtKind.Tag ? data.ConflictingTags
                    : data.ConflictingThoughts;
                target[existing.Id] = existing.Name;
            }
            foreach (var existing in await tx.Conn.GetManyAsync<Link>(bundle.Links.Concat(bundle.LinkTypes).Select(l => l.Id)))
                (existing.Kind == LinkKind.Type ? data.ConflictingLinkTypes : data.ConflictingLinks)[existing.Id] = existing.Name;
        }

        if (data.ContainsConflicts)
        {
            coreCache.SaveThoughtBundle(bundle);
            return GenericResponse<ThoughtPasteResponseData>.CreateSuccess(data);
        }

        var resolutions = new PasteConflictResponse();
        if (wasDuplicated)
        {
            // A duplicate copies each thought, linked as the original is; the thought the original
            // hangs from (not the original itself) stands as the paste target.
            var copied = bundle.NormalThoughts.Select(t => t.Id).ToHashSet();
            foreach (var id in copied)
                resolutions.ThoughtConflictResolutions[id] = PasteConflictResolution.CreateCopy;
            var outside = bundle.Links.Select(l => copied.Contains(l.ThoughtIdA) ? l.ThoughtIdB : l.ThoughtIdA).FirstOrDefault(id => !copied.Contains(id));
            if (outside != Guid.Empty)
                targetThoughtId = outside;
        }

        tx.InitUndoRedo("Undo.Paste");
        var result = await FinalizeThoughtPasteOperationAsync(bundle, targetThoughtId, pasteFromTextOutline, wasDuplicated, tx, resolutions);
        return result.HasErrors() ? GenericResponse<ThoughtPasteResponseData>.CreateError(result.Errors) : GenericResponse<ThoughtPasteResponseData>.CreateSuccess(data);
    }

    public async Task<GenericResponse<ThoughtClipboardBundle>> ResolvePasteConflictsAsync(BrainTransaction tx, Guid targetThoughtId, Guid bundleId,
        PasteConflictResponse pasteConflictResponse, bool pasteFromTextOutline)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<GenericResponse<ThoughtClipboardBundle>>.CreateUnauthorizedError();
        var bundle = coreCache.GetThoughtBundle(bundleId);
        if (bundle == null)
            return GenericResponse<ThoughtClipboardBundle>.CreateError("The pasted content is no longer available.");
        tx.InitUndoRedo("Undo.Paste");
        var result = await FinalizeThoughtPasteOperationAsync(bundle, targetThoughtId, pasteFromTextOutline, false, tx, pasteConflictResponse);
        return result.HasErrors() ? GenericResponse<ThoughtClipboardBundle>.CreateError(result.Errors) : GenericResponse<ThoughtClipboardBundle>.CreateSuccess(bundle);
    }

    #endregion

    #region Calendar

    /// <summary>
    /// Applies the changed fields to the event. For an occurrence of a repeating event
    /// (<paramref name="localStartTime"/> names which one) with <see cref="RecurringEventHandling.OnlyThisInstance"/>,
    /// the occurrence is stored as an event of its own and changed.
    /// </summary>
    public async Task<BasicResponse> SaveCalendarEventAsync(BrainTransaction tx, Guid calendarEventId, DateTime? localStartTime, CalendarEventUpdateInfo updateData,
        RecurringEventHandling howToHandleEvent)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        var calendarEvent = await tx.Conn.GetAsync<CalendarEvent>(calendarEventId);
        if (calendarEvent == null)
            return BasicResponse.CreateError("Event not found");

        if (localStartTime != null && !string.IsNullOrEmpty(calendarEvent.RecurrenceData) && howToHandleEvent == RecurringEventHandling.OnlyThisInstance)
        {
            var instance = CalendarEvent.CreateRecurrentEvent(calendarEvent, localStartTime.Value, null);
            instance.RecurrenceData = null;
            ApplyFields(instance, updateData);
            instance.IsVirtual = false;
            await SaveAsync(tx, instance);
            return BasicResponse.CreateSuccess();
        }

        var oldSourceId = calendarEvent.SourceId;
        await UpdateWithUndoAsync(tx, calendarEvent, e => ApplyFields(e, updateData), true);
        Evict(tx, calendarEvent);
        // A cancelled event or one moved to another thought changes the thoughts' event counts.
        foreach (var sourceId in new[] { oldSourceId, calendarEvent.SourceId }.OfType<Guid>().Distinct())
            await CalculateThoughtIconAsync(tx, sourceId);
        return BasicResponse.CreateSuccess();
    }

    private static void ApplyFields(CalendarEvent e, CalendarEventUpdateInfo update)
    {
        foreach (var (field, value) in update.Fields)
        {
            switch (field)
            {
                case CalendarEventField.LocalStartDateTime: e.LocalStartDateTime = (DateTime)value!; break;
                case CalendarEventField.LocalEndDateTime: e.LocalEndDateTime = (DateTime)value!; break;
                case CalendarEventField.LocalStartTime: e.LocalStartTime = (TimeSpan)value!; break;
                case CalendarEventField.LocalEndTime: e.LocalEndTime = (TimeSpan)value!; break;
                case CalendarEventField.IsAllDay: e.IsAllDay = (bool)value!; break;
                case CalendarEventField.Summary: e.Summary = (string?)value; break;
                case CalendarEventField.Description: e.Description = (string?)value; break;
                case CalendarEventField.Location: e.Location = (string?)value; break;
                case CalendarEventField.Color: e.ColorInt = value switch { WelreLio.Graphics.Color c => c.ToArgb(), int i => i, _ => null }; break;
                case CalendarEventField.ReminderMinutes: e.ReminderMinutes = (int?)value; break;
                case CalendarEventField.ReminderDismissDateTime: e.ReminderDismissDateTime = (DateTime?)value; break;
                case CalendarEventField.RecurrenceData: e.RecurrenceData = (string?)value; break;
                case CalendarEventField.Status: e.Status = (CalendarEventStatus)value!; break;
                case CalendarEventField.SourceId: e.SourceId = (Guid?)value; break;
            }
        }
    }

    #endregion
}
