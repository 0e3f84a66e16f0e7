using System.Collections.Generic;
using System.Runtime.Serialization;
using WelreLio.Core.Model;

namespace WelreLio.Core.Response;

/// <summary>
/// Returns a list of SyncPoint items under the serialized name "p", set by CreateSuccess.
/// </summary>
public class SyncPointsResponse : Response<SyncPointsResponse>
{
    [DataMember(Name = "p")]
    public List<SyncPoint> SyncPoints { get; set; }

    public static SyncPointsResponse CreateSuccess(List<SyncPoint> syncPoints)
    {
        return new SyncPointsResponse
        {
            SyncPoints = syncPoints
        };
    }
}
