// Stand-in for the Android SDK bindings (Mono.Android): Android.Webkit and the base view.
// A device: plain stand-in, no behaviour beyond letting the code run.
namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public Android.Content.Context? Context { get; set; }
        public OverScrollMode OverScrollMode { get; set; }
        public virtual void SetBackgroundColor(Android.Graphics.Color color) { }
    }

    public enum OverScrollMode { Always = 0, IfContentScrolls = 1, Never = 2 }
}

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public int ToArgb() => 0;
        public static Color ParseColor(string? colorString) => new Color();
    }
}

namespace Android.Webkit
{
    public class WebSettings : Java.Lang.Object
    {
        public int TextZoom { get; set; } = 100;
    }

    public class WebView : Android.Views.View
    {
        public WebSettings Settings { get; } = new WebSettings();
        public void EvaluateJavascript(string script, IValueCallback? resultCallback) { }
    }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object? value);
    }
}
