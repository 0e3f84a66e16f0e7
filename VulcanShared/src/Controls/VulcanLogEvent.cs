namespace VulcanShared.Controls;

/// <summary>
/// Event ids that tag log entries of the Vulcan controls by feature area.
/// </summary>
public enum VulcanLogEvent
{
    ThoughtSharing = 1,
}
