using Microsoft.AspNetCore.Components;

namespace Venus.Controls;

/// <summary>
/// Arguments of the custom "longpress" browser event (a touch or pointer held in place).
/// </summary>
public class LongPressEventArgs : EventArgs
{
    public double ClientX { get; set; }
    public double ClientY { get; set; }
}

/// <summary>
/// Lets markup bind @onlongpress to a LongPressEventArgs handler.
/// </summary>
[EventHandler("onlongpress", typeof(LongPressEventArgs), enableStopPropagation: true, enablePreventDefault: true)]
public static class EventHandlers
{
}
