/*
 * Tracks sync jobs in pending, active, recent and cancelled lists of SyncInfo records. It also
 * exposes an active count, initialization, change and manual-start events, and cancelling a sync
 * by its id.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection.Extensions;
using WelreLio.Client;
using WelreLio.Client.Sync;
using System;
using System.Collections.Generic;
using WelreLio.Core;

namespace VulcanShared.Model;

/// <summary>
/// A struct, so an entry read from a list is a copy, and changing it does not change the stored
/// element.
/// </summary>
public struct SyncInfo
{
    public Guid BrainId;
    public Guid SyncId;
    public string Name;
    public SyncJobStatusEventArgs Status;
    public DateTime UpdateDateTime;
    public bool IsAutoSync;
}

public interface IRecentSyncsInfo
{
    public int ActiveSyncCount { get; }
    public List<SyncInfo> PendingSyncs { get; }
    public List<SyncInfo> ActiveSyncs { get; }
    public List<SyncInfo> RecentSyncs { get; }
    public List<SyncInfo> CancelledSyncs { get; }
    public event EventHandler RecentSyncsChanged;
    public event EventHandler ManualSyncStarted;
    public void Initialize();
    public void CancelSync(Guid syncId);
}
