using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Model;

namespace WelreLio.Core.Response;

/// <summary>
/// Returns a list of brain infos, optionally paired with a map from Guid to AccessType, serialized
/// as "data" and "accessTypes".
/// </summary>
public class BrainListResponse : Response<BrainListResponse>
{
    [DataMember(Name = "data")]
    public List<BrainInfo> Data { get; set; }

    [DataMember(Name = "accessTypes")]
    public Dictionary<Guid, AccessType> AccessTypes { get; set; }

    /// <summary>
    /// When accessTypes is omitted, AccessTypes stays null rather than empty.
    /// </summary>
    public static BrainListResponse CreateSuccess(List<BrainInfo> brains, Dictionary<Guid, AccessType> accessTypes = null)
    {
        return new BrainListResponse
        {
            Data = brains,
            AccessTypes = accessTypes
        };
    }
}
