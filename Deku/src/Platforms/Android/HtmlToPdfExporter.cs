/*
 * Renders note HTML in an off-screen Android WebView and either writes it to a PDF file or hands
 * it to the system print service. Both paths run on the main thread, wrap the content in a page
 * whose CSS @page size and margins come from the options, and wait up to 15 seconds for
 * PdfWebViewClient to report the load. Export then lays the WebView out at the printable area and
 * drives its print adapter directly through layout and then write. The two callback classes turn
 * the adapter's Java callbacks into task results. Timeouts, failures and exceptions are logged and
 * turned into null or false.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Print;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Microsoft.Maui.ApplicationModel;
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using WelreLio.Sys.Logging;
using Venus.Model;
using VulcanShared.Services;
using AWebView = Android.Webkit.WebView;
using View = Android.Views.View;
using JFile = Java.IO.File;

namespace Deku.Platforms.Android;

/// <summary>
/// Converts HTML content to PDF using Android's WebView print adapter.
/// </summary>
internal static class HtmlToPdfExporter
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Platforms.Android.HtmlToPdfExporter");

    /// <summary>
    /// Returns outputPath once the file is written, or null on a load timeout or failure, a layout
    /// or write failure, or any exception; the WebView is destroyed in every case.
    /// </summary>
    public static Task<string> ExportHtmlToPdfAsync(string htmlContent, string outputPath, NoteExportOptions options)
    {
        // Android WebViews must be created and used on the UI thread, so the whole sequence runs
        // there; the awaits inside give the thread back, so the WebView's callbacks can fire.
        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            AWebView webView = null;
            try
            {
                // With no current activity, the application context is used instead.
                var context = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity ?? global::Android.App.Application.Context;

                webView = new AWebView(context);
                webView.Settings.JavaScriptEnabled = true;

                var loadTcs = new TaskCompletionSource<bool>();
                webView.SetWebViewClient(new PdfWebViewClient(loadTcs));
                webView.LoadDataWithBaseURL(null, WrapHtmlForPrint(htmlContent, options), "text/html", "UTF-8", null);

                // If the 15000 ms delay finishes first, the load counts as timed out. Result is
                // read only once loadTcs is known to be complete, so it does not block.
                var loadTask = await Task.WhenAny(loadTcs.Task, Task.Delay(15000));
                if (loadTask != loadTcs.Task || !loadTcs.Task.Result)
                {
                    logger.Error(LogMessage.Create("HTML loading failed or timed out"));
                    return null;
                }

                await Task.Delay(100);

                var attributes = BuildPrintAttributes(options);
                var mediaSize = GetMediaSizeFromOptions(options.PageSize, options.Landscape);
                var dpi = (int)context.Resources.DisplayMetrics.DensityDpi;
                // The printable area in pixels is the page size in inches minus the margins, times
                // the screen dpi. Example: Letter portrait is 8500 mils, which is 8.5 in; with 0.5
                // in side margins at 320 dpi, (8.5 - 1) × 320 = 2400 px. Math.Max keeps at least 1
                // px when the margins exceed the page.
                var pageWidth = Math.Max(1, (int)((mediaSize.WidthMils / 1000.0 - options.MarginLeft - options.MarginRight) * dpi));
                var pageHeight = Math.Max(1, (int)((mediaSize.HeightMils / 1000.0 - options.MarginTop - options.MarginBottom) * dpi));

                // Lay the WebView out at the size of the printable area of the page.
                webView.Measure(
                    View.MeasureSpec.MakeMeasureSpec(pageWidth, MeasureSpecMode.Exactly),
                    View.MeasureSpec.MakeMeasureSpec(pageHeight, MeasureSpecMode.Exactly));
                webView.Layout(0, 0, pageWidth, pageHeight);

                await Task.Delay(50);

                var adapter = webView.CreatePrintDocumentAdapter("WelreLioNoteExport");

                var layoutTcs = new TaskCompletionSource<bool>();
                // Layout is started with no previous attributes and no cancellation signal; the
                // callback completes with true on finish, and with false on failure or
                // cancellation.
                adapter.OnLayout(null, attributes, null, new PdfLayoutResultCallback(layoutTcs), new Bundle());
                var layoutOk = await layoutTcs.Task;
                if (!layoutOk)
                {
                    return null;
                }

                var writeTcs = new TaskCompletionSource<bool>();
                // Truncate empties an existing file, so a shorter PDF leaves no trailing bytes
                // from an older one; the descriptor is closed only after the write callback has
                // reported.
                using (var descriptor = ParcelFileDescriptor.Open(
                    new JFile(outputPath),
                    ParcelFileMode.Create | ParcelFileMode.Truncate | ParcelFileMode.ReadWrite))
                {
                    // AllPages writes every page the layout step produced.
                    adapter.OnWrite([PageRange.AllPages], descriptor, new CancellationSignal(), new PdfWriteResultCallback(writeTcs));
                    var writeOk = await writeTcs.Task;
                    if (!writeOk)
                    {
                        return null;
                    }
                }

                // Bookmarks are only logged as unsupported here; the PDF is still returned without
                // them.
                if (options.GenerateBookmarks && options.Headings is { Count: > 0 })
                {
                    logger.Debug(LogMessage.Create("PDF bookmarks and link annotations are not supported on Android."));
                }

                logger.Debug(LogMessage.Create("PDF saved to " + outputPath));
                return outputPath;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create("Failed to export HTML to PDF: " + ex.Message));
                return null;
            }
            finally
            {
                // Runs after the write has finished or failed, because the adapter reads from this
                // WebView until then.
                webView?.Destroy();
            }
        });
    }

    /// <summary>
    /// Hands the HTML, laid out for the options' page, to Android's print service, which lets the
    /// user choose the printer and copies; false when the page does not load or there is no print
    /// service. The WebView is not destroyed: the service reads the print from its adapter later.
    /// </summary>
    public static Task<bool> PrintHtmlAsync(string htmlContent, NoteExportOptions options)
    {
        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var context = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity ?? global::Android.App.Application.Context;
            var webView = new AWebView(context);
            var loadTcs = new TaskCompletionSource<bool>();
            webView.SetWebViewClient(new PdfWebViewClient(loadTcs));
            webView.LoadDataWithBaseURL(null, WrapHtmlForPrint(htmlContent, options), "text/html", "UTF-8", null);
            // Uses the same 15-second load wait as export, reading Result only after the load task
            // is known to be complete.
            if (await Task.WhenAny(loadTcs.Task, Task.Delay(15000)) != loadTcs.Task || !loadTcs.Task.Result)
                return false;

            const string jobName = "WelreLio notes";
            var printManager = context.GetSystemService(Context.PrintService) as PrintManager;
            // PrintManager.Print returns the started print job; when the print service is not
            // available, the manager is null and the comparison yields false.
            return printManager?.Print(jobName, webView.CreatePrintDocumentAdapter(jobName), BuildPrintAttributes(options)) != null;
        });
    }

    /// <summary>
    /// Export and printing both use these attributes, so both see the same paper size and
    /// orientation as the CSS page.
    /// </summary>
    private static PrintAttributes BuildPrintAttributes(NoteExportOptions options)
    {
        var mediaSize = GetMediaSizeFromOptions(options.PageSize, options.Landscape);

        var builder = new PrintAttributes.Builder()
            .SetMediaSize(mediaSize)
            .SetResolution(new PrintAttributes.Resolution("pdf", "pdf", 300, 300))
            // Zero minimum margins; the CSS @page margins control the rendered margins.
            .SetMinMargins(new PrintAttributes.Margins(0, 0, 0, 0));

        return builder.Build();
    }

    /// <summary>
    /// Names compare case-insensitively, so "letter" matches LETTER; any other name, including an
    /// empty one, falls back to A4. AsLandscape and AsPortrait set the orientation of the chosen
    /// size.
    /// </summary>
    private static PrintAttributes.MediaSize GetMediaSizeFromOptions(string pageSize, bool landscape)
    {
        var size = pageSize.ToUpperInvariant() switch
        {
            "A4" => PrintAttributes.MediaSize.IsoA4,
            "LETTER" => PrintAttributes.MediaSize.NaLetter,
            "LEGAL" => PrintAttributes.MediaSize.NaLegal,
            "A3" => PrintAttributes.MediaSize.IsoA3,
            "A5" => PrintAttributes.MediaSize.IsoA5,
            "TABLOID" => PrintAttributes.MediaSize.NaTabloid,
            _ => PrintAttributes.MediaSize.IsoA4,
        };

        return landscape ? size.AsLandscape() : size.AsPortrait();
    }

    /// <summary>
    /// Builds a complete HTML document around the note, whose content is inserted into the body
    /// unchanged.
    /// </summary>
    private static string WrapHtmlForPrint(string content, NoteExportOptions options)
    {
        // Match the CSS page size and margins to the selected paper size and margins.
        var bg = options.PrintBackground && !string.IsNullOrWhiteSpace(options.BackgroundColor)
            ? options.BackgroundColor
            : "#FFFFFF";
        // exact asks the renderer to print backgrounds; economy lets it leave them out.
        var colorAdjust = options.PrintBackground ? "exact" : "economy";
        // The invariant culture keeps a dot as the decimal separator in the CSS whatever the
        // device locale, since a comma would make the lengths invalid.
        var invariant = CultureInfo.InvariantCulture;
        var mediaSize = GetMediaSizeFromOptions(options.PageSize, options.Landscape);
        var pageWidthInches = mediaSize.WidthMils / 1000.0;
        var pageHeightInches = mediaSize.HeightMils / 1000.0;
        // Explicit body width = page width minus both horizontal margins.
        var bodyWidthInches = Math.Max(1.0, pageWidthInches - options.MarginLeft - options.MarginRight);
        // "0.###" gives at most three decimals and drops trailing zeros, so 8.5 prints as "8.5"
        // and 11 as "11".
        var widthStr = pageWidthInches.ToString("0.###", invariant);
        var heightStr = pageHeightInches.ToString("0.###", invariant);
        var bodyWidthStr = bodyWidthInches.ToString("0.###", invariant);
        var marginTopStr = options.MarginTop.ToString("0.###", invariant);
        var marginRightStr = options.MarginRight.ToString("0.###", invariant);
        var marginBottomStr = options.MarginBottom.ToString("0.###", invariant);
        var marginLeftStr = options.MarginLeft.ToString("0.###", invariant);

        return $@"
<!DOCTYPE html>
<html>
<head>
  <meta charset='utf-8'>
  <style>
    @page {{
      size: {widthStr}in {heightStr}in;
      margin: {marginTopStr}in {marginRightStr}in {marginBottomStr}in {marginLeftStr}in;
    }}

    html, body {{
      margin: 0;
      padding: 0;
      background-color: {bg};
      -webkit-print-color-adjust: {colorAdjust};
      print-color-adjust: {colorAdjust};
      box-sizing: border-box;
      /* Explicit physical width so the print layout cannot collapse to min-content. */
      width: {bodyWidthStr}in;
    }}

    @media print {{
      html, body {{
        -webkit-text-size-adjust: 100%;
        text-size-adjust: 100%;
        margin: 0;
        width: {bodyWidthStr}in;
      }}
      img {{ max-width: 100%; height: auto; }}
    }}
  </style>
