namespace VulcanShared.Services;

/// <summary>
/// A message between circuits (windows and tabs) on the <see cref="ICircuitMessageBus"/>. A
/// WindowId of 0 addresses every window; a null TargetTabId every tab that handles the type.
/// </summary>
public class CircuitMessage
{
    public string MessageType { get; set; } = "";

    public string? Payload { get; set; }

    public int WindowId { get; set; }

    public CircuitMessageSource Source { get; set; }

    public Guid? TargetTabId { get; set; }
}
