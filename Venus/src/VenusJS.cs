/*
 * Forwards calls to JavaScript modules that all sit under one static-content folder, and most
 * methods just prefix a function name with the module's exported object. Editor-instance calls are
 * queued instead: each call gets a completion source and goes on a per-instance queue. A single
 * background processor per instance drains that queue, sends what it took as one batch, and
 * completes each caller's task from the matching position in the reply. When the editor module
 * reports the instance missing, the instance is marked dead, waiting calls fail, and later calls
 * throw before they are queued.
 */
namespace Venus;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

public class VenusJS : JSModuleHelper
{
    /// <summary>
    /// Every module path is this prefix plus a file name, e.g. "venus-utils.js" becomes
    /// "./_content/Venus/js/dist/venus-utils.js".
    /// </summary>
    private const string baseLocation = "./_content/Venus/js/dist/";
    /// <summary>
    /// Shared by all editor instances and incremented atomically, so every invocation gets a
    /// unique, rising number that appears in its label.
    /// </summary>
    private long _editorCallSequence;

    private string GetLocation(string relativePath)
    {
        return baseLocation + relativePath;
    }

    /// <summary>
    /// One queue per editor instance id, created on that id's first call and removed when the
    /// instance is marked dead.
    /// </summary>
    private readonly ConcurrentDictionary<string, EditorInstanceQueue> _editorInstanceQueues = new();
    /// <summary>
    /// Instance ids the editor module reported as gone; this class never removes entries, so an id
    /// stays rejected for the life of this object.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _deadEditorInstances = new();
    /// <summary>
    /// Calls enqueued but not yet completed, per instance: raised on enqueue, lowered as each call
    /// completes or fails, and the entry is dropped when it would reach zero.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _editorInstancePendingCalls = new();

    private sealed class EditorInstanceQueue
    {
        public ConcurrentQueue<EditorInvocation> PendingCalls { get; } = new();
        /// <summary>
        /// A single permit; whoever takes it without waiting runs the drain loop, so at most one
        /// processor works on an instance at a time.
        /// </summary>
        public SemaphoreSlim ProcessorGate { get; } = new(1, 1);
    }

    private sealed class EditorInvocation
    {
        public EditorInvocation(long sequence, string methodName, object?[]? parameters, bool expectsResult, Type? resultType)
        {
            Sequence = sequence;
            MethodName = methodName;
            Parameters = parameters ?? Array.Empty<object?>();
            ExpectsResult = expectsResult;
            ResultType = resultType;
            // Starts when the call is created, and is stopped when the call is taken off the queue
            // or cancelled.
            WaitTimer = Stopwatch.StartNew();
            // RunContinuationsAsynchronously keeps an awaiting caller from resuming inline on the
            // processor's thread when its result is set, so one caller's continuation cannot hold
            // up the rest of the batch.
            CompletionSource = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public long Sequence { get; }
        public string MethodName { get; }
        public object?[] Parameters { get; }
        public bool ExpectsResult { get; }
        public Type? ResultType { get; }
        public Stopwatch WaitTimer { get; }
        public TaskCompletionSource<object?> CompletionSource { get; }
        public Task<object?> Task => CompletionSource.Task;

        /// <summary>
        /// For example, a call to "focus" with sequence 7 is labelled "focus#7".
        /// </summary>
        public string Label => $"{MethodName}#{Sequence}";
    }

    public VenusJS(IJSRuntime jsRuntime) : base(jsRuntime)
    {
    }

    public async Task VenusUtilsInvokeVoidAsync(string functionName, params object?[] parameters)
    {
        // The function name is qualified with the module's exported object, so "foo" calls
        // venusUtils.foo in venus-utils.js; the other forwarders below follow the same pattern.
        await InvokeModuleVoidAsync(GetLocation("venus-utils.js"), $"venusUtils.{functionName}", parameters);
    }

    public async Task<T> VenusUtilsInvokeAsync<T>(string functionName, params object?[] parameters)
    {
        return await InvokeModuleAsync<T>(GetLocation("venus-utils.js"), $"venusUtils.{functionName}", parameters);
    }

