using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using WelreLio.Core.Model;

namespace WelreLio.Core.DataExchange;

/// <summary>
/// Returned when a sync is finalized. Accessors is nullable, so readers must handle a response that
/// has no accessor map.
/// </summary>
public sealed class SyncFinalizationResponse
{
    /// <summary>
    /// This flag indicates whether the server wrote a new sync point when finalizing the sync.
    /// </summary>
    [JsonProperty("DidServerWriteNewSyncPoint")]
    public bool DidServerWriteNewSyncPoint { get; set; }

    /// <summary>
    /// Contains info on which accessors were in scope for this sync batch.
    /// </summary>
    [JsonProperty("Accessors")]
    public Dictionary<Guid, AccessType>? Accessors { get; set; }
}
