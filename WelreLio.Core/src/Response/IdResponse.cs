using System;
using System.Runtime.Serialization;

namespace WelreLio.Core.Response;

/// <summary>
/// Returns an entity id together with IsNew, serialized as "id" and "new", which the caller sets in
/// CreateSuccess.
/// </summary>
public class IdResponse : Response<IdResponse>
{
    [DataMember(Name = "id")]
    public Guid Id { get; set; }

    [DataMember(Name = "new")]
    public bool IsNew { get; set; }

    public static IdResponse CreateSuccess(Guid id, bool isNew)
    {
        return new IdResponse
        {
            Id = id, IsNew = isNew
        };
    }
}
