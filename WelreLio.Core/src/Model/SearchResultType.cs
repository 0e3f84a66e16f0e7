/*
 * Where a search hit was found, from name and label through calendar events to thought images; NA
 * is 0, the default.
 */
namespace WelreLio.Core.Model
{
    public enum SearchResultType
    {
        NA = 0,
        Name = 1,
        Label = 2,
        Note = 3,
        Attachment = 4,
        CalendarEvent = 5,
        AppCommand = 6,
        Preference = 7,
        /// <summary>A hit on a thought's image.</summary>
        ThoughtImage = 8,
    }
}