    public async Task DomUtilsInvokeVoidAsync(string functionName, params object?[] parameters)
    {
        await InvokeModuleVoidAsync(GetLocation("domUtils.js"), $"DomUtils.{functionName}", parameters);
    }

    public async Task<T> DomUtilsInvokeAsync<T>(string functionName, params object?[] parameters)
    {
        return await InvokeModuleAsync<T>(GetLocation("domUtils.js"), $"DomUtils.{functionName}", parameters);
    }

    public async Task RadialMenuJSInvokeVoidAsync(string functionName, params object?[] parameters)
    {
        await InvokeModuleVoidAsync(GetLocation("radialMenu.js"), $"radialMenu.{functionName}", parameters);
    }

    /// <summary>
    /// Used both before a call is queued and again before each batch is sent, since an instance can
    /// die while calls wait.
    /// </summary>
    private void CheckEditorInstanceDead(string instanceId)
    {
        if (_deadEditorInstances.ContainsKey(instanceId))
        {
            throw new InvalidOperationException($"Editor instance {instanceId} is no longer available. All operations for this instance have been cancelled.");
        }
    }

    /// <summary>
    /// Flags the id first so new calls are rejected. It then takes the queue out of the map, fails
    /// every call still waiting in it with one shared exception, counts each down, and finally
    /// drops the pending-call entry.
    /// </summary>
    private void MarkEditorInstanceDead(string instanceId)
    {
        _deadEditorInstances[instanceId] = true;

        if (_editorInstanceQueues.TryRemove(instanceId, out var queue))
        {
            var exception = new InvalidOperationException($"Editor instance {instanceId} is no longer available. Pending operations have been cancelled.");

            while (queue.PendingCalls.TryDequeue(out var pending))
            {
                if (pending.WaitTimer.IsRunning)
                {
                    pending.WaitTimer.Stop();
                }
                pending.CompletionSource.TrySetException(exception);
                DecrementPendingCallCount(instanceId);
            }
        }

        _editorInstancePendingCalls.TryRemove(instanceId, out _);
    }

    /// <summary>
    /// Recognised only by this message text; any other JavaScript error fails the current batch but
    /// leaves the instance usable.
    /// </summary>
    private bool IsEditorInstanceNotFoundException(Exception ex)
    {
        return ex is Microsoft.JSInterop.JSException jsEx &&
               jsEx.Message.Contains("No editor instance found for instanceId:");
    }

    public async Task VenusEditorInvokeVoidAsync(string instanceId, string functionName, params object?[]? parameters)
    {
        await EnqueueEditorInvocationAsync(instanceId, functionName, parameters, expectsResult: false, resultType: null);
    }

    /// <summary>
    /// The processor has already converted the result to T through ConvertResult, so the cast only
    /// restores the static type; a null result becomes default(T).
    /// </summary>
    public async Task<T> VenusEditorInvokeAsync<T>(string instanceId, string functionName, params object?[]? parameters)
    {
        var result = await EnqueueEditorInvocationAsync(instanceId, functionName, parameters, expectsResult: true, resultType: typeof(T));
        if (result is T typedResult)
        {
            return typedResult;
        }

        return result != null ? (T)result : default!;
    }

    /// <summary>
    /// Returns the invocation's task at once; it completes only when the background processor sets
    /// a result or an exception on it.
    /// </summary>
    private Task<object?> EnqueueEditorInvocationAsync(
        string instanceId,
        string functionName,
        object?[]? parameters,
        bool expectsResult,
        Type? resultType)
    {
        CheckEditorInstanceDead(instanceId);

        var queue = _editorInstanceQueues.GetOrAdd(instanceId, _ => new EditorInstanceQueue());
        var sequence = Interlocked.Increment(ref _editorCallSequence);
        var invocation = new EditorInvocation(sequence, functionName, parameters, expectsResult, resultType);

        // Counted before the call is queued, so a processor that starts immediately never counts
        // down a call that was not yet counted up.
        _editorInstancePendingCalls.AddOrUpdate(instanceId, 1, (_, existing) => existing + 1);
        queue.PendingCalls.Enqueue(invocation);

        // Starts a processor only if none is running; otherwise the running loop picks this call
        // up on its next drain.
        TriggerQueueProcessing(instanceId, queue);

        return invocation.Task;
    }

