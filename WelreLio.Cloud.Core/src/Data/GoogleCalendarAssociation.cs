using Microsoft.EntityFrameworkCore;

namespace WelreLio.Cloud.Core.Data;

/// <summary>
/// Links a brain to one Google calendar reached through one OAuth2 authorization.
/// </summary>
public sealed class GoogleCalendarAssociation : Model.EntityBase
{
    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<GoogleCalendarAssociation>();
        BuildModel(isSqlite, entity);
        entity.ToTable("GoogleCalendarAssociations");
        entity.HasIndex(m => new { m.BrainId, m.CalendarId });
    }

    public static GoogleCalendarAssociation CreateNew(Guid brainId, string calendarId, Guid oAuth2AuthorizationId)
    {
        return new GoogleCalendarAssociation { Id = Guid.NewGuid(), BrainId = brainId, CalendarId = calendarId, OAuth2AuthorizationId = oAuth2AuthorizationId };
    }

    public Guid BrainId { get; set; }
    public Guid OAuth2AuthorizationId { get; set; }
    public string CalendarId { get; set; }
}
