// Stand-in for the Android SDK bindings (Mono.Android): Android.Views, Android.Webkit, Android.Print.
// A device: plain stand-in, no behaviour beyond letting the code run. A web view here renders
// nothing (BlazorWebView's stand-in serves the app's pages instead): it keeps the HTML it is given
// and reports it loaded, and its print adapter writes the document as Android's does, a PDF: here
// of the page's text, line by line, a table row on one line. The print service writes each print
// job to a file in the folder PRINT_FOLDER names, else "Prints" under the local application data
// folder.
using System.Net;
using System.Text.RegularExpressions;
using Android.Content;
using Android.OS;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Android.Views
{
    public enum OverScrollMode { Always = 0, IfContentScrolls = 1, Never = 2 }
    public enum MeasureSpecMode { Unspecified = 0, Exactly = 1073741824, AtMost = -2147483648 }

    [Flags]
    public enum WindowManagerFlags { DrawsSystemBarBackgrounds = -2147483648 }

    public class View : Java.Lang.Object
    {
        public View() { }
        public View(Context? context) { Context = context; }
        public Context? Context { get; }
        public Android.Content.Res.Resources? Resources => Context?.Resources ?? Android.Content.Res.Resources.System;
        public OverScrollMode OverScrollMode { get; set; }
        public virtual void SetBackgroundColor(Android.Graphics.Color color) { }
        public void Measure(int widthMeasureSpec, int heightMeasureSpec) { }
        public void Layout(int l, int t, int r, int b) { }

        public static class MeasureSpec
        {
            public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => size | (int)mode;
        }
    }

    public class Window : Java.Lang.Object
    {
        public View? DecorView { get; } = new();
        public void AddFlags(WindowManagerFlags flags) { }
        public void SetStatusBarColor(Android.Graphics.Color color) { }
        public void SetNavigationBarColor(Android.Graphics.Color color) { }
    }
}

namespace Android.Webkit
{
    public class WebSettings : Java.Lang.Object
    {
        public int TextZoom { get; set; } = 100;
        public bool JavaScriptEnabled { get; set; }
    }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object? value);
    }

    public interface IWebResourceRequest
    {
        bool IsForMainFrame { get; }
    }

    public class WebResourceError : Java.Lang.Object { }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual void OnPageFinished(WebView? view, string? url) { }
        public virtual void OnReceivedError(WebView? view, IWebResourceRequest? request, WebResourceError? error) { }
    }

    public class WebView : Android.Views.View
    {
        public WebView() { }
        public WebView(Context? context) : base(context) { }
        private WebViewClient? _client;
        private string _data = "";
        public WebSettings Settings { get; } = new();
        public void SetWebViewClient(WebViewClient client) => _client = client;

        public void LoadDataWithBaseURL(string? baseUrl, string data, string? mimeType, string? encoding, string? historyUrl)
        {
            _data = data;
            _client?.OnPageFinished(this, baseUrl);
        }

        public void EvaluateJavascript(string script, IValueCallback? resultCallback) { }
        public Android.Print.PrintDocumentAdapter CreatePrintDocumentAdapter(string documentName) => new(_data);
        public void Destroy() { }
    }
}

namespace Android.Print
{
    public class PageRange : Java.Lang.Object
    {
        public static PageRange AllPages { get; } = new();
    }

    public class PrintDocumentInfo : Java.Lang.Object { }

    public class PrintAttributes : Java.Lang.Object
    {
        public class MediaSize : Java.Lang.Object
        {
            private MediaSize(int widthMils, int heightMils) { WidthMils = widthMils; HeightMils = heightMils; }
            public int WidthMils { get; }
            public int HeightMils { get; }
            public static MediaSize IsoA3 { get; } = new(11690, 16540);
            public static MediaSize IsoA4 { get; } = new(8270, 11690);
            public static MediaSize IsoA5 { get; } = new(5830, 8270);
            public static MediaSize NaLetter { get; } = new(8500, 11000);
            public static MediaSize NaLegal { get; } = new(8500, 14000);
            public static MediaSize NaTabloid { get; } = new(11000, 17000);
            public MediaSize AsLandscape() => WidthMils > HeightMils ? this : new(HeightMils, WidthMils);
            public MediaSize AsPortrait() => WidthMils < HeightMils ? this : new(HeightMils, WidthMils);
        }