    private void TriggerQueueProcessing(string instanceId, EditorInstanceQueue queue)
    {
        // Wait(0) tries to take the permit without blocking and returns false when another
        // processor already holds it.
        if (!queue.ProcessorGate.Wait(0))
        {
            return;
        }

        // The loop runs in the background and is not awaited; an exception escaping it is logged
        // here, and the permit is released inside the loop's own finally.
        _ = Task.Run(async () =>
        {
            try
            {
                await ProcessEditorQueueAsync(instanceId, queue);
            }
            catch (Exception ex)
            {
                logger.Error($"Unhandled exception processing Venus editor queue for instance {instanceId}: {ex}");
            }
        });
    }

    /// <summary>
    /// Repeatedly drains everything queued into a batch, sends it in one interop call and completes
    /// every call in it, with a result or an exception, before draining again; the loop stops when
    /// a drain finds nothing.
    /// </summary>
    private async Task ProcessEditorQueueAsync(string instanceId, EditorInstanceQueue queue)
    {
        try
        {
            while (true)
            {
                var batch = DrainQueue(queue);
                if (batch.Count == 0)
                {
                    break;
                }

                foreach (var invocation in batch)
                {
                    if (invocation.WaitTimer.IsRunning)
                    {
                        invocation.WaitTimer.Stop();
                    }
                }

                try
                {
                    // The instance may have been marked dead while these calls waited, so the
                    // batch is failed without any interop call.
                    CheckEditorInstanceDead(instanceId);
                }
                catch (Exception ex)
                {
                    CompleteBatchWithException(instanceId, batch, ex);
                    continue;
                }

                // Only each call's method name and arguments are sent, as an array that keeps
                // queue order; that order is how replies are matched back to callers.
                var batchInvocations = batch
                    .Select(invocation => new { invocation.MethodName, invocation.Parameters })
                    .ToArray();

                JsonElement[]? results;
                try
                {
                    results = await InvokeModuleAsync<JsonElement[]?>(
                        GetLocation("venus-editor.js"),
                        "callInstanceMethod",
                        instanceId,
                        batchInvocations);
                }
                catch (Exception ex) when (IsEditorInstanceNotFoundException(ex))
                {
                    // Marking the instance dead also fails anything queued since this batch was
                    // drained, so the next drain comes up empty and the loop ends.
                    MarkEditorInstanceDead(instanceId);
                    var instanceDeadException = new InvalidOperationException($"Editor instance {instanceId} is no longer available. Queued calls have been cancelled.");
                    logger.Warn($"Editor instance {instanceId} is no longer available. Cancelling {batch.Count} queued Venus editor calls.");
                    CompleteBatchWithException(instanceId, batch, instanceDeadException);
                    continue;
                }
                catch (Exception ex)
                {
                    logger.Error($"Error invoking Venus editor batch for instance {instanceId}: {ex}");
                    CompleteBatchWithException(instanceId, batch, ex);
                    continue;
                }

                // A null reply is treated as an empty array, so every call in the batch falls
                // through to the default element below.
                results ??= Array.Empty<JsonElement>();

                for (var i = 0; i < batch.Count; i++)
                {
                    var invocation = batch[i];
                    // Results are matched by position. A call past the end of the reply gets a
                    // default JsonElement, whose kind is Undefined, and ConvertResult turns that
                    // into null or a default value; e.g. with three calls and a two-element reply,
                    // the third call gets Undefined.
                    var element = i < results.Length ? results[i] : default;

                    try
                    {
                        object? value = invocation.ExpectsResult && invocation.ResultType != null
                            ? ConvertResult(element, invocation.ResultType)
                            : null;

                        // Void calls complete with null whatever JavaScript returned, and a failed
                        // conversion fails only that one call.
                        invocation.CompletionSource.TrySetResult(value);
                    }
                    catch (Exception ex)
                    {
                        invocation.CompletionSource.TrySetException(ex);
                    }
                    finally
                    {
                        // Runs once per call, whether the conversion succeeded or threw.
                        DecrementPendingCallCount(instanceId);
                    }
                }
            }
        }
        finally
        {
            // Released only after the queue comes up empty. A call enqueued just before release,
            // whose trigger found the gate held, is picked up by the recheck after release.
            queue.ProcessorGate.Release();
            if (!queue.PendingCalls.IsEmpty)
            {
                TriggerQueueProcessing(instanceId, queue);
            }
        }
    }

