using System.Collections.Generic;
using System.Runtime.Serialization;
using WelreLio.Core.Model;

namespace WelreLio.Core.Response;

/// <summary>
/// Returns links under the serialized name "data", built either from a ready list or from a single
/// link.
/// </summary>
public class LinkListResponse : Response<LinkListResponse>
{
    [DataMember(Name = "data")]
    public List<Link> Links { get; set; }

    /// <summary>
    /// Leaves Links null; the list factory sets it afterwards through the initializer.
    /// </summary>
    public LinkListResponse()
    {
    }

    /// <summary>
    /// Wraps one link in a new one-item list.
    /// </summary>
    public LinkListResponse(Link link)
    {
        Links = new List<Link>();
        Links.Add(link);
    }

    public static LinkListResponse CreateSuccess(List<Link> links)
    {
        return new LinkListResponse
        {
            Links = links
        };
    }

    public static LinkListResponse CreateSuccess(Link link)
    {
        return new LinkListResponse(link);
    }
}
