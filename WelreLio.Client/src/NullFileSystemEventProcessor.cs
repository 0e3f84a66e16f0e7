/*
 * A do-nothing implementation: the Guid pair is ignored and every call returns a new handle whose
 * Dispose has no effect.
 */
namespace WelreLio.Client;

public class NullFileSystemEventProcessor : IFileSystemEventProcessor
{
    public IDisposable GetPauseHandle(Tuple<Guid, Guid> userBrainToIgnore)
    {
        return new NullPauseHandle();
    }
    
    private class NullPauseHandle : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
