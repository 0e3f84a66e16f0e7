using System.Runtime.Serialization;

namespace WelreLio.Core.Response;

/// <summary>
/// Describes whether a calendar is associated, along with its email address, name and id; it has no
/// factory, so callers set each property.
/// </summary>
public sealed class CalendarSyncInfoResponse : Response<CalendarSyncInfoResponse>
{
    [DataMember(Name = "IsAssociated")]
    public bool IsAssociated { get; set; }

    [DataMember(Name = "EmailAddress")]
    public string EmailAddress { get; set; }

    [DataMember(Name = "CalendarName")]
    public string CalendarName { get; set; }

    [DataMember(Name = "CalendarId")]
    public string CalendarId { get; set; }
}
