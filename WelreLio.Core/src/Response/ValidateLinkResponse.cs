using System.Runtime.Serialization;
using WelreLio.Core.Model;

namespace WelreLio.Core.Response;

/// <summary>
/// Returns the outcome of validating a link: the two thoughts, the relation and meaning, and a flag
/// for whether the direction changed.
/// </summary>
public class ValidateLinkResponse : Response<ValidateLinkResponse>
{
    [DataMember(Name = "NewThoughtA")]
    public Thought NewThoughtA { get; set; }

    [DataMember(Name = "NewThoughtB")]
    public Thought NewThoughtB { get; set; }

    [DataMember(Name = "NewRelation")]
    public LinkRelation NewRelation { get; set; }

    [DataMember(Name = "Meaning")]
    public LinkMeaning Meaning { get; set; }

    [DataMember(Name = "DirectionChanged")]
    public bool DirectionChanged { get; set; }

    /// <summary>
    /// Arguments map straight onto the properties of the same name. The two thoughts go to
    /// NewThoughtA and NewThoughtB in that order, and DirectionChanged records whatever the caller
    /// passes.
    /// </summary>
    public static ValidateLinkResponse CreateSuccess(Thought newThoughtA, Thought newThoughtB, LinkRelation newRelation, LinkMeaning meaning, bool directionChanged)
    {
        return new ValidateLinkResponse
        {
            NewThoughtA = newThoughtA,
            NewThoughtB = newThoughtB,
            NewRelation = newRelation,
            Meaning = meaning,
            DirectionChanged = directionChanged
        };
    }
}
