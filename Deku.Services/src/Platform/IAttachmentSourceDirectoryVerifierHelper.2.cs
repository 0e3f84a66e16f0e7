/*
 * Asynchronous start and synchronous stop for the attachment source directory verifier.
 */
namespace Deku.Services.Platform;

public interface IAttachmentSourceDirectoryVerifierHelper
{
    Task StartAsync();
    void Stop();
}
