using System.Runtime.Serialization;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;

namespace WelreLio.Core.Response;

/// <summary>
/// Wraps one ThoughtGraph under the serialized name "data", and CreateSuccess sets it.
/// </summary>
public class ThoughtGraphResponse : Response<ThoughtGraphResponse>
{
    [DataMember(Name = "data")]
    public ThoughtGraph Data { get; set; }

    public static ThoughtGraphResponse CreateSuccess(ThoughtGraph graph)
    {
        return new ThoughtGraphResponse
        {
            Data = graph
        };
    }
}
