/*
 * Lets E2E tests drive the app through localhost endpoints, acting as the user and client held in
 * VulcanClientInfo. Data operations such as login, creating brains and thoughts, search and notes
 * call ICoreAppActions, BrainProvider or ISearcher directly. UI operations such as opening a
 * brain, closing a tab, activating a thought and running the brain box command are published on
 * the circuit message bus by PublishAndAwaitAsync. That method waits until the platform answers
 * through SignalCompleted or SignalError with the matching correlation id. Those UI operations
 * need a circuit bus; without one they throw InvalidOperationException.
 */
using System.Text.Json;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Search;
using VulcanShared.Model;
using VulcanShared.Services;

namespace VulcanShared.Services;

/// <summary>
/// Test-only service for E2E test automation via localhost endpoints.
/// </summary>
public class E2ETestService : IE2ETestService
{
    public E2ETestService(
        VulcanClientInfo clientInfo,
        ICoreAppActions coreAppActions,
        IAppStateManager appStateManager,
        BrainProvider brainProvider,
        BackendPlatformInfo backendPlatformInfo,
        ISearcher searcher,
        ICircuitMessageBus? circuitMessageBus = null)
    {
        _clientInfo = clientInfo;
        _coreAppActions = coreAppActions;
        _appStateManager = appStateManager;
        _brainProvider = brainProvider;
        _backendPlatformInfo = backendPlatformInfo;
        _searcher = searcher;
        _circuitMessageBus = circuitMessageBus;
    }

    public async Task<(bool Success, string Message)> LoginAsync(string username, string password)
    {
        // The loopback address is passed as the remote IP for every test login.
        var loginResult = await _coreAppActions.LoginAsync(username, password, _clientInfo.IpAddress, System.Net.IPAddress.Loopback, _clientInfo.ClientId);

        // Only a login that needs no second factor is completed, with the client id from
        // VulcanClientInfo.
        if (loginResult.Success && !loginResult.RequiresTwoFactor)
        {
            _coreAppActions.CompleteLogin(loginResult.LoginResponse, _clientInfo.ClientId);
            return (true, null);
        }

        if (loginResult.RequiresTwoFactor)
        {
            return (false, "Two-factor authentication required");
        }

        // Server errors are joined with "; "; a failure with no errors gets a generic message.
        var errorDetail = loginResult.LoginResponse?.Errors is { Count: > 0 } errors
            ? string.Join("; ", errors)
            : "Login failed (unknown reason)";
        return (false, errorDetail);
    }

    public async Task<Guid> CreateBrainAsync(string brainName)
    {
        return await _coreAppActions.CreateBrainAsync(brainName, _clientInfo.UserId);
    }

    public async Task<Guid> CreateThoughtAsync(Guid brainId, string thoughtName, Guid sourceThoughtId = default, LinkRelation linkRelation = LinkRelation.NoValue)
    {
        var brainContext = await _brainProvider.TryGetBrainContextAsync(_clientInfo.ClientId, _clientInfo.UserId, brainId);
        if (brainContext == null)
            throw new InvalidOperationException("Brain not found");

        var thoughts = await _coreAppActions.CreateThoughtAsync(brainContext, thoughtName, sourceThoughtId, linkRelation);
        if (thoughts.Count == 0)
            throw new InvalidOperationException("Failed to create thought");

        // Returns the id of the first thought in the created list.
        return thoughts[0].Id;
    }

    public async Task OpenBrainAsync(Guid brainId)
    {
        // Only the brain id is sent here; PublishAndAwaitAsync appends the correlation id to this
        // JSON.
        await PublishAndAwaitAsync("e2e:open-brain", JsonSerializer.Serialize(new { BrainId = brainId }));
    }

    public async Task CloseBrainTabAsync(Guid brainId)
    {
        var appState = _appStateManager.GetAppState();
        // Takes the first tab showing the brain; with no such tab nothing is published and the
        // call returns at once.
        var tab = appState.Tabs.FirstOrDefault(t => t.BrainId == brainId);
        if (tab != null)
        {
            await PublishAndAwaitAsync("e2e:close-tab", JsonSerializer.Serialize(new { TabId = tab.Id }));
        }
    }

