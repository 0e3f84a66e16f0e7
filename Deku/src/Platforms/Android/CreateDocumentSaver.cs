/*
 * Lets callers await Android's create-document picker. Each call takes its own request code,
 * stores a pending completion source under it and starts the picker for a result. The host
 * activity must forward its activity results to HandleActivityResult, which completes the matching
 * task with the chosen URI, or with null when the user cancels.
 */
using Android.App;
using Android.Content;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Deku.Platforms.Android;

internal static class CreateDocumentSaver
{
    private static readonly object Sync = new();
    private static readonly Dictionary<int, TaskCompletionSource<global::Android.Net.Uri>> Pending = [];
    private static int _nextRequestCode = 24832;

    public static Task<global::Android.Net.Uri> CreateDocumentAsync(Activity activity, string mimeType, string displayName)
    {
        TaskCompletionSource<global::Android.Net.Uri> tcs = new();
        int requestCode;
        lock (Sync)
        {
            requestCode = _nextRequestCode++;
            // Codes cycle through 24832 to 25087, which is 256 values; after 25087 is handed out,
            // the counter wraps back to the start.
            if (_nextRequestCode is > 25087)
            {
                _nextRequestCode = 24832;
            }

            Pending[requestCode] = tcs;
        }

        var intent = new Intent(Intent.ActionCreateDocument);
        intent.AddCategory(Intent.CategoryOpenable);
        intent.SetType(mimeType);
        intent.PutExtra(Intent.ExtraTitle, displayName);
        activity.StartActivityForResult(intent, requestCode);

        return tcs.Task;
    }

    public static bool HandleActivityResult(int requestCode, Result resultCode, Intent data)
    {
        TaskCompletionSource<global::Android.Net.Uri> tcs;
        lock (Sync)
        {
            if (!Pending.TryGetValue(requestCode, out tcs))
            {
                // False tells the caller the result belongs to some other request and was not
                // handled here.
                return false;
            }

            // Removing the entry under the lock means a repeated result for the same code returns
            // false instead of completing the task twice.
            Pending.Remove(requestCode);
        }

        tcs.TrySetResult(resultCode == Result.Ok ? data?.Data : null);
        return true;
    }
}
