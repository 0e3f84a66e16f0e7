using System.Collections.Concurrent;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;

namespace WelreLio.Search;

/// <summary>
/// Periodically checks the open brains' index entries against their data: every thought, link,
/// attachment and calendar event whose indexed modification time differs is indexed again
/// (ISearcher.PerformIndexIntegrityCheckAsync does the comparison and the fixes).
/// </summary>
public class IndexIntegrityChecker
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Search.IndexIntegrityChecker");

    private static readonly TimeSpan CHECK_INTERVAL = TimeSpan.FromMinutes(10);

    private readonly ISearcher _searcher;
    private readonly BrainIndexUpdater _brainIndexUpdater;
    private readonly IClientLogic _clientLogic;
    private readonly ConcurrentDictionary<Guid, ExtendedBrainInfo> _brainsToCheck = new();
    private volatile bool _isStopped;
    private Task? _loop;

    public IndexIntegrityChecker(ISearcher searcher, BrainIndexUpdater brainIndexUpdater, IClientLogic clientLogic)
    {
        _searcher = searcher;
        _brainIndexUpdater = brainIndexUpdater;
        _clientLogic = clientLogic;
    }

    public Task InitializeAsync()
    {
        _loop ??= Task.Run(CheckLoopAsync);
        return Task.CompletedTask;
    }

    public void StartCheckingBrain(ExtendedBrainInfo brain) => _brainsToCheck[brain.Id] = brain;

    public void StopCheckingBrain(ExtendedBrainInfo brain) => _brainsToCheck.TryRemove(brain.Id, out _);

    /// <summary>Pauses the checks (a check already running finishes).</summary>
    public void Stop() => _isStopped = true;

    public void Resume() => _isStopped = false;

    private async Task CheckLoopAsync()
    {
        while (true)
        {
            await Task.Delay(CHECK_INTERVAL);
            foreach (var brain in _brainsToCheck.Values)
            {
                if (_isStopped)
                    break;
                try
                {
                    await CheckBrainAsync(brain);
                }
                catch (Exception ex)
                {
                    logger.Warn(LogMessage.Create($"Index integrity check of brain {brain.Id} failed: {ex.Message}"));
                }
            }
        }
    }

    private async Task CheckBrainAsync(ExtendedBrainInfo brain)
    {
        if (DateTime.UtcNow - await _clientLogic.GetLastIndexIntegrityCheckDateTimeAsync(brain.Id) < CHECK_INTERVAL ||
            !await _searcher.IsBrainInIndexAndNotUpdatingAsync(brain.Id))
        {
            return;
        }

        var (brainContext, _) = await _brainIndexUpdater.TryGetBrainContextAsync(brain.UserId, brain.Id);
        if (brainContext == null)
            return;

        using (brainContext)
        {
            var cancellation = new CancellationTokenSource();
            var sources = new List<IAttachmentSource>();
            var attachments = new List<Attachment>();
            var events = new List<CalendarEvent>();
            await brainContext.PerformActionOnAllThoughtsAsync(Guid.Empty, thought => { sources.Add(thought); return Task.CompletedTask; }, cancellation);
            await brainContext.PerformActionOnAllLinksAsync(Guid.Empty, link => { sources.Add(link); return Task.CompletedTask; }, cancellation);
            await brainContext.PerformActionOnAllAttachmentsAsync(Guid.Empty, attachment => { attachments.Add(attachment); return Task.CompletedTask; }, cancellation);
            await brainContext.PerformActionOnAllEventsAsync(Guid.Empty, calendarEvent => { events.Add(calendarEvent); return Task.CompletedTask; }, cancellation);

            var checkStart = DateTime.UtcNow;
            await _searcher.PerformIndexIntegrityCheckAsync(brainContext, sources, attachments, events, [],
                () => _clientLogic.SetLastIndexIntegrityCheckDateTimeAsync(brain.Id, brain.UserId, checkStart),
                () =>
                {
                    logger.Warn(LogMessage.Create($"Index integrity check of brain {brain.Id} reported a failure."));
                    return Task.CompletedTask;
                });
        }
    }
}
