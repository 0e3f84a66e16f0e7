using System.Runtime.Serialization;
using WelreLio.Core.Model;

namespace WelreLio.Core.Response;

/// <summary>
/// Returns one link under the serialized name "data", set through CreateSuccess.
/// </summary>
public class LinkResponse : Response<LinkResponse>
{
    [DataMember(Name = "data")]
    public Link Link { get; set; }

    public static LinkResponse CreateSuccess(Link link)
    {
        return new LinkResponse
        {
            Link = link
        };
    }
}
