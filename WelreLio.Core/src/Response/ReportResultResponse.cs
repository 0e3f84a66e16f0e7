using System;
using System.Collections.Generic;

namespace WelreLio.Core.Response;

/// <summary>
/// Returns a list of thought ids and a Total, where CreateSuccess takes Total from count as given
/// and does not derive it from the list size.
/// </summary>
public class ReportResultResponse : Response<ReportResultResponse>
{
    public List<Guid> Thoughts { get; set; }

    public int Total { get; set; }

    public static ReportResultResponse CreateSuccess(List<Guid> thts, int count)
    {
        return new ReportResultResponse
        {
            Thoughts = thts,
            Total = count
        };
    }
}
