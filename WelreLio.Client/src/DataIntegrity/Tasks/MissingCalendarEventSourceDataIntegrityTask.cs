/*
 * Clears a calendar event's source id when it points at a Thought or Link that the data connection
 * cannot return. The event is then saved, registered with the evictor, and reported through a
 * message on the run. Events without a source id are skipped. An unrecognised source type is
 * treated as missing, so such an event also loses its source.
 */
namespace WelreLio.Client.DataIntegrity.Tasks;

using WelreLio.Core;
using WelreLio.Core.Model;

using WelreLio.Sys.Logging;

/// <summary>
/// Checks for Calendar Events that are attached to Thoughts or Links which
/// do not exist. In that case, source Ids of calendar events are set to null.
/// </summary>
public sealed class MissingCalendarEventSourceDataIntegrityTask : EntityDataIntegrityTask<CalendarEvent>
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.DataIntegrity.Tasks.MissingCalendarEventSourceDataIntegrityTask");

    /// <inheritdoc />
    public override async Task ProcessAsync(DataIntegrityRunContext runContext, CalendarEvent calendarEvent)
    {
        if (calendarEvent.SourceId != null)
        {
            bool sourceIsMissing;
            if (calendarEvent.SourceType == CalendarEvent.EntityType.Thought)
            {
                // A null result from GetAsync is how a missing source is detected. The same test
                // is used for Links below.
                sourceIsMissing = await runContext.DataConnection.GetAsync<Thought>(calendarEvent.SourceId.Value) == null;
            }
            else if (calendarEvent.SourceType == CalendarEvent.EntityType.Link)
            {
                sourceIsMissing = await runContext.DataConnection.GetAsync<Link>(calendarEvent.SourceId.Value) == null;
            }
            else
            {
                logger.Warn($"Unknown Calendar Event source type. Event ID: {calendarEvent.Id}.");
                sourceIsMissing = true;
            }
            if (sourceIsMissing)
            {
                logger.Warn($"Calendar Event {calendarEvent.Id} is attached to source {calendarEvent.SourceId.Value}, but source thought/link is missing. Setting event's source id to null.");
                // Only SourceId is cleared; SourceType keeps its old value.
                calendarEvent.SourceId = null;
                runContext.DataConnection.UpdateSyncable(calendarEvent);
                runContext.Evictor.WithCalendarEvents(calendarEvent.Id);
                runContext.Messages.Add(Localization.GetText("DataIntegrity.MissingCalendarEventSource"));
            }
        }
    }
}
