using System.Runtime.Serialization;
using WelreLio.Core.Model;

namespace WelreLio.Core.Response;

/// <summary>
/// Wraps one thought under the serialized name "data", set by CreateSuccess.
/// </summary>
public class ThoughtResponse : Response<ThoughtResponse>
{
    [DataMember(Name = "data")]
    public Thought Thought { get; set; }

    public static ThoughtResponse CreateSuccess(Thought thought)
    {
        return new ThoughtResponse
        {
            Thought = thought
        };
    }
}
