// Stand-in for the Android SDK bindings (Mono.Android): the Java base types.
// A device: plain stand-in, no behaviour beyond letting the code run.
namespace Java.Lang
{
    public class Object : IDisposable
    {
        public IntPtr Handle => IntPtr.Zero;
        public void Dispose() { }
    }
}
