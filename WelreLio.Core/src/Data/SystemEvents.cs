namespace WelreLio.Core.Data;

/// <summary>
/// What happened: the kind of system event.
/// </summary>
public enum SystemEventType
{
    DataIntegrityIssueResolved = 0,
}

/// <summary>
/// Which issue or operation a system event is about.
/// </summary>
public enum SystemEventId
{
    MissingHomeThought = 0,
}

/// <summary>
/// A system event in a brain (for example a data integrity issue that was fixed).
/// </summary>
public record SystemEvent(Guid BrainId, SystemEventType Type, SystemEventId Id);

/// <summary>
/// Message published on the <see cref="EventBus"/> when a client raises a system event.
/// </summary>
public record SystemEventRaised(Guid ClientId, SystemEvent Event);
