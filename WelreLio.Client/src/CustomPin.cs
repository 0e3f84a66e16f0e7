namespace WelreLio.Client;

/// <summary>
/// A user's own change to a brain's pins, kept in the user's meta brain: an added pin, or with
/// IsRemoved a pin the user took away.
/// </summary>
public record CustomPin(Guid BrainId, Guid ThoughtId, bool IsRemoved);

/// <summary>
/// A user's own settings for one brain, kept as JSON in the user's meta brain.
/// </summary>
public class CustomBrainSettings
{
    public Guid BrainId { get; set; }
}
