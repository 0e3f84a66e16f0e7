using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using WelreLio.Core.Model;

namespace WelreLio.Core.DataExchange;

/// <summary>
/// Returned after a commit. Accessors is nullable, so readers must handle a response that has no
/// accessor map.
/// </summary>
public sealed class SyncCommitResponse
{
    /// <summary>
    /// Indicates whether the server wrote changes as part of the commit operation.
    /// </summary>
    [JsonProperty("DidServerWriteChanges")]
    public bool DidServerWriteChanges { get; set; }

    /// <summary>
    /// Contains info on which accessors were in scope for this sync batch.
    /// </summary>
    [JsonProperty("Accessors")]
    public Dictionary<Guid, AccessType>? Accessors { get; set; }
}