</head>
<body>
  {content}
</body>
</html>";
    }

    /// <summary>
    /// Turns WebView load events into the load task's result. TrySetResult keeps the first outcome,
    /// so a finish event after a main-frame error, or an error after a finish, changes nothing.
    /// </summary>
    private class PdfWebViewClient : WebViewClient
    {
        private readonly TaskCompletionSource<bool> _tcs;

        public PdfWebViewClient(TaskCompletionSource<bool> tcs)
        {
            _tcs = tcs;
        }

        public override void OnPageFinished(AWebView view, string url)
        {
            base.OnPageFinished(view, url);
            _tcs.TrySetResult(true);
        }

        public override void OnReceivedError(AWebView view, IWebResourceRequest request, WebResourceError error)
        {
            base.OnReceivedError(view, request, error);
            // Errors for images and other sub-resources are ignored; only a main-frame failure
            // fails the load.
            if (request is { IsForMainFrame: true })
            {
                _tcs.TrySetResult(false);
            }
        }
    }

    /// <summary>
    /// Registers the Java peer under a fixed class name in the android.print package, the package
    /// of its base class.
    /// </summary>
    [global::Android.Runtime.Register("android/print/WelreLioPdfLayoutResultCallback")]
    private class PdfLayoutResultCallback : PrintDocumentAdapter.LayoutResultCallback
    {
        private readonly TaskCompletionSource<bool> _tcs;

        public PdfLayoutResultCallback(TaskCompletionSource<bool> tcs)
            : base(IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
        {
            // The base is built with a null handle; if no Java peer exists yet, one is created
            // here through the no-argument Java constructor, and this object takes over the local
            // reference.
            if (Handle == IntPtr.Zero)
            {
                SetHandle(JNIEnv.StartCreateInstance(GetType(), "()V"), JniHandleOwnership.TransferLocalRef);
                JNIEnv.FinishCreateInstance(Handle, "()V");
            }

            _tcs = tcs;
        }

        /// <summary>
        /// Success is all that matters here; the page count in info is ignored, because the write
        /// step asks for all pages.
        /// </summary>
        public override void OnLayoutFinished(PrintDocumentInfo info, bool changed)
        {
            _tcs.TrySetResult(true);
        }

        public override void OnLayoutFailed(Java.Lang.ICharSequence error)
        {
            logger.Error(LogMessage.Create($"PDF layout failed: {error}"));
            _tcs.TrySetResult(false);
        }

        public override void OnLayoutCancelled()
        {
            _tcs.TrySetResult(false);
        }
    }

    /// <summary>
    /// Follows the layout callback's pattern for the write step: finish gives true, and failure or
    /// cancellation gives false.
    /// </summary>
    [global::Android.Runtime.Register("android/print/WelreLioPdfWriteResultCallback")]
    private class PdfWriteResultCallback : PrintDocumentAdapter.WriteResultCallback
    {
        private readonly TaskCompletionSource<bool> _tcs;

        public PdfWriteResultCallback(TaskCompletionSource<bool> tcs)
            : base(IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
        {
            if (Handle == IntPtr.Zero)
            {
                SetHandle(JNIEnv.StartCreateInstance(GetType(), "()V"), JniHandleOwnership.TransferLocalRef);
                JNIEnv.FinishCreateInstance(Handle, "()V");
            }

            _tcs = tcs;
        }

        public override void OnWriteFinished(PageRange[] pages)
        {
            _tcs.TrySetResult(true);
        }

        public override void OnWriteFailed(Java.Lang.ICharSequence error)
        {
            logger.Error(LogMessage.Create($"PDF write failed: {error}"));
            _tcs.TrySetResult(false);
        }

        public override void OnWriteCancelled()
        {
            _tcs.TrySetResult(false);
        }
    }
}
