using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Pages;
using Venus.CommandManager;

namespace VulcanShared.Commands;

public abstract class VulcanCommandBaseFullyAsync : VulcanCommandBaseAsync, IDisposable
{
    private bool? _canExecute;
    private bool? _isVisible;
    private bool? _isChecked;
    private string? _title;
    /// <summary>
    /// Set only when the handler is attached to the hub, so repeated subscribe attempts and Dispose
    /// act at most once per attachment.
    /// </summary>
    private bool _isFullyAsyncSubscribed;

    protected VulcanCommandBaseFullyAsync(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
        TrySubscribeToFullyAsyncEvents();
    }

    private void TrySubscribeToFullyAsyncEvents()
    {
        if (_isFullyAsyncSubscribed)
            return;

        // The hub may still be null at construction; the first true result from a background
        // refresh retries the subscription later.
        var hub = CommandStatusHub;
        if (hub != null)
        {
            hub.AsyncCacheStateReset += OnAsyncCacheStateReset;
            _isFullyAsyncSubscribed = true;
        }
    }

    private void OnAsyncCacheStateReset(object? sender, List<string>? affectedCommandIds = null)
    {
        // Selective refresh: only process if this command is affected or if affectedCommandIds is null (refresh all)
        if (affectedCommandIds != null && affectedCommandIds.Count > 0 && !affectedCommandIds.Contains(Id))
            return;

        // Synchronous fast path: if every task is already complete, the cache is updated in place
        // without starting a background task.
        try
        {
            var isVisibleTask = IsVisibleAsync();

            if (isVisibleTask.IsCompletedSuccessfully)
            {
                bool visible = isVisibleTask.Result;
                if (!visible)
                {
                    // will be false now
                    _isVisible = false;
                    // A hidden command's other states are cleared, so the next CanExecute,
                    // IsChecked or Title call starts a fresh background evaluation.
                    _canExecute = null;
                    _isChecked = null;
                    _title = null;
                    return;
                }
                else
                {
                    var canExecuteTask = CanExecuteAsync();
                    var checkedTask = IsCheckedAsync();
                    var titleTask = TitleAsync();

                    if (canExecuteTask.IsCompletedSuccessfully &&
                        checkedTask.IsCompletedSuccessfully &&
                        titleTask.IsCompletedSuccessfully)
                    {
                        _isVisible = visible;
                        _canExecute = canExecuteTask.Result;
                        _isChecked = checkedTask.Result;
                        _title = titleTask.Result;
                        return;
                    }
                }
            }

        }
        catch
        {
            // Any synchronous failure clears the whole cache, so the next getter calls evaluate
            // again.
            _canExecute = null;
            _isVisible = null;
            _isChecked = null;
            _title = null;
            return;
        }
        
        // Reached when at least one task was still pending, so every value is awaited off the
        // calling thread.
        Task.Run(async () =>
        {
            try
            {
                bool visible = await IsVisibleAsync();
                // When hidden, the other three keep their cached values, with false or empty when
                // nothing is cached, instead of being evaluated.
                bool canExecute = visible ? await CanExecuteAsync() : _canExecute.GetValueOrDefault();
                bool isChecked = visible ? await IsCheckedAsync() : _isChecked.GetValueOrDefault();
                string title = visible ? await TitleAsync() : _title ?? string.Empty;

                // Compared before the fields are overwritten, so that the UI is notified only for
                // a real change.
                bool somethingChanged = 
                    _isVisible != visible ||
                    _canExecute != canExecute ||
                    _isChecked != isChecked ||
                    _title != title;

                // setting the backing variables after we have done our awaits
                _isVisible = visible;
                _canExecute = canExecute;
                _isChecked = isChecked;
                _title = title;
                    
                if (somethingChanged)
                {
                    // Notify the UI that this command's state has changed
                    _commandStatusHub?.NotifyStatusChanged(Id);
                }
            }
            catch
            {
                _canExecute = null;
                _isVisible = null;
                _isChecked = null;
                _title = null;
            }
        }).EnableExceptionLogging($"{nameof(VulcanCommandBaseFullyAsync)}.{nameof(OnAsyncCacheStateReset)}.{Id}");
    }

    /// <summary>
    /// Runs the synchronous Execute; subclasses override this to do truly asynchronous work.
    /// </summary>
    protected override Task ExecuteAsync()
    {
        Execute();
        return Task.CompletedTask;
    }

    public virtual Task<bool> CanExecuteAsync()
    {
        return Task.FromResult(base.CanExecute());
    }

    public virtual Task<bool> IsVisibleAsync()
    {
        return Task.FromResult(base.IsVisible());
    }

    /// <summary>
    /// You rarely need to override this method.
    /// </summary>
    public virtual Task<bool> IsCheckedAsync()
    {
        return Task.FromResult(base.IsChecked());
    }

    /// <summary>
    /// You rarely need to override this method.
    /// </summary>
    public virtual Task<string> TitleAsync()
    {
        return Task.FromResult(base.Title());
    }

