using System.Collections.Generic;
using WelreLio.Core.Model;

namespace WelreLio.Core.Response;

/// <summary>
/// Wraps a list of BrainSetting items in Data; unlike most neighbouring responses, Data carries no
/// DataMember name.
/// </summary>
public class BrainSettingListResponse : Response<BrainSettingListResponse>
{
    public List<BrainSetting> Data { get; set; }

    public static BrainSettingListResponse CreateSuccess(List<BrainSetting> bss)
    {
        return new BrainSettingListResponse
        {
            Data = bss
        };
    }
}
