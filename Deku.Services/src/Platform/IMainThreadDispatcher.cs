/*
 * Runs sync or async work on the main thread and returns any result; IsMainThread reports the
 * caller's thread.
 */
namespace Deku.Services.Platform;

public interface IMainThreadDispatcher
{
    Task InvokeOnMainThreadAsync(Action action);
    Task InvokeOnMainThreadAsync(Func<Task> asyncAction);
    Task<T> InvokeOnMainThreadAsync<T>(Func<T> func);
    Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> asyncFunc);
    bool IsMainThread { get; }
}
