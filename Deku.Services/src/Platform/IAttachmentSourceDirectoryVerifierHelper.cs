using System.Threading.Tasks;

namespace Deku.Services.Platform;

/// <summary>
/// Helper that verifies files within attachment source directories, notifying the backend
/// when files are added or removed from the designated directories.
/// Used in SearchDir mode only.
/// </summary>
public interface IAttachmentSourceDirectoryVerifierHelper
{
    /// <summary>
    /// Start verification of attachment source directories
    /// </summary>
    Task StartAsync();

    /// <summary>
    /// Stop the verification process
    /// </summary>
    void Stop();
}

/// <summary>
/// Null implementation of IAttachmentSourceDirectoryVerifierHelper for early initialization
/// </summary>
public class NullAttachmentSourceDirectoryVerifierHelper : IAttachmentSourceDirectoryVerifierHelper
{
    /// <summary>
    /// Completes at once without watching any directory, so no add or remove notices reach the
    /// backend until a real helper replaces this one.
    /// </summary>
    public Task StartAsync() => Task.CompletedTask;

    /// <summary>
    /// Nothing to stop; safe to call before or without StartAsync.
    /// </summary>
    public void Stop()
    {
    }
}
