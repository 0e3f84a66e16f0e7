using System.Collections.Concurrent;
using Venus.Controls;
using Microsoft.JSInterop;
using WelreLio.Sys.Logging;

namespace Venus;

/// <summary>
/// Caches imported browser modules per location and retries failed imports and calls. It also holds
/// calls until the registered widget has rendered.
/// </summary>
public class JSModuleHelper : IAsyncDisposable
{
    protected static readonly ILogger logger = LogManager.GetLogger("Venus.JSModuleLoader");
    protected IJSRuntime _jsRuntime;
    private JSModuleHelperWidget _jsModuleHelperWidget;
    private bool _isDisposed;
    /// <summary>
    /// Import makes up to 10 attempts with 100 ms between them, about 900 ms of waiting before the
    /// last error is rethrown.
    /// </summary>
    private const int MAX_RETRIES_FOR_IMPORT = 10;
    /// <summary>
    /// A call makes up to 4 attempts (depth 0 to 3). Only depths 2 and 3 wait, so about 200 ms in
    /// all, plus any import retries inside each attempt.
    /// </summary>
    private const int MAX_RETRIES_FOR_INVOKE = 3;
    private const int DELAY_MS = 100;

    // Limit access to modules to dedicated methods, that except for disposal are
    // protected with the per-location semaphores
    private ConcurrentDictionary<string, IJSObjectReference> _jsModules = new();
    private ConcurrentDictionary<string, SemaphoreSlim> _jsModulesSemaphores = new();

    // Similarly only allow access to _actionsPendingRender through dedicated methods that are protected by semaphore
    private List<Func<Task>> _actionsPendingRender = new();
    private SemaphoreSlim _pendingRenderActionsSemaphoreSlim = new(1,1);
    
    // AwaitingWidgetLock is required because there is a race condition between adding to
    // _actionsAwaitingWidgetRegistration and upon registration moving those actions into
    // _actionsPendingRender. Unlike other cases, this is a synchronous method, so we need
    // a lock guard.
    private List<Func<Task>> _actionsAwaitingWidgetRegistration = new();
    private object _awaitingWidgetLock = new();
    
