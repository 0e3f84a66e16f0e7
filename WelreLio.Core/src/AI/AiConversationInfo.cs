/*
 * Holds summary data for one AI conversation tied to a brain. BrainName and IsLocal carry the
 * JsonIgnore attribute of both System.Text.Json and Newtonsoft.Json, so neither serializer writes
 * or reads them.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace WelreLio.Core.AI;

public class AiConversationInfo
{
    public Guid Id { get; set; }
    public Guid BrainId { get; set; }
    public string Title { get; set; }
    public int MessageCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? LastModelId { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    [Newtonsoft.Json.JsonIgnore]
    public string? BrainName { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    [Newtonsoft.Json.JsonIgnore]
    public bool IsLocal { get; set; }
}
