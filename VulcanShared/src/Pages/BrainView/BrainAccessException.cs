namespace VulcanShared.Model;

/// <summary>
/// Thrown when the user has no access rights to the brain being opened (VulcanClientLogic's
/// access check); BrainPage shows its access-denied state for it.
/// </summary>
public class BrainAccessException : Exception
{
    public BrainAccessException(string message) : base(message)
    {
    }
}