    /// <summary>
    /// Return a reasonable value quickly and fill in the cache when available.
    /// </summary>
    public sealed override bool CanExecute()
    {
        // Null means not yet evaluated. Only this case starts a background evaluation; every later
        // call returns the cached value.
        if (!_canExecute.HasValue)
        {
            // run in the background
            Task.Run(async () =>
            {
                // Set before the await so that calls made meanwhile see a value and don't start
                // another evaluation.
                _canExecute = false; // flag we are checking

                bool canExecute = await CanExecuteAsync();
                _canExecute = canExecute;
                // Only a true result notifies and subscribes. A false result equals the default
                // already returned, so the UI has nothing to redraw.
                if (_canExecute.Value)
                {
                    // Late-subscribe: first true CanExecuteAsync() result arrived via async path,
                    // so we now know this command is async-capable — subscribe for cache reset notifications.
                    TrySubscribeToFullyAsyncEvents();
                    _commandStatusHub?.NotifyStatusChanged(Id);
                }

            }).EnableExceptionLogging($"{nameof(VulcanCommandBaseFullyAsync)}.{nameof(CanExecute)}");
            
            // safe default value until we have had a chance to update it
            return false;
        }

        // Can be stale until an AsyncCacheStateReset for this command, or for all commands,
        // refreshes it.
        return _canExecute.Value;
    }

    /// <summary>
    /// Return a reasonable value quickly and fill in the cache when available.
    /// </summary>
    public sealed override bool IsVisible()
    {
        // The same lazy pattern as CanExecute: return false now and cache the real value once it
        // arrives.
        if (!_isVisible.HasValue)
        {
            Task.Run(async () =>
            {
                _isVisible = false;  // flag as we are checking

                bool isVisible = await IsVisibleAsync();
                _isVisible = isVisible;
                if (_isVisible.Value)
                {
                    // Late-subscribe: first true IsVisibleAsync() result arrived via async path,
                    // so we now know this command is async-capable — subscribe for cache reset notifications.
                    TrySubscribeToFullyAsyncEvents();
                    _commandStatusHub?.NotifyStatusChanged(Id);
                }

            }).EnableExceptionLogging($"{nameof(VulcanCommandBaseFullyAsync)}.{nameof(IsVisible)}");

            return false;
        }
        return _isVisible.Value;
    }

    public sealed override bool IsChecked()
    {
        // The same lazy pattern: return false now, then notify only when the real value turns out
        // to be true.
        if (!_isChecked.HasValue)
        {
            Task.Run(async () =>
            {
                _isChecked = false; // mark as checking

                bool isChecked = await IsCheckedAsync();
                _isChecked = isChecked;
                if (_isChecked.Value)
                {
                    // Late-subscribe: first true IsCheckedAsync() result arrived via async path.
                    TrySubscribeToFullyAsyncEvents();
                    _commandStatusHub?.NotifyStatusChanged(Id);
                }

            }).EnableExceptionLogging($"{nameof(VulcanCommandBaseFullyAsync)}.{nameof(IsChecked)}");

            return false;
        }
        return _isChecked.Value;
    }

    public sealed override string Title()
    {
        // The title uses null, not HasValue, as "not evaluated". The empty string marks an
        // evaluation in progress and is returned in the meantime.
        if (_title == null)
        {
            Task.Run(async () =>
            {
                // switch to checking mode (empty string)
                _title = "";
                _title = await TitleAsync();

                // A null or empty result is treated like the default, so no notification is sent.
                if (!string.IsNullOrEmpty(_title))
                {
                    TrySubscribeToFullyAsyncEvents();
                    _commandStatusHub?.NotifyStatusChanged(Id);
                }

            }).EnableExceptionLogging($"{nameof(VulcanCommandBaseFullyAsync)}.{nameof(Title)}");

            return ""; // default title
        }
        return _title;
    }

    /// <summary>
    /// Only call Execute, if CanExecute returns true
    /// </summary>
    public async Task<bool> VerifyAndExecuteAsync()
    {
        return await VerifyAndExecuteAsync(false);
    }

    /// <summary>
    /// Default execution path for ordinary (non-interpreter) commands.
    /// Checks key-up gating and re-evaluates CanExecuteAsync before calling ExecuteAsync.
    /// Callers use this to trigger commands from keyboard shortcuts and palette.
    /// </summary>
    /// <param name="isRepeat">When true, the command is skipped unless AllowKeyboardRepeat is set.</param>
    /// <exception cref="Exception">ANY EXCEPTION CALLER MUST CATCH</exception>
    public async Task<bool> VerifyAndExecuteAsync(bool isRepeat)
    {
        // Key repeats are dropped unless the command allows them, so holding a key down doesn't
        // run the command again and again.
        if (isRepeat && !AllowKeyboardRepeat)
            return false;

        // Re-evaluated asynchronously instead of trusting the cached CanExecute value, which may
        // be stale or a placeholder false.
        if (!await CanExecuteAsync())
        {
            return false;
        }

        try
        {
            await ExecuteAsync();
        }
        catch (Exception ex)
        {
            // Logged here with the command Id and then rethrown, so the caller still has to handle
            // the exception.
            logger.Error($"Exception executing {Id}:\n{ex}");
            throw;
        }

        return true;
    }

    /// <summary>
    /// Implements IDisposable pattern for proper cleanup of event subscriptions.
    /// If not disposed, the command can stay alive in memory, continuing to hold references
    /// to the command status hub.
    /// </summary>
    public void Dispose()
    {
        // Unsubscribes only when the handler was actually attached, so Dispose can be called more
        // than once.
        if (_isFullyAsyncSubscribed && _commandStatusHub != null)
        {
            _commandStatusHub.AsyncCacheStateReset -= OnAsyncCacheStateReset;
            _isFullyAsyncSubscribed = false;
        }
    }

    private static readonly ILogger logger = LogManager.GetLogger("Venus.CommandBaseFullyAsync");
}
