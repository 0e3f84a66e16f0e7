using System.Collections.Generic;
using System.Runtime.Serialization;
using WelreLio.Core.Model;

namespace WelreLio.Core.Response;

/// <summary>
/// Returns a list of calendar events under the serialized name "data"; the factory stores the given
/// list as is, null included.
/// </summary>
public class CalendarEventListResponse : Response<CalendarEventListResponse>
{
    [DataMember(Name = "data")]
    public List<CalendarEvent> CalendarEvents { get; set; }

    public static CalendarEventListResponse CreateSuccess(List<CalendarEvent> calendarEvents)
    {
        return new CalendarEventListResponse
        {
            CalendarEvents = calendarEvents
        };
    }
}