        public class Resolution(string id, string label, int horizontalDpi, int verticalDpi) : Java.Lang.Object { }

        public class Margins(int leftMils, int topMils, int rightMils, int bottomMils) : Java.Lang.Object { }

        public class Builder : Java.Lang.Object
        {
            public Builder SetMediaSize(MediaSize mediaSize) => this;
            public Builder SetResolution(Resolution resolution) => this;
            public Builder SetMinMargins(Margins margins) => this;
            public PrintAttributes Build() => new();
        }
    }

    public class PrintDocumentAdapter : Java.Lang.Object
    {
        private readonly string _document;
        public PrintDocumentAdapter() : this("") { }
        internal PrintDocumentAdapter(string document) { _document = document; }

        public void OnLayout(PrintAttributes? oldAttributes, PrintAttributes? newAttributes, CancellationSignal? cancellationSignal, LayoutResultCallback? callback, Bundle? extras) =>
            callback?.OnLayoutFinished(new PrintDocumentInfo(), true);

        public void OnWrite(PageRange[]? pages, ParcelFileDescriptor? destination, CancellationSignal? cancellationSignal, WriteResultCallback? callback)
        {
            File.WriteAllBytes(destination!.Path!, ToPdf(_document));
            callback?.OnWriteFinished(pages);
        }

        /// <summary>The page's text (without its styles and scripts) on A4 pages, in Helvetica; a table row on one line.</summary>
        private static byte[] ToPdf(string html)
        {
            var text = Regex.Replace(html, "<(style|script|head)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            // A table row is one line, its cells apart.
            text = Regex.Replace(text, "</t[dh]>\\s*(?=<t[dh][\\s>])", " | ", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(text, "<(br|/p|/h[1-6]|/li|/div|/tr)[^>]*>", "\n", RegexOptions.IgnoreCase), "<[^>]+>", ""));
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            var page = builder.AddPage(PageSize.A4);
            var top = 790.0;
            foreach (var line in text.Split('\n').Select(Printable).Where(line => line.Length > 0).SelectMany(line => line.Chunk(90)))
            {
                if (top < 50)
                    (page, top) = (builder.AddPage(PageSize.A4), 790.0);
                page.AddText(new string(line), 11, new PdfPoint(50, top), font);
                top -= 15;
            }
            return builder.Build();
        }

        /// <summary>The line without invisible format characters; what Helvetica cannot show becomes '?'.</summary>
        private static string Printable(string line) =>
            new(line.Trim().Where(c => char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Format)
                .Select(c => c is >= ' ' and <= '~' ? c : '?').ToArray());

        public abstract class LayoutResultCallback : Java.Lang.Object
        {
            protected LayoutResultCallback(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }
            public virtual void OnLayoutFinished(PrintDocumentInfo? info, bool changed) { }
            public virtual void OnLayoutFailed(Java.Lang.ICharSequence? error) { }
            public virtual void OnLayoutCancelled() { }
        }

        public abstract class WriteResultCallback : Java.Lang.Object
        {
            protected WriteResultCallback(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }
            public virtual void OnWriteFinished(PageRange[]? pages) { }
            public virtual void OnWriteFailed(Java.Lang.ICharSequence? error) { }
            public virtual void OnWriteCancelled() { }
        }
    }

    /// <summary>A print job handed to the print service; the stand-in has finished it when Print returns.</summary>
    public class PrintJob : Java.Lang.Object
    {
        public bool IsCompleted => true;
    }

    /// <summary>The print service: lays the document out and writes it to the next free file of the print folder.</summary>
    public class PrintManager : Java.Lang.Object
    {
        public PrintJob Print(string printJobName, PrintDocumentAdapter documentAdapter, PrintAttributes? attributes)
        {
            var folder = Directory.CreateDirectory(Environment.GetEnvironmentVariable("PRINT_FOLDER")
                ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Prints")).FullName;
            var number = 1;
            while (File.Exists(System.IO.Path.Combine(folder, $"{printJobName} {number}.pdf")))
                number++;
            var path = System.IO.Path.Combine(folder, $"{printJobName} {number}.pdf");
            documentAdapter.OnLayout(null, attributes, null, null, null);
            documentAdapter.OnWrite([PageRange.AllPages], ParcelFileDescriptor.Open(new Java.IO.File(path), ParcelFileMode.Create | ParcelFileMode.WriteOnly), null, null);
            return new PrintJob();
        }
    }
}
