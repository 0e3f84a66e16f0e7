/*
 * Carries one HasChanges flag, read and written under that JSON name.
 */
using Newtonsoft.Json;

namespace WelreLio.Core.DataExchange;

public class PreSyncStatus
{
    [JsonProperty("HasChanges")]
    public bool HasChanges { get; set; }
}