    public async Task DeleteBrainAsync(Guid brainId)
    {
        // IsDeku selects local deletion; otherwise the remote brain is deleted.
        await _coreAppActions.DeleteBrainAsync(brainId, _clientInfo.UserId, _backendPlatformInfo.IsDeku);
    }

    public async Task ExecuteBrainBoxCommandAsync()
    {
        await PublishAndAwaitAsync("e2e:execute-brainbox");
    }

    public async Task<List<E2ESearchResult>> SearchInBrainAsync(Guid brainId, string query)
    {
        var brainContext = await _brainProvider.TryGetBrainContextAsync(_clientInfo.ClientId, _clientInfo.UserId, brainId);
        if (brainContext == null)
            throw new InvalidOperationException("Brain not found");

        // Up to 20 results are requested; only thought results are kept, named by SourceName when
        // present, else Name.
        var results = await _searcher.PerformSearchInCurrentBrainAsync(query, 20, brainContext, _ => { }, new CancellationTokenSource());
        return results.SearchResults
            .Where(r => r.EntityType == WelreLio.Core.Model.EntityType.Thought)
            .Select(r => new E2ESearchResult
            {
                SourceId = r.SourceId,
                Name = r.SourceName ?? r.Name,
                EntityType = "Thought"
            })
            .ToList();
    }

    public async Task ActivateThoughtAsync(Guid brainId, Guid thoughtId)
    {
        await PublishAndAwaitAsync("e2e:activate-thought", JsonSerializer.Serialize(new { BrainId = brainId, ThoughtId = thoughtId }));
    }

    public async Task AppendToNoteAsync(Guid brainId, Guid thoughtId, string markdownToAppend)
    {
        var brainContext = await _brainProvider.TryGetBrainContextAsync(_clientInfo.ClientId, _clientInfo.UserId, brainId);
        if (brainContext == null)
            throw new InvalidOperationException("Brain not found");

        var (currentMarkdown, _, _) = await brainContext.GetMarkdownForNotesAsync(thoughtId, WelreLio.Core.Model.Attachment.EntityType.Thought, false);
        // Example: existing "a" and appended "b" give "a\nb"; an empty or null note becomes just
        // the appended text.
        var newMarkdown = string.IsNullOrEmpty(currentMarkdown)
            ? markdownToAppend
            : currentMarkdown + "\n" + markdownToAppend;
        await brainContext.SaveNotesAsync(thoughtId, WelreLio.Core.Model.Attachment.EntityType.Thought, newMarkdown, false, NoteType.MarkdownText);
    }

    public async Task<string> GetNoteMarkdownAsync(Guid brainId, Guid thoughtId)
    {
        var brainContext = await _brainProvider.TryGetBrainContextAsync(_clientInfo.ClientId, _clientInfo.UserId, brainId);
        if (brainContext == null)
            throw new InvalidOperationException("Brain not found");

        var (markdown, _, _) = await brainContext.GetMarkdownForNotesAsync(thoughtId, WelreLio.Core.Model.Attachment.EntityType.Thought, false);
        return markdown;
    }

    /// <summary>
    /// Enqueue a message and wait for the platform to signal completion.
    /// Uses a unique correlationId to match request/response — critical for tests
    /// that fire multiple commands in rapid succession.
    ///
    /// Sends the message immediately, then re-sends every <paramref name="retryIntervalMs"/>
    /// until a response arrives or the timeout expires.
    /// </summary>
    private async Task PublishAndAwaitAsync(string messageType, string? payload = null, int timeoutMs = 30000, int retryIntervalMs = 2000)
    {
        // This check runs before anything is registered, so a missing bus leaves no pending entry
        // behind.
        if (_circuitMessageBus == null)
            throw new InvalidOperationException("CircuitMessageBus not available — E2E navigation requires a Blazor Server circuit");

        // Generate a unique correlationId for this request/response pair
        var correlationId = Guid.NewGuid().ToString("N");
        // Continuations run asynchronously, so code awaiting this task does not run inline inside
        // the bus handler that completes it.
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);