    public JSModuleHelper(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    /// <summary>
    /// Checks if the exception is due to prerendering being active.
    /// </summary>
    private static bool IsPreRenderingException(Exception ex)
    {
        if (ex is InvalidOperationException)
        {
            var message = ex.Message;
            return message.Contains("statically rendered") ||
                   message.Contains("prerendering");
        }
        return false;
    }

    /// <summary>
    /// Checks if the exception is due to the Blazor circuit being disconnected.
    /// </summary>
    private static bool IsCircuitDisconnectedException(Exception ex)
    {
        return ex is JSDisconnectedException;
    }

    private async Task<IJSObjectReference> GetJSModule(string location)
    {
        // Fast path without the semaphore for modules already imported.
        if (_jsModules.TryGetValue(location, out var cachedModule))
        {
            return cachedModule;
        }

        // Ensure a semaphore exists for this location
        if (!_jsModulesSemaphores.ContainsKey(location))
        {
            _jsModulesSemaphores[location] = new SemaphoreSlim(1, 1);
        }
        var semaphore = _jsModulesSemaphores[location];
        
        await semaphore.WaitAsync();
        try
        {
            // Checked again after the wait, because another caller may have imported the module
            // meanwhile. Without this check it would be imported twice.
            if (_jsModules.TryGetValue(location, out var cachedModule2))
            {
                return cachedModule2;
            }
            
            for (var i = 0; i < MAX_RETRIES_FOR_IMPORT; i++)
            {
                try
                {
                    // Calling "import" through the runtime returns a reference to the browser
                    // module loaded from location.
                    var jsModule = await _jsRuntime.InvokeAsync<IJSObjectReference>("import", location);
                    _jsModules[location] = jsModule;
                    return jsModule;
                }
                catch (Exception ex)
                {
                    // If we are prerendering or circuit is disconnected, don't log as an error,
                    // and don't retry - just rethrow so the caller can handle it
                    if (IsPreRenderingException(ex) || IsCircuitDisconnectedException(ex))
                    {
                        throw;
                    }
                    
                    // The last attempt logs and rethrows the original exception instead of
                    // waiting.
                    if (i == MAX_RETRIES_FOR_IMPORT - 1)
                    {
                        logger.Error($"Failed to load {location} after retrying. Exception: {ex}");
                        throw;
                    }
                
                    await Task.Delay(DELAY_MS);
                }
            }
            
            // Reached only when MAX_RETRIES_FOR_IMPORT is zero or less, since the loop otherwise
            // returns or throws.
            throw new Exception("Failed to load " + location);
        }
        finally
        {
            // DisposeAsync may dispose the semaphore while it is held.
            try
            {
                semaphore.Release();
            }
            catch (ObjectDisposedException)
            {
                // Semaphore was disposed, nothing to release
            }
        }
    }
    
    protected async Task InvokeModuleVoidAsync(string location, string objectAndMethodFunctionName, params object[] parameters)
    {
        await InvokeModuleVoidInternalAsync(location, objectAndMethodFunctionName, 0, parameters);
    }

    /// <summary>
    /// Prerendering, a disconnected circuit and disposal end the call silently. Other errors drop
    /// the cached module and retry, which imports it again.
    /// </summary>
    private async Task InvokeModuleVoidInternalAsync(string location, string objectAndMethodFunctionName, int recursionDepth, params object[] parameters)
    {
        try
        {
            var jsModule = await GetJSModule(location);
            await jsModule.InvokeVoidAsync(objectAndMethodFunctionName, parameters);
        }
        catch (Exception ex)
        {
            // Skip execution during prerendering or if circuit is disconnected
            if (IsPreRenderingException(ex))
            {
                logger.Debug("Skipping JS interop call to " + objectAndMethodFunctionName + " during prerendering");
                return;
            }
            if (IsCircuitDisconnectedException(ex))
            {
                return;
            }
            if (ex is ObjectDisposedException)
            {
                return;
            }

            if (recursionDepth >= MAX_RETRIES_FOR_INVOKE)
            {
                logger.Error($"Failed to invoke {objectAndMethodFunctionName} in {location} after retrying. Exception: {ex}");
                throw;
            }
        
            // Module reference no longer valid - remove it
            _jsModules.TryRemove(location, out _);
        
            // The first retry runs at once; later ones wait DELAY_MS.
            if (recursionDepth > 0)
            {
                await Task.Delay(DELAY_MS);
            }

            await InvokeModuleVoidInternalAsync(location, objectAndMethodFunctionName, recursionDepth + 1, parameters);
        }
    }

    protected async Task<T> InvokeModuleAsync<T>(string location, string objectAndMethodFunctionName, params object[] parameters)
    {
        return await InvokeModuleInternalAsync<T>(location, objectAndMethodFunctionName, 0, parameters);
    }

    /// <summary>
    /// Same retry rules as the void version. In the silent cases it returns default(T), so callers
    /// get null or zero during prerendering.
    /// </summary>
    private async Task<T> InvokeModuleInternalAsync<T>(string location, string objectAndMethodFunctionName, int recursionDepth, params object[] parameters)
    {
        try
        {
            var jsModule = await GetJSModule(location);
            return await jsModule.InvokeAsync<T>(objectAndMethodFunctionName, parameters);
        }
        catch (Exception ex)
        {
            // Return default during prerendering or if circuit is disconnected
            if (IsPreRenderingException(ex))
            {
                logger.Debug("Returning default for JS interop call to " + objectAndMethodFunctionName + " during prerendering");
                return default;
            }
            if (IsCircuitDisconnectedException(ex))
            {
                return default;
            }
            if (ex is ObjectDisposedException)
            {
                return default;
            }

            if (recursionDepth >= MAX_RETRIES_FOR_INVOKE)
            {
                logger.Error($"Failed to invoke {objectAndMethodFunctionName} in {location} after retrying. Exception: {ex}");
                throw;
            }
        
            // Module reference no longer valid - remove it
            _jsModules.TryRemove(location, out _);
        
            if (recursionDepth > 0)
            {
                await Task.Delay(DELAY_MS);
            }

            return await InvokeModuleInternalAsync<T>(location, objectAndMethodFunctionName, recursionDepth + 1, parameters);
        }
    }
    
    /// <summary>
    /// _isDisposed is set first so queueing and background tasks stop adding work. Release calls
    /// elsewhere tolerate the disposed semaphores.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _isDisposed = true;
        _jsModuleHelperWidget = null;
        _jsModules.Clear();
        foreach (var semaphore in _jsModulesSemaphores.Values)
        {
            semaphore.Dispose();
        }
        _jsModulesSemaphores.Clear();
        _actionsPendingRender.Clear();
        lock (_awaitingWidgetLock)
        {
            _actionsAwaitingWidgetRegistration.Clear();
        }
    }
    
