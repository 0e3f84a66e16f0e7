using System.Runtime.Serialization;

namespace WelreLio.Core.Response;

/// <summary>
/// Wraps one BrainSettings value, serialized under the name "settings", and CreateSuccess sets only
/// that value.
/// </summary>
public class BrainSettingsResponse : Response<BrainSettingsResponse>
{
    [DataMember(Name = "settings")]
    public BrainSettings BrainSettings { get; set; }

    public static BrainSettingsResponse CreateSuccess(BrainSettings brainSettings)
    {
        return new BrainSettingsResponse
        {
            BrainSettings = brainSettings
        };
    }
}
