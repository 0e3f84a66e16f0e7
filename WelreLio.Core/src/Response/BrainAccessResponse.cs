using System.Collections.Generic;
using System.Runtime.Serialization;
using WelreLio.Core.Model.Api;
using WelreLio.Core.Model;

namespace WelreLio.Core.Response;

/// <summary>
/// Reports a brain's public URL, visibility and accessor list under fixed serialized names.
/// </summary>
public class BrainAccessResponse : Response<BrainAccessResponse>
{
    [DataMember(Name = "PublicUrl")]
    public string PublicUrl { get; set; }

    [DataMember(Name = "IsPublic")]
    public bool IsPublic { get; set; }

    [DataMember(Name = "BrainVisibility")]
    public BrainVisibility BrainVisibility { get; set; }

    [DataMember(Name = "BrainAccessors")]
    public List<BrainAccessor> BrainAccessors { get; set; }

    /// <summary>
    /// IsPublic is derived rather than passed in: BrainVisibility.Public gives true, and any other
    /// visibility gives false. This keeps IsPublic consistent with BrainVisibility at creation, but
    /// both setters stay public.
    /// </summary>
    public static BrainAccessResponse CreateSuccess(string publicUrl, BrainVisibility brainVisibility, List<BrainAccessor> brainAccessors)
    {
        return new BrainAccessResponse
        {
            PublicUrl = publicUrl,
            BrainVisibility = brainVisibility,
            BrainAccessors = brainAccessors,
            IsPublic = brainVisibility == BrainVisibility.Public
        };
    }
}