    /// <summary>
    /// Takes only what is queued at this moment; calls added while this batch is in flight wait for
    /// the next round.
    /// </summary>
    private static List<EditorInvocation> DrainQueue(EditorInstanceQueue queue)
    {
        var items = new List<EditorInvocation>();

        while (queue.PendingCalls.TryDequeue(out var invocation))
        {
            items.Add(invocation);
        }

        return items;
    }

    private void CompleteBatchWithException(string instanceId, List<EditorInvocation> batch, Exception exception)
    {
        foreach (var invocation in batch)
        {
            if (invocation.WaitTimer.IsRunning)
            {
                invocation.WaitTimer.Stop();
            }
            invocation.CompletionSource.TrySetException(exception);
            DecrementPendingCallCount(instanceId);
        }
    }

    /// <summary>
    /// Undefined or null replies become null for reference types and Nullable types, and a default
    /// instance for other value types, e.g. int with a null reply gives 0. A JsonElement request
    /// gets the raw element back; anything else is deserialised from the element's JSON text.
    /// </summary>
    private object? ConvertResult(JsonElement element, Type resultType)
    {
        if (resultType == null || resultType == typeof(void))
        {
            return null;
        }

        if (element.ValueKind == JsonValueKind.Undefined || element.ValueKind == JsonValueKind.Null)
        {
            if (IsNullableType(resultType))
            {
                return null;
            }

            return Activator.CreateInstance(resultType);
        }

        if (resultType == typeof(JsonElement))
        {
            return element;
        }

        return JsonSerializer.Deserialize(element.GetRawText(), resultType, editorJsonOptions);
    }

    /// <summary>
    /// Reference types and Nullable&lt;T&gt; can hold null; any other value type cannot.
    /// </summary>
    private static bool IsNullableType(Type type)
    {
        if (!type.IsValueType)
        {
            return true;
        }

        return Nullable.GetUnderlyingType(type) != null;
    }

    /// <summary>
    /// Case-insensitive names let camelCase properties from JavaScript bind to PascalCase C#
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions editorJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Lock-free countdown: it reads the count, then removes the entry when the count would reach
    /// zero, or otherwise swaps in the lower value only if no other thread changed it meanwhile,
    /// retrying when it loses a race. An absent entry, e.g. after the instance was marked dead,
    /// ends the loop with no change.
    /// </summary>
    private void DecrementPendingCallCount(string instanceId)
    {
        while (true)
        {
            if (!_editorInstancePendingCalls.TryGetValue(instanceId, out var current))
            {
                return;
            }

            var next = current - 1;
            if (next <= 0)
            {
                if (_editorInstancePendingCalls.TryRemove(instanceId, out _))
                {
                    return;
                }

                // The entry was changed or removed between the read and the remove, so the value
                // is read again.
                continue;
            }

            if (_editorInstancePendingCalls.TryUpdate(instanceId, next, current))
            {
                return;
            }
        }
    }

    /// <summary>
    /// The CSS class defaults to "search-highlight"; ClearHighlightsAsync needs the same class to
    /// remove what this added.
    /// </summary>
    public async Task HighlightSearchTextAsync(string containerId, string searchQuery, string highlightClass = "search-highlight")
    {
        await VenusUtilsInvokeVoidAsync("highlightSearchText", containerId, searchQuery, highlightClass);
    }

