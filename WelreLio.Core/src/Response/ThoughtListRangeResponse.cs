using System;
using System.Collections.Generic;
using WelreLio.Core.Model;

namespace WelreLio.Core.Response;

/// <summary>
/// Returns a subset of thought ids along with FullListCount, the count of the whole list. The count
/// is passed in and not computed from IdSubset.
/// </summary>
public class ThoughtListRangeResponse : Response<ThoughtListRangeResponse>
{
    public List<Guid> IdSubset { get; set; }

    public int FullListCount { get; set; }

    public static ThoughtListRangeResponse CreateSuccess(List<Guid> idSubset, int fullListCount)
    {
        return new ThoughtListRangeResponse
        {
            IdSubset = idSubset,
            FullListCount = fullListCount
        };
    }
}
