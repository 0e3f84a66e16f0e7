using System.Collections.Generic;
using System.Runtime.Serialization;
using WelreLio.Core.Model;

namespace WelreLio.Core.Response;

/// <summary>
/// Returns thoughts under the serialized name "data". The list starts empty on every constructor
/// path, but CreateSuccess(List) replaces it with the given list, null included.
/// </summary>
public class ThoughtListResponse : Response<ThoughtListResponse>
{
    [DataMember(Name = "data")]
    public List<Thought> Thoughts { get; set; } = new();

    public ThoughtListResponse()
    {
    }

    /// <summary>
    /// Replaces the initial empty list with a fresh one holding just this thought.
    /// </summary>
    public ThoughtListResponse(Thought thought)
    {
        Thoughts = [];
        Thoughts.Add(thought);
    }

    public static ThoughtListResponse CreateSuccess(List<Thought> thoughts)
    {
        return new ThoughtListResponse
        {
            Thoughts = thoughts
        };
    }

    public static ThoughtListResponse CreateSuccess(Thought thought)
    {
        return new ThoughtListResponse(thought);
    }
}