    public async Task ClearHighlightsAsync(string containerId, string highlightClass = "search-highlight")
    {
        await VenusUtilsInvokeVoidAsync("clearHighlights", containerId, highlightClass);
    }

    public async Task KeyboardJSInvokeVoidAsync(string functionName, params object?[] parameters)
    {
        await InvokeModuleVoidAsync(GetLocation("keyboard.js"), $"keyboard.{functionName}", parameters);
    }

    public async Task<T> KeyboardJSInvokeAsync<T>(string functionName, params object?[] parameters)
    {
        return await InvokeModuleAsync<T>(GetLocation("keyboard.js"), $"keyboard.{functionName}", parameters);
    }

    /// <summary>
    /// The retry count and delay are passed to the DOM helper unchanged, and its reply arrives as
    /// the bool.
    /// </summary>
    public async Task<bool> WaitForElementAsync(string elementId, int maxRetries = 10, int delayMs = 100)
    {
        return await DomUtilsInvokeAsync<bool>("waitForElement", elementId, maxRetries, delayMs);
    }

    public async Task<double> GetElementWidthAsync(ElementReference elementRef)
    {
        return await DomUtilsInvokeAsync<double>("getElementWidth", elementRef);
    }

    public async Task<double> GetElementLeftByIdAsync(string elementId, double fallback)
    {
        return await DomUtilsInvokeAsync<double>("getElementLeftById", elementId, fallback);
    }

    public async Task<double> GetElementRightByIdAsync(string elementId, double fallback)
    {
        return await DomUtilsInvokeAsync<double>("getElementRightById", elementId, fallback);
    }


    /// <summary>
    /// Calls the editor module directly rather than through the per-instance queue, so this call is
    /// neither ordered with queued editor calls nor cancelled with them.
    /// </summary>
    public async Task<string> QuillExtensionsConvertDeltaToHtmlAsync(object delta)
    {
        return await InvokeModuleAsync<string>(
            GetLocation("venus-editor.js"),
            $"quillExtensions.convertDeltaToHtml",
            delta
        );
    }

    public async Task RenderMathPreviewAsync(string elementId, string? source)
    {
        // A null source is sent as an empty string.
        await InvokeModuleVoidAsync(GetLocation("venus-editor.js"), "renderMathPreview", elementId, source ?? string.Empty);
    }

    public async Task SplitterDragInvokeVoidAsync(string functionName, params object?[] parameters)
    {
        await InvokeModuleVoidAsync(GetLocation("splitterDrag.js"), $"SplitterDragModule.{functionName}", parameters);
    }

    public async Task TreeListDragDropInvokeVoidAsync(string functionName, params object?[] parameters)
    {
        await InvokeModuleVoidAsync(GetLocation("treeListDragDrop.js"), $"TreeListDragDropModule.{functionName}", parameters);
    }

    public async Task MediaControlsInvokeVoidAsync(string functionName, params object?[] parameters)
    {
        await InvokeModuleVoidAsync(GetLocation("mediaControls.js"), $"MediaControls.{functionName}", parameters);
    }

    public async Task<T> MediaControlsInvokeAsync<T>(string functionName, params object?[] parameters)
    {
        return await InvokeModuleAsync<T>(GetLocation("mediaControls.js"), $"MediaControls.{functionName}", parameters);
    }

    public async Task<double> GetImageBrightnessAsync(string imageUrl)
    {
        return await InvokeModuleAsync<double>(GetLocation("imageBrightness.js"), "ImageBrightness.getAverageBrightness", imageUrl);
    }

    /// <summary>
    /// Takes a brightness value, such as the one GetImageBrightnessAsync returns, and passes it to
    /// the same image module.
    /// </summary>
    public async Task<string> GetContrastingTextColorAsync(double brightness)
    {
        return await InvokeModuleAsync<string>(GetLocation("imageBrightness.js"), "ImageBrightness.getContrastingTextColor", brightness);
    }
}
