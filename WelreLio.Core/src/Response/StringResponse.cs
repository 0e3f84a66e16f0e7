using System;
using System.Runtime.Serialization;

namespace WelreLio.Core.Response;

/// <summary>
/// Wraps one string, serialized under the short name "s", and CreateSuccess sets it.
/// </summary>
public class StringResponse : Response<StringResponse>
{
    [DataMember(Name = "s")]
    public string String { get; set; }

    public StringResponse()
    {
    }

    public static StringResponse CreateSuccess(string s)
    {
        return new StringResponse
        {
            String = s
        };
    }
}
