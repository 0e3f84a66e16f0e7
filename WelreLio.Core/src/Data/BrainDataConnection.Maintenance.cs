using Microsoft.EntityFrameworkCore;
using WelreLio.Core.Model;

namespace WelreLio.Core.Data;

public sealed partial class BrainDataConnection
{
    /// <summary>
    /// Gives every row in the brain's database the new brain id. Brain settings, whose ids are
    /// made from the brain id, are stored again under their new ids (written by the next
    /// <see cref="SaveChangesAsync"/>); the other rows are changed at once.
    /// </summary>
    public async Task ChangeBrainGuidInBrainDatabaseAsync(Guid newBrainGuid)
    {
        await SetBrainIdAsync<Thought>(newBrainGuid);
        await SetBrainIdAsync<Link>(newBrainGuid);
        await SetBrainIdAsync<Attachment>(newBrainGuid);
        await SetBrainIdAsync<BrainUser>(newBrainGuid);
        await SetBrainIdAsync<CalendarEvent>(newBrainGuid);
        await SetBrainIdAsync<FieldDefinition>(newBrainGuid);
        await SetBrainIdAsync<FieldInstance>(newBrainGuid);
        await SetBrainIdAsync<ModificationLog>(newBrainGuid);
        await SetBrainIdAsync<SyncPoint>(newBrainGuid);
        await SetBrainIdAsync<Tombstone>(newBrainGuid);

        var settings = await ctx.Set<BrainSetting>().AsNoTracking().ToListAsync();
        await ctx.Set<BrainSetting>().ExecuteDeleteAsync();
        foreach (var setting in settings)
        {
            var key = setting.GetBrainSettingKey();
            if (key != BrainSettingKey.Invalid)
                setting.Id = BrainSetting.GetId(newBrainGuid, key);
            setting.BrainId = newBrainGuid;
            await ctx.AddAsync(setting);
        }
    }

    private Task<int> SetBrainIdAsync<T>(Guid newBrainGuid) where T : SyncEntityBase =>
        ctx.Set<T>().ExecuteUpdateAsync(s => s.SetProperty(e => e.BrainId, newBrainGuid));

    /// <summary>
    /// Whether a sync needs a new sync point after the given common one: true when that point is
    /// not here or anything (tombstones included) changed after its time.
    /// </summary>
    public async Task<bool> NeedsNewSyncPointFromSyncPointIdAsync(Guid commonSyncPointId)
    {
        var syncPoint = await GetAsync<SyncPoint>(commonSyncPointId);
        if (syncPoint == null)
            return true;
        var time = syncPoint.SyncPointDateTime;
        return await ChangedAfterAsync<Thought>(time) || await ChangedAfterAsync<Link>(time) || await ChangedAfterAsync<Attachment>(time)
            || await ChangedAfterAsync<BrainSetting>(time) || await ChangedAfterAsync<CalendarEvent>(time) || await ChangedAfterAsync<FieldDefinition>(time)
            || await ChangedAfterAsync<FieldInstance>(time) || await ChangedAfterAsync<BrainUser>(time) || await ChangedAfterAsync<Tombstone>(time);
    }

    private Task<bool> ChangedAfterAsync<T>(DateTime time) where T : SyncEntityBase =>
        ctx.Set<T>().AnyAsync(e => e.ModificationDateTime > time);

    /// <summary>As <see cref="UpdateSyncable{T}(T, bool, bool)"/>, for callers written against an asynchronous store.</summary>
    public Task UpdateSyncableAsync<T>(T entity) where T : SyncEntityBase
    {
        UpdateSyncable(entity);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Writes everything changed on this connection since the last write, all together (the
    /// connection is the unit of work).
    /// </summary>
    public Task<int> CommitTransactionAsync() => SaveChangesAsync();
}
