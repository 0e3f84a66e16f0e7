/*
 * Adapts MAUI's MainThread helpers to IMainThreadDispatcher so shared code can run work on the UI
 * thread; each overload passes its delegate straight through and returns MAUI's task.
 */
using Deku.Services.Platform;

namespace Deku.Services;

/// <summary>
/// MAUI implementation of IMainThreadDispatcher that delegates to MAUI's MainThread API.
/// </summary>
public class MauiMainThreadDispatcher : IMainThreadDispatcher
{
    /// <summary>
    /// True when the caller already runs on the UI thread.
    /// </summary>
    public bool IsMainThread => MainThread.IsMainThread;

    public Task InvokeOnMainThreadAsync(Action action)
    {
        return MainThread.InvokeOnMainThreadAsync(action);
    }

    public Task InvokeOnMainThreadAsync(Func<Task> asyncAction)
    {
        return MainThread.InvokeOnMainThreadAsync(asyncAction);
    }

    public Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
    {
        return MainThread.InvokeOnMainThreadAsync(func);
    }

    public Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> asyncFunc)
    {
        return MainThread.InvokeOnMainThreadAsync(asyncFunc);
    }
}
