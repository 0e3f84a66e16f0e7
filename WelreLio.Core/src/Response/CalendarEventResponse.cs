using System.Runtime.Serialization;
using WelreLio.Core.Model;

namespace WelreLio.Core.Response;

/// <summary>
/// Returns a single calendar event under the serialized name "data", with a factory that sets only
/// that event.
/// </summary>
public class CalendarEventResponse : Response<CalendarEventResponse>
{
    [DataMember(Name = "data")]
    public CalendarEvent CalendarEvent { get; set; }

    public static CalendarEventResponse CreateSuccess(CalendarEvent calendarEvent)
    {
        return new CalendarEventResponse
        {
            CalendarEvent = calendarEvent
        };
    }
}
