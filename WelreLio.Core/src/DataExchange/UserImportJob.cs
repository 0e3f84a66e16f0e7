/*
 * Describes a user import job for the data exchange interfaces, fixing its job id, user, brain and
 * access context at construction. Its entity query's new sync point is the UTC time at which the
 * job object is created.
 */
using System;

namespace WelreLio.Core.DataExchange;

public sealed class UserImportJob : IDataExchangeJob, IDataExchangeLoggable
{
    public AccessContext AccessContext { get; }
    public Guid BrainId { get; }
    public EntityQuery EntityQuery { get; }
    public Guid Id { get; }
    public Guid UserId { get; }

    public UserImportJob(Guid jobId, Guid userId, string accountKey, Guid brainId, AccessContext accessContext)
    {
        AccessContext = accessContext;
        BrainId = brainId;
        EntityQuery = new EntityQuery
        {
            NewSyncPointDateTime = DateTime.UtcNow
        };
        Id = jobId;
        UserId = userId;
    }
}
