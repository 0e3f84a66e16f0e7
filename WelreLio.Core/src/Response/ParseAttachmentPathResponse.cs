using System;
using System.Runtime.Serialization;

namespace WelreLio.Core.Response;

/// <summary>
/// Returns the parts of a parsed attachment path: an account key, a brain key, a source id, the
/// path relative to that source, and an AccessContext. Each part is serialized under its own
/// property name.
/// </summary>
public class ParseAttachmentPathResponse : Response<ParseAttachmentPathResponse>
{
    [DataMember(Name = "AccountKey")]
    public string AccountKey { get; set; }

    [DataMember(Name = "BrainKey")]
    public string BrainKey { get; set; }

    [DataMember(Name = "SourceId")]
    public Guid SourceId { get; set; }

    [DataMember(Name = "PathRelativeToSource")]
    public string PathRelativeToSource { get; set; }

    [DataMember(Name = "AccessContext")]
    public AccessContext AccessContext { get; set; }

    /// <summary>
    /// Arguments map one to one onto the properties of the same name, in the same order.
    /// </summary>
    public static ParseAttachmentPathResponse CreateSuccess(string accountKey, string brainKey, Guid sourceId,
        string pathRelativeToSource, AccessContext accessContext)
    {
        return new ParseAttachmentPathResponse
        {
            AccountKey = accountKey,
            BrainKey = brainKey,
            SourceId = sourceId,
            PathRelativeToSource = pathRelativeToSource,
            AccessContext = accessContext
        };
    }
}
