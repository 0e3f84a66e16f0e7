using WelreLio.Cloud.Core.Model;
using WelreLio.Core.Model;

namespace WelreLio.Cloud.Core.Data;

/// <summary>
/// Two-way sync between a brain's calendar events and the Google calendar associated with it.
/// </summary>
public interface IGoogleCalendarSyncManager
{
    Task<List<GoogleCalendar>> GetCalendarsAsync(OAuth2Authorization oAuth2Authorization);
    Task<string> GetCalendarNameAsync(OAuth2Authorization oAuth2Authorization, string calendarId);
    Task SyncFromGoogleAsync(ServerSyncJob sync);
    Task SyncToGoogleAsync(ServerSyncJob sync);
}
