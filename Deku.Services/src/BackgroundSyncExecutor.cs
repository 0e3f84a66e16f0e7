/*
 * Runs one background sync pass for the current user. It only proceeds when a user id is set and
 * the server reports that it is available. It then orders the brains that already have running or
 * pending sync jobs, with running ones first. Next it requests a sync for each auto-sync brain
 * that is available, synced and not already syncing. Finally it polls every 250 ms until the
 * recent-syncs info shows no pending or active syncs, so a caller awaiting this method waits for
 * all of those syncs to drain.
 */
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Client;
using WelreLio.Client.Connectors;
using WelreLio.Client.Sync;
using VulcanShared.Model;
using WelreLio.Core;

namespace Deku.Services;

public class BackgroundSyncExecutor
{
    private readonly IClientLogic _clientLogic;
    private readonly IClientSyncOrchestrator _clientSyncOrchestrator;
    private readonly VulcanClientInfo _clientInfo;
    private readonly IRecentSyncsInfo _recentSyncsInfo;
    private readonly BackendPlatformInfo _backendPlatformInfo;
    private readonly BrainProvider _brainProvider;

    public BackgroundSyncExecutor(
        IRecentSyncsInfo recentSyncsInfo,
        VulcanClientInfo clientInfo,
        IClientLogic clientLogic,
        IClientSyncOrchestrator clientSyncOrchestrator,
        BackendPlatformInfo backendPlatformInfo,
        BrainProvider brainProvider)
    {
        _recentSyncsInfo = recentSyncsInfo;
        _clientInfo = clientInfo;
        _clientLogic = clientLogic;
        _clientSyncOrchestrator = clientSyncOrchestrator;
        _backendPlatformInfo = backendPlatformInfo;
        _brainProvider = brainProvider;
    }

    /// <summary>
    /// True while either the pending or the active list is non-empty; the wait loop below polls
    /// this value.
    /// </summary>
    public bool PendingOrActiveSyncsAvailable => _recentSyncsInfo.PendingSyncs.Count > 0 || _recentSyncsInfo.ActiveSyncs.Count > 0;

    public async Task PerformSyncInBackgroundAsync()
    {
        // An empty user id means there is no user to sync for, so the pass returns without
        // contacting the server.
        if (_clientInfo.UserId == Guid.Empty)
        {
            return;
        }

        var serverLogicConnector = await _clientLogic.GetServerLogicConnectorAsync(_clientInfo.UserId);

        // A null connector or an unavailable server skips the whole pass, including the wait loop.
        if (serverLogicConnector != null && await serverLogicConnector.IsServerAvailableAsync())
        {
            var id = Guid.NewGuid();

            // Only brains in this list can be matched to a sync job or an auto-sync context below;
            // anything not found here is ignored.
            var brains = await _brainProvider.TryGetBrainsAsync(_clientInfo.UserId, true);

            // Priorize brains that are already syncing
            var brainAlreadySyncing = new List<ExtendedBrainInfo>();

            // Priorize brains that currently have been synced and request a new sync first
            var brainsToRequestSync = new List<ExtendedBrainInfo>();

            var clientSyncJobs = await _clientSyncOrchestrator.GetClientSyncJobsAsync();

            foreach (var clientSyncJob in clientSyncJobs)
            {
                // Only running or queued jobs count; finished or failed jobs leave welrelio free
                // to be requested again below.
                if (clientSyncJob.IsRunning || clientSyncJob.Status == ClientSyncJobStatus.Pending)
                {
                    var brain = brains.FirstOrDefault(b => b.Id == clientSyncJob.BrainId && b.UserId == clientSyncJob.UserId);
                    if (brain != null)
                    {
                        if (clientSyncJob.IsRunning)
                        {
                            // Running jobs go to the front and pending jobs to the back; for
                            // example, jobs [pending A, running B] give the order [B, A].
                            brainAlreadySyncing.Insert(0, brain);
                        }
                        else
                        {
                            brainAlreadySyncing.Add(brain);
                        }
                    }
                }
            }

            // Also include brains used in tabs (explicitly included in auto sync)
            foreach (var accessContext in _clientLogic.AutoSyncAccessContexts)
            {
                // The match needs both the brain id and the user id, so a brain with the same id
                // under another user is not picked.
                var brain = brains.FirstOrDefault(b => b.Id == accessContext.BrainId && b.UserId == accessContext.UserId);

                // Brains that are missing, unavailable or not synced are never asked to
                // sync.
                if (brain == null || !brain.IsAvailable || brain.BrainStatus != BrainStatus.Synced)
                {
                    continue;
                }

                // If welrelio is already syncing it will be skipped

                if (!brainAlreadySyncing.Contains(brain))
                {
                    brainsToRequestSync.Add(brain);
                }
            }

            var prioritizedBrainsList = new List<ExtendedBrainInfo>(brainAlreadySyncing);
            prioritizedBrainsList.AddRange(brainsToRequestSync);

            if (prioritizedBrainsList.Count > 0)
            {
                // Only the newly chosen brains get a sync request; brains already in a running or
                // pending job are left to that job.
                foreach (var brainToSync in brainsToRequestSync)
                {
                    // Brains for which IsAttachmentsFullSyncBrain returns true are requested with
                    // the files flag set to false.
                    var hasFilesToSync = !_clientLogic.IsAttachmentsFullSyncBrain(brainToSync);

                    await _clientSyncOrchestrator.RequestSyncAsync(brainToSync, true, hasFilesToSync);
                }
            }

            // There is no timeout here: the loop only ends when both lists are empty, so a sync
            // that never finishes keeps this call waiting.
            while (true)
            {
                if (!PendingOrActiveSyncsAvailable)
                {
                    break;
                }

                await Task.Delay(250);
            }

            await Task.Delay(250);

            _clientInfo.RemoveNotification(id);
        }
    }
}
