using System.Collections.Concurrent;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Core;

/// <summary>
/// The application's events: account changes, the brains list, data changes of a brain (in two
/// rounds: the second-round handlers run after all first-round ones), global status, brain access
/// entries and the sales database. A subscription may name a key (client id, user id, brain id);
/// its handler then hears only events for that key, a null key hears all. Events are delivered in
/// this process.
/// </summary>
public class EventBus
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.EventBus");

    private sealed class Channel<TArgs>
    {
        private readonly object _lock = new();
        private List<(Guid? Key, Func<object?, TArgs, Task> Handler)> _handlers = new();

        public void Subscribe(Guid? key, Func<object?, TArgs, Task> handler)
        {
            lock (_lock)
                _handlers = new(_handlers) { (key, handler) };
        }

        public void Unsubscribe(Guid? key, Func<object?, TArgs, Task> handler)
        {
            lock (_lock)
            {
                var copy = new List<(Guid?, Func<object?, TArgs, Task>)>(_handlers);
                var index = copy.FindIndex(h => h.Item1 == key && h.Item2 == handler);
                if (index >= 0)
                    copy.RemoveAt(index);
                _handlers = copy;
            }
        }

        public Task FireAsync(object? sender, TArgs args, Guid? key) =>
            Task.WhenAll(_handlers.Where(h => h.Key == null || h.Key == key).Select(async h =>
            {
                try
                {
                    await h.Handler(sender, args);
                }
                catch (Exception e)
                {
                    logger.Error(LogMessage.Create($"{typeof(TArgs).Name} handler failed: {e}"));
                }
            }));
    }

    private readonly Channel<AccountChangedEventArgs> _accountChanged = new();
    private readonly Channel<UpdatedBrainsListEventArgs> _updatedBrainsList = new();
    private readonly Channel<DataChangedEventArgs> _dataChanged = new();
    private readonly Channel<DataChangedEventArgs> _secondDataChanged = new();
    private readonly Channel<GlobalStatusEventArgs> _globalStatus = new();
    private readonly Channel<BrainAccessEntriesChangedEventArgs> _brainAccessEntriesChanged = new();
    private readonly Channel<SalesDbChangedEventArgs> _salesDbChanged = new();
    private readonly ConcurrentDictionary<Type, List<Func<object, Task>>> _messageHandlers = new();

    /// <summary>
    /// Delivery is in this process, so subscriptions cannot be lost.
    /// </summary>
    public bool IsSubscriptionHealthy => true;

    public Task InitializeAsync() => Task.CompletedTask;

    public void SubscribeToAccountChanged(Guid? clientId, Func<object?, AccountChangedEventArgs, Task> handler) => _accountChanged.Subscribe(clientId, handler);
    public void UnsubscribeFromAccountChanged(Guid? clientId, Func<object?, AccountChangedEventArgs, Task> handler) => _accountChanged.Unsubscribe(clientId, handler);
    public Task FireAccountChangedAsync(AccountChangedEventArgs e) => _accountChanged.FireAsync(this, e, e.ClientId);

    public void SubscribeToUpdatedBrainsList(Guid? userId = null, Func<object?, UpdatedBrainsListEventArgs, Task> handler = null!) => _updatedBrainsList.Subscribe(userId, handler);
    public void UnsubscribeFromUpdatedBrainsList(Guid? userId, Func<object?, UpdatedBrainsListEventArgs, Task> handler) => _updatedBrainsList.Unsubscribe(userId, handler);
    public Task FireUpdatedBrainsListAsync(UpdatedBrainsListEventArgs e) => _updatedBrainsList.FireAsync(this, e, e.UserId);

    public void SubscribeToDataChanged(Guid? brainId, Func<object?, DataChangedEventArgs, Task> handler) => _dataChanged.Subscribe(brainId, handler);
    public void UnsubscribeFromDataChanged(Guid? brainId, Func<object?, DataChangedEventArgs, Task> handler) => _dataChanged.Unsubscribe(brainId, handler);
    public void SubscribeToSecondDataChanged(Guid? brainId, Func<object?, DataChangedEventArgs, Task> handler) => _secondDataChanged.Subscribe(brainId, handler);
    public void UnsubscribeFromSecondDataChanged(Guid? brainId, Func<object?, DataChangedEventArgs, Task> handler) => _secondDataChanged.Unsubscribe(brainId, handler);

    public async Task FireDataChangedAsync(DataChangedEventArgs e)
    {
        await _dataChanged.FireAsync(this, e, e.Evictor.BrainId);
        await _secondDataChanged.FireAsync(this, e, e.Evictor.BrainId);
    }

    public void SubscribeToGlobalStatus(Func<object?, GlobalStatusEventArgs, Task> handler) => _globalStatus.Subscribe(null, handler);
    public void UnsubscribeFromGlobalStatus(Func<object?, GlobalStatusEventArgs, Task> handler) => _globalStatus.Unsubscribe(null, handler);
    public Task FireGlobalStatusAsync(GlobalStatusEventArgs e) => _globalStatus.FireAsync(this, e, null);

    public void SubscribeToBrainAccessEntriesChanged(Func<object?, BrainAccessEntriesChangedEventArgs, Task> handler) => _brainAccessEntriesChanged.Subscribe(null, handler);
    public void UnsubscribeFromBrainAccessEntriesChanged(Func<object?, BrainAccessEntriesChangedEventArgs, Task> handler) => _brainAccessEntriesChanged.Unsubscribe(null, handler);
    public Task FireBrainAccessEntriesChangedAsync(BrainAccessEntriesChangedEventArgs e) => _brainAccessEntriesChanged.FireAsync(this, e, e.BrainId);

    public void SubscribeToSalesDbChanged(Func<object?, SalesDbChangedEventArgs, Task> handler) => _salesDbChanged.Subscribe(null, handler);
    public void UnsubscribeFromSalesDbChanged(Func<object?, SalesDbChangedEventArgs, Task> handler) => _salesDbChanged.Unsubscribe(null, handler);
    public Task FireSalesDbChangedAsync(SalesDbChangedEventArgs e) => _salesDbChanged.FireAsync(this, e, e.UserId);

    /// <summary>
    /// Other messages: every handler subscribed for the message's type gets it.
    /// </summary>
    public void Subscribe<T>(Func<T, Task> handler) where T : class =>
        _messageHandlers.AddOrUpdate(typeof(T), _ => [m => handler((T)m)], (_, list) => [.. list, m => handler((T)m)]);

    public Task PublishAsync<T>(T message) where T : class =>
        _messageHandlers.TryGetValue(typeof(T), out var handlers)
            ? Task.WhenAll(handlers.Select(h => h(message)))
            : Task.CompletedTask;
}
