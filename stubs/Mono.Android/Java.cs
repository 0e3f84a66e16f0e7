// Stand-in for the Android SDK bindings (Mono.Android): Java.Lang, Java.IO and Android.Runtime.
// A device: plain stand-in, no behaviour beyond letting the code run.
namespace Java.Lang
{
    public class Object : IDisposable
    {
        public Object() { }
        protected Object(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) { Handle = handle; }
        public IntPtr Handle { get; private set; }
        protected void SetHandle(IntPtr value, Android.Runtime.JniHandleOwnership transfer) => Handle = value;
        public void Dispose() { }
    }

    public interface ICharSequence
    {
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string pathname) { AbsolutePath = System.IO.Path.GetFullPath(pathname); }
        public string AbsolutePath { get; }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class RegisterAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    public static class JNIEnv
    {
        public static IntPtr StartCreateInstance(Type type, string jniCtorSignature) => IntPtr.Zero;
        public static void FinishCreateInstance(IntPtr instance, string jniCtorSignature) { }
    }
}
