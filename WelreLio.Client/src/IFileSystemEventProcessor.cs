/*
 * Returns a disposable pause handle for a pair of Guids given as the user and brain to ignore.
 */
namespace WelreLio.Client;

public interface IFileSystemEventProcessor
{
    IDisposable GetPauseHandle(Tuple<Guid, Guid> userBrainToIgnore);
}