    /// <summary>
    /// Actions are copied and cleared under the semaphore, then run outside it in queued order. An
    /// action that queues another therefore does not wait on the semaphore, and the new one runs
    /// after the following render.
    /// </summary>
    public async Task OnAfterRenderAsync()
    {
        List<Func<Task>> actions = null;
        await _pendingRenderActionsSemaphoreSlim.WaitAsync();
        try
        {
            if (_actionsPendingRender.Count > 0)
            {
                actions = _actionsPendingRender.ToList();
                _actionsPendingRender.Clear();
            }
        }
        finally
        {
            _pendingRenderActionsSemaphoreSlim.Release();
        }

        if (actions != null)
        {
            foreach (var task in actions)
            {
                await task();
            }
        }
    }

    public void RegisterRenderComponent(JSModuleHelperWidget jsModuleHelperWidget)
    {
        // Set before draining, so later QueueActionOnNextRender calls see the widget and skip the
        // awaiting list.
        _jsModuleHelperWidget = jsModuleHelperWidget;

        // Move any awaiting actions into _actionsPendingRender.
        // There exists the chance that no new actions will be added after this,
        // but that would mean there is an action awaiting that will never be executed.
        // To mitigate this, if there are any awaiting we kick off a task that
        // will wait for a lock in the background and moving the awaiting actions
        // into pending rendering, while calling RequestRender() as well.
        List<Func<Task>> actionsToTransfer = null;
        lock (_awaitingWidgetLock)
        {
            if (_actionsAwaitingWidgetRegistration.Count > 0)
            {
                actionsToTransfer = _actionsAwaitingWidgetRegistration.ToList();
                _actionsAwaitingWidgetRegistration.Clear();
            }
        }
        
        if (actionsToTransfer != null && actionsToTransfer.Count > 0)
        {
            // Fire and forget - move actions and request render outside the lock
            _ = Task.Run(async () =>
            {
                await _pendingRenderActionsSemaphoreSlim.WaitAsync();
                try
                {
                    _actionsPendingRender.AddRange(actionsToTransfer);
                    // Disposal may have cleared the widget before this task runs.
                    _jsModuleHelperWidget?.RequestRender();
                }
                finally
                {
                    _pendingRenderActionsSemaphoreSlim.Release();
                }
            });
        }
    }

    /// <summary>
    /// Returns at once; the action runs during a later OnAfterRenderAsync. Before a widget
    /// registers, actions are parked. After disposal they are dropped.
    /// </summary>
    public void QueueActionOnNextRender(Func<Task> action)
    {
        if (_isDisposed)
        {
            return;
        }

        if (_jsModuleHelperWidget == null)
        {
            lock (_awaitingWidgetLock)
            {
                // Check if dispose happened in the meantime
                if (_isDisposed)
                {
                    return;
                }
                // Check if _jsModuleHelperWidget was assigned while we are waiting for the lock
                if (_jsModuleHelperWidget == null)
                {
                    _actionsAwaitingWidgetRegistration.Add(action);
                    return;
                }
            }
        }
        
        _ = Task.Run(async () =>
        {
            // Checked both before and after the wait, because disposal or a cleared widget can
            // happen while waiting.
            if (_isDisposed || _jsModuleHelperWidget == null)
            {
                return;
            }
            
            await _pendingRenderActionsSemaphoreSlim.WaitAsync();
            try
            {
                if (_isDisposed || _jsModuleHelperWidget == null)
                {
                    return;
                }
                    
                _actionsPendingRender.Add(action);
                _jsModuleHelperWidget.RequestRender();
            }
            catch (ObjectDisposedException)
            {
                // Disposed while waiting for lock, nothing to do
            }
            catch (Exception ex)
            {
                logger.Error($"Error queuing action for next render: {ex}");
            }
            finally
            {
                try
                {
                    _pendingRenderActionsSemaphoreSlim.Release();
                }
                catch (ObjectDisposedException)
                {
                    // Semaphore was disposed, nothing to release
                }
            }
        });
    }
}
