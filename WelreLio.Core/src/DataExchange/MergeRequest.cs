using System;
using WelreLio.Core.Model;

namespace WelreLio.Core.DataExchange;

/// <summary>
/// A merge request stores information about a specific sync job that is then required at points when merging
/// sync data.
/// </summary>
public class MergeRequest : IDataExchangeLoggable
{
    public Guid BrainId { get; }
    public Guid Id { get; }
    public bool HasLocalData { get; }
    public EntityQuery EntityQuery { get; }
    public AccessContext AccessContext { get; }

    /// <summary>
    /// Copies the job's id, brain, entity query and access context, so merge steps need only this
    /// object and not the sync job.
    /// </summary>
    public MergeRequest(ISyncJob syncJob, bool hasLocalData)
    {
        Id = syncJob.Id;
        BrainId = syncJob.BrainId;
        HasLocalData = hasLocalData;
        EntityQuery = syncJob.EntityQuery;
        AccessContext = syncJob.AccessContext;
    }
}
