// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui's dispatcher: as on the phone, the
// components render on MAUI's main (UI) thread, so code that hands work to the main thread
// (MainThread.InvokeOnMainThreadAsync) and then renders runs on the renderer's dispatcher.
using Microsoft.Maui.Dispatching;

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    internal sealed class MauiDispatcher(IDispatcher dispatcher) : Dispatcher
    {
        public override bool CheckAccess() => !dispatcher.IsDispatchRequired;

        public override Task InvokeAsync(Action workItem) =>
            RunAsync(() => { workItem(); return Task.FromResult(true); });

        public override Task InvokeAsync(Func<Task> workItem) =>
            RunAsync(async () => { await workItem(); return true; });

        public override Task<TResult> InvokeAsync<TResult>(Func<TResult> workItem) =>
            RunAsync(() => Task.FromResult(workItem()));

        public override Task<TResult> InvokeAsync<TResult>(Func<Task<TResult>> workItem) => RunAsync(workItem);

        private async Task<TResult> RunAsync<TResult>(Func<Task<TResult>> workItem)
        {
            try
            {
                return CheckAccess() ? await workItem() : await dispatcher.DispatchAsync(workItem);
            }
            catch (Exception ex)
            {
                OnUnhandledException(new UnhandledExceptionEventArgs(ex, false));
                throw;
            }
        }
    }
}
