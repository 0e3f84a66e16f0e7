/*
 * Callbacks for the timeline UI: poke and inspect pass a point, a time range and an optional
 * event, and EventMoved passes an event's new start and end times.
 */
namespace WelreLio.Client.Timeline;

public interface TimelineUiHelper {
	void PokeTimeline(float x, float y, DateTime startTime, DateTime? endTime, bool isInsideTimescale, Guid? eventId);
	void InspectTimeline(float x, float y, DateTime startTime, DateTime? endTime, bool isInsideTimescale, Guid? eventId);
	void EventMoved(Guid eventId, DateTime newStartTime, DateTime newEndTime);
}
