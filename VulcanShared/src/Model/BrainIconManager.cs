/*
 * Builds versioned thumbnail URLs for brains and makes them change whenever a brain changes. The
 * constructor subscribes to brain-list events. For change types in the handled range, a per-brain
 * counter is bumped, the stored thumbnail is deleted and an IconUpdated event is fired. Both path
 * builders append that counter, so a bumped brain gets a new URL. Dispose removes the
 * subscription.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Sys;

namespace VulcanShared.Model;

public class BrainIconManager: IDisposable
{
    /// <summary>
    /// Static, so every instance shares the counters; each read and write takes a lock on the
    /// dictionary itself.
    /// </summary>
    static Dictionary<Guid, int> _brainsThatNeedIconUpdated = new Dictionary<Guid, int>();
    private readonly ICoreBlobStore _coreBlobStore;
    public const int MAX_DAYS_TO_CACHE_BRAIN_THUMBNAIL = 7;
    private readonly VulcanConfiguration _vulcanConfiguration;
    // Read at each use: the resource server changes it when it has to listen on another port.
    private string _prefix => _vulcanConfiguration.ResourcePrefix;
    private readonly EventBus _eventBus;

    public BrainIconManager(ICoreBlobStore coreBlobStore, VulcanConfiguration vulcanConfiguration, EventBus eventBus)
    {
        _coreBlobStore = coreBlobStore;
        _vulcanConfiguration = vulcanConfiguration;
        _eventBus = eventBus;
        eventBus.SubscribeToUpdatedBrainsList( null,  UpdatedBrainsListHandlerAsync);
    }

    async Task UpdatedBrainsListHandlerAsync(object sender, UpdatedBrainsListEventArgs e)
    {
        // Relies on the enum's declared order: every change type from AccessChanged up to, but not
        // including, IconUpdated triggers a refresh, so the IconUpdated event fired
        // below never re-enters this handler.
        if ((e.ChangeType >= BrainChangeType.AccessChanged) && (e.ChangeType < BrainChangeType.IconUpdated))
            BrainIconNeedsUpdate(e);
    }
    public string GetBrainThumbnailPath(ExtendedBrainInfo brain)
    {
        if (UserMetaBrainHelper.IsUserMetaBrainId(brain.Id, brain.AccessContext.UserId))
            return "/_content/VulcanShared/images/BrainBox.svg";
        // A brain that was never bumped has no entry, so TryGetValue leaves 0 and the path ends in
        // "-0"; after one change it ends in "-1".
        int updateNumber;
        lock (_brainsThatNeedIconUpdated)
            _brainsThatNeedIconUpdated.TryGetValue(brain.Id, out updateNumber);

        return $"{_prefix}/brain-thumb/{brain.Id}/{brain.AccessContext.UserId}/v{2}-{brain.ThumbnailDate.Ticks}-{updateNumber}";
    }

    public string GetBrainThumbnailPath(Guid brainId, Guid userId)
    {
        if (UserMetaBrainHelper.IsUserMetaBrainId(brainId, userId))
            return "/_content/VulcanShared/images/BrainBox.svg";
        int updateNumber;
        lock (_brainsThatNeedIconUpdated)
            _brainsThatNeedIconUpdated.TryGetValue(brainId, out updateNumber);
        // Unlike the other overload, this path has no thumbnail date, so only a counter bump
        // changes the URL.
        return $"{_prefix}/brain-thumb/{brainId}/{userId}/v{2}-{updateNumber}";
    }

    void BrainIconNeedsUpdate(UpdatedBrainsListEventArgs e)
    {
        lock (_brainsThatNeedIconUpdated)
        {
            // The first change stores 1, and later changes add 1 to that positive count, so each
            // change produces a new number.
            if (!_brainsThatNeedIconUpdated.ContainsKey(e.BrainId))
                _brainsThatNeedIconUpdated.Add(e.BrainId, 1);
            else
            {
                _brainsThatNeedIconUpdated.TryGetValue(e.BrainId, out int updateNumber);
                if (updateNumber > 0)
                    _brainsThatNeedIconUpdated[e.BrainId] = updateNumber + 1;
            }
        }

        // The counter is bumped before the deletion and the event, so listeners reacting to
        // IconUpdated already get the new path.
        _coreBlobStore.DeleteBrainThumbnail(e.BrainId, true);
        _eventBus.FireUpdatedBrainsListAsync(new UpdatedBrainsListEventArgs(e.UserId, e.BrainId, BrainChangeType.IconUpdated)).EnableExceptionLogging();
    }

    public void Dispose()
    {
        _eventBus.UnsubscribeFromUpdatedBrainsList( null, UpdatedBrainsListHandlerAsync);
    }
}
