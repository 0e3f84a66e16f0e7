// Part of the BlazorWebView stand-in (see LoopbackWebViewManager.cs): the components' dispatcher is
// the app's main thread, as in MAUI's BlazorWebView, so that work the app sends to the main thread
// (MainThread.InvokeOnMainThreadAsync) may render.
using Microsoft.Maui.ApplicationModel;

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    internal sealed class MainThreadDispatcher : Dispatcher
    {
        public override bool CheckAccess() => MainThread.IsMainThread;

        public override Task InvokeAsync(Action workItem)
        {
            if (!CheckAccess())
                return MainThread.InvokeOnMainThreadAsync(workItem);
            try
            {
                workItem();
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        public override Task InvokeAsync(Func<Task> workItem) =>
            CheckAccess() ? workItem() : MainThread.InvokeOnMainThreadAsync(workItem);

        public override Task<TResult> InvokeAsync<TResult>(Func<TResult> workItem)
        {
            if (!CheckAccess())
                return MainThread.InvokeOnMainThreadAsync(workItem);
            try
            {
                return Task.FromResult(workItem());
            }
            catch (Exception ex)
            {
                return Task.FromException<TResult>(ex);
            }
        }

        public override Task<TResult> InvokeAsync<TResult>(Func<Task<TResult>> workItem) =>
            CheckAccess() ? workItem() : MainThread.InvokeOnMainThreadAsync(workItem);
    }
}
