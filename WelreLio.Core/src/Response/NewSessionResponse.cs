using System;
using System.Runtime.Serialization;

namespace WelreLio.Core.Response;

/// <summary>
/// Carries only the session id, serialized as "SessionId".
/// </summary>
public sealed class NewSessionResponse : Response<NewSessionResponse>
{
    [DataMember(Name = "SessionId")]
    public Guid SessionId { get; set; }
}
