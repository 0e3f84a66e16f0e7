using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;

namespace WelreLio.Core.Response;

/// <summary>
/// Bundles thoughts and links, each keyed by Guid, with a set of four-part tuples under
/// "gateCountData".
/// </summary>
public class ThoughtsAndLinksForThoughtGraphResponse : Response<ThoughtsAndLinksForThoughtGraphResponse>
{
    [DataMember(Name = "thoughts")]
    public Dictionary<Guid, Thought> Thoughts { get; set; }

    [DataMember(Name = "links")]
    public Dictionary<Guid, Link> Links { get; set; }

    /// <summary>
    /// Tuple compares by value, so adding the same two ids with the same relation and meaning twice
    /// leaves one entry in the set.
    /// </summary>
    [DataMember(Name = "gateCountData")]
    public HashSet<Tuple<Guid, Guid, LinkRelation, LinkMeaning>> GateCountData { get; set; }

    public static ThoughtsAndLinksForThoughtGraphResponse CreateSuccess(Dictionary<Guid, Thought> thoughts,
        Dictionary<Guid, Link> links, HashSet<Tuple<Guid, Guid, LinkRelation, LinkMeaning>> gateCountData)
    {
        return new ThoughtsAndLinksForThoughtGraphResponse
        {
            Thoughts = thoughts,
            Links = links,
            GateCountData = gateCountData
        };
    }
}
