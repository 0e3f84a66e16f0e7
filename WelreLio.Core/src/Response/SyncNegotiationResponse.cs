using System;
using System.Collections.Generic;
using WelreLio.Core.DataExchange;
using WelreLio.Core.Model;

namespace WelreLio.Core.Response;

/// <summary>
/// Outcome of sync negotiation, with the chosen job type, a query, access type, attachments to
/// revert and error-handling hints. It has no factory or serialized names, so callers fill it
/// directly.
/// </summary>
public sealed class SyncNegotiationResponse : Response<SyncNegotiationResponse>
{
    public SyncJobType ActualSyncType { get; set; }

    public EntityQuery EntityQuery { get; set; }

    public bool ChangesExist { get; set; }

    public AccessType AccessType { get; set; }

    public List<Guid> AttachmentsToRevert { get; set; }

    public bool ShouldIncreaseConsecutiveErrorCount { get; set; }

    public string LogErrorMessage { get; set; }
}