        _pendingRequests[correlationId] = tcs;

        // Handler matches responses by correlationId
        void OnMessage(object? sender, CircuitMessage msg)
        {
            // A completion payload must equal the id exactly. An error payload is the id, a colon
            // and the message, so "id:boom" yields "boom", and a payload with nothing after the
            // colon becomes "Unknown error".
            if (msg.MessageType == "e2e:completed" && msg.Payload == correlationId)
            {
                // Each outcome removes the pending entry and unsubscribes before completing the
                // task, so the handler stops firing for later messages.
                _pendingRequests.TryRemove(correlationId, out _);
                _circuitMessageBus.OnMessage -= OnMessage;
                tcs.TrySetResult(null);
            }
            else if (msg.MessageType == "e2e:error" && msg.Payload?.StartsWith(correlationId) == true)
            {
                _pendingRequests.TryRemove(correlationId, out _);
                _circuitMessageBus.OnMessage -= OnMessage;
                var errorMsg = msg.Payload.Length > correlationId.Length + 1
                    ? msg.Payload[(correlationId.Length + 1)..]
                    : "Unknown error";
                tcs.TrySetException(new InvalidOperationException(errorMsg));
            }
        }

        // Subscribing before the first publish means a reply that arrives immediately is not
        // missed.
        _circuitMessageBus.OnMessage += OnMessage;

        // Inject correlationId into JSON payload
        var fullPayload = string.IsNullOrEmpty(payload)
            ? JsonSerializer.Serialize(new { CorrelationId = correlationId })
            : payload.TrimEnd('}') + ",\"correlationId\":\"" + correlationId + "\"}";

        // Send immediately
        _circuitMessageBus.Publish(messageType, fullPayload, source: CircuitMessageSource.E2ETest);

        // Retry timer: re-send until completed/timeout.
        using var cts = new CancellationTokenSource(timeoutMs);
        // With the defaults the message goes out at 0 s, then every 2 s until the 30 s timeout,
        // each time with the same payload and correlation id; ticks after completion send nothing.
        using var retryTimer = new Timer(_ =>
        {
            if (!tcs.Task.IsCompleted)
                _circuitMessageBus.Publish(messageType, fullPayload, source: CircuitMessageSource.E2ETest);
        }, null, retryIntervalMs, retryIntervalMs);

        try
        {
            // On timeout the registration cleans up and cancels the task. Awaiting it then throws
            // TaskCanceledException, which is turned into TimeoutException below; disposing the
            // registration ends the watch once the await returns.
            await using var cancellation = cts.Token.Register(() =>
            {
                _pendingRequests.TryRemove(correlationId, out _);
                _circuitMessageBus.OnMessage -= OnMessage;
                tcs.TrySetCanceled();
            });
            await tcs.Task;
        }
        catch (TaskCanceledException)
        {
            throw new TimeoutException($"E2E operation '{messageType}' timed out after {timeoutMs}ms");
        }
    }

    /// <summary>Signal successful completion from the platform side.</summary>
    public static void SignalCompleted(ICircuitMessageBus bus, string correlationId)
    {
        // The payload is the bare correlation id, which is what the waiting handler compares
        // against.
        bus.Publish("e2e:completed", correlationId, source: CircuitMessageSource.ContentView);
    }

    /// <summary>Signal an error from the platform side.</summary>
    public static void SignalError(ICircuitMessageBus bus, string correlationId, string error)
    {
        // The id comes first and a colon separates it from the error text, matching the prefix
        // check and slice in PublishAndAwaitAsync.
        bus.Publish("e2e:error", correlationId + ":" + error, source: CircuitMessageSource.ContentView);
    }

    private readonly VulcanClientInfo _clientInfo;
    private readonly ICoreAppActions _coreAppActions;
    private readonly IAppStateManager _appStateManager;
    private readonly BrainProvider _brainProvider;
    private readonly BackendPlatformInfo _backendPlatformInfo;
    private readonly ISearcher _searcher;
    private readonly ICircuitMessageBus? _circuitMessageBus;
    // Static so pending requests survive across service instances
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaskCompletionSource<string?>> _pendingRequests = new();
}
