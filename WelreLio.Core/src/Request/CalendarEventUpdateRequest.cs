/*
 * A request naming one calendar event by id and one of two eviction kinds, built only through the
 * two static factories because the constructor is private. The undo and redo narrowing methods
 * reuse the base class flags but return this type, so calls can be chained without a cast.
 */
using System;
using WelreLio.Core.Model;

namespace WelreLio.Core.Request;

public sealed class CalendarEventUpdateRequest : EntityUpdateRequest
{
    public CalendarEventUpdateRequestType UpdateRequestType { get; }

    public static CalendarEventUpdateRequest ForEviction(Guid eventId)
    {
        return new CalendarEventUpdateRequest(eventId, CalendarEventUpdateRequestType.Eviction);
    }

    public static CalendarEventUpdateRequest ForEvictionWithDelete(Guid eventId)
    {
        return new CalendarEventUpdateRequest(eventId, CalendarEventUpdateRequestType.EvictionWithDelete);
    }

    private CalendarEventUpdateRequest(Guid calenderEventId,
        CalendarEventUpdateRequestType calendarEventUpdateRequestType) : base(calenderEventId)
    {
        UpdateRequestType = calendarEventUpdateRequestType;
    }

    /// <summary>
    /// Hides the protected base method and returns the same instance, so
    /// ForEviction(id).ForUndoOnly() stays a CalendarEventUpdateRequest. Calling both narrowing
    /// methods on one request leaves IsForUndo and IsForRedo both false.
    /// </summary>
    public new CalendarEventUpdateRequest ForUndoOnly()
    {
        base.ForUndoOnly();
        return this;
    }

    public new CalendarEventUpdateRequest ForRedoOnly()
    {
        base.ForRedoOnly();
        return this;
    }
}
