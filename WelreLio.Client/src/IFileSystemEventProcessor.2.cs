/*
 * Hands out a disposable pause handle, optionally given one user and brain pair to ignore.
 */
namespace WelreLio.Client;

public interface IFileSystemEventProcessor
{
    IDisposable GetPauseHandle(Tuple<Guid, Guid>? userBrainToIgnore = null);
}
