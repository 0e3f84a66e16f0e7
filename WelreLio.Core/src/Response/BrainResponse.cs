using System.Runtime.Serialization;
using WelreLio.Core.Model.Transient;

namespace WelreLio.Core.Response;

/// <summary>
/// Wraps a single BrainInfo, serialized under the name "brain", with a factory that sets only that
/// value.
/// </summary>
public class BrainResponse : Response<BrainResponse>
{
    [DataMember(Name = "brain")]
    public BrainInfo Brain { get; set; }

    public static BrainResponse CreateSuccess(BrainInfo brain)
    {
        return new BrainResponse
        {
            Brain = brain
        };
    }
}
