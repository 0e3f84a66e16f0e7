/*
 * Sends one chat turn to the AI agent and turns the agent's streamed events into chat bubbles,
 * tool groups and web search items on screen. CreateMessageAsync takes its text from the argument
 * or the input box, cancels any stream already running, resets the per-turn buffers and records
 * undo-stack sizes for the brain and the meta brain. It then hands an AgentContext to the agent
 * and handles each event by type. Text deltas build up in an accumulator that is flushed into a
 * text item whenever a tool, a web search or completion arrives, so items keep their stream order.
 * A completed turn replaces the conversation history with the agent's version, while a canceled
 * turn appends the partial exchange itself. The finally block clears the streaming flags, disposes
 * the token source, may resume auto-sync and refocuses the input.
 */
using Microsoft.AspNetCore.Components;
using System.Text.Json;
using HtmlAgilityPack;
using WelreLio.Client.AI;
using WelreLio.Core.AI;
using WelreLio.Core.AI.Models;
using WelreLio.Sys.Logging;
using VulcanShared.Services;
using Venus;
using ModelRegistry = WelreLio.Core.AI.ModelRegistry;
using ContentItem = VulcanShared.Services.AiChatContentItem;
using TextContentItem = VulcanShared.Services.AiChatTextContentItem;
using ToolContentItem = VulcanShared.Services.AiChatToolContentItem;
using WebSearchContentItem = VulcanShared.Services.AiChatWebSearchContentItem;
using WebSearchCitation = VulcanShared.Services.AiChatWebSearchCitation;
using WebSearchStatus = VulcanShared.Services.AiChatWebSearchStatus;
using MessageDisplayItem = VulcanShared.Services.AiChatDisplayMessage;

namespace VulcanShared.Controls;

public partial class AiChatControl : VenusComponentBase, IAsyncDisposable
{
    #region Events
    /// <summary>
    /// Runs one full turn. A null or whitespace userMessage falls back to the trimmed
    /// State.UserInput, while a message passed in is used untrimmed. isContinuation skips the user
    /// bubble and the welcome-screen transition, so the agent is called without a new visible user
    /// message.
    /// </summary>
    private async Task CreateMessageAsync(string? userMessage = null, bool isContinuation = false)
    {
        if (string.IsNullOrWhiteSpace(userMessage))
        {
            if (string.IsNullOrWhiteSpace(State.UserInput))
            {
                // With no argument and an empty or whitespace input box the method returns before
                // touching any state, so nothing is cleared or rendered.
                return;
            }
            userMessage = State.UserInput.Trim();
        }

        // The quota flag is reset on every attempt and set again only in the
        // AiQuotaExceededException handler, so an earlier denial does not outlive a new send.
        _quotaDenied = false;

        // When a stream is already running, _isInterruption is set before cancelling so that the
        // earlier call's cancellation handler labels its partial text "interrupted" instead of
        // "canceled".
        if (_isStreaming)
        {
            logger.Info(LogMessage.Create("User interrupted streaming with new message"));
            _isInterruption = true;
            _cancellationTokenSource?.Cancel();

            var waitStartTime = DateTime.UtcNow;
            const int maxWaitMs = 2000;
            // Polls every 50 ms for up to 2000 ms, which is about 40 checks, waiting for the
            // earlier call's finally block to clear _isStreaming.
            while (_isStreaming && (DateTime.UtcNow - waitStartTime).TotalMilliseconds < maxWaitMs)
            {
                await Task.Delay(50);
            }

            // If the earlier call has still not finished, the flags are forced off here so this
            // call can proceed and set them again for its own stream.
            if (_isStreaming)
            {
                logger.Warn(LogMessage.Create("Streaming cancellation timed out, proceeding with new message anyway"));
                _isStreaming = false;
                State.SetStreaming(false);
            }
        }

        // The input is cleared in two places, the bound State value and the contenteditable
        // element's text through the JS helper.
        State.UserInput = string.Empty;
        await VulcanJS.AiChatUtilsInvokeVoidAsync("setContentEditableText", "ai-chat-input", "");
        State.ErrorMessage = string.Empty;
        _showBranchBanner = false;
        _isStreaming = true;
        State.SetStreaming(true);
        // Per-turn buffers are reset here: the streamed content items, the unflushed text, the
        // iteration counter and the AI undo banner state (with dismissHistory: true).
        _streamingContentItems.Clear();
        _currentTextAccumulator.Clear();
        _currentIteration = 0;
        ClearAiUndoBannerState(dismissHistory: true);
        StateHasChanged();

        await VulcanJS.AiChatUtilsInvokeVoidAsync("resetAutoScroll", CHAT_CONTAINER_ID);

        // Runs only for the first message of a fresh conversation while the input bar is still
        // centered. It fades out the welcome screen, moves the bar and waits for the animation
        // duration before resetting the placeholder and resizing the input. Every other path waits
        // only 10 ms before resizing.
        if (_displayMessages.Count == 0 && !isContinuation && State.IsInputBarCentered)
        {
            if (!State.IsWelcomeScreenHidden)
            {
                _welcomeScreenAnimationClass = "welcome-screen-fade-out";
                State.IsWelcomeScreenHidden = true;
                StateHasChanged();
            }

            _allowPlaceholderRotation = false;
            State.IsInputBarCentered = false;
            StateHasChanged();
            await Task.Delay(WELCOME_SCREEN_ANIMATION_DURATION);
            _currentPlaceholder = Localizer["AiChat.DefaultPlaceholder", 0];
            await VulcanJS.AiChatUtilsInvokeVoidAsync("autoResizeContentEditable", "ai-chat-input");
        }
        else
        {
            await Task.Delay(10);
            await VulcanJS.AiChatUtilsInvokeVoidAsync("autoResizeContentEditable", "ai-chat-input");
        }

        if (!isContinuation)
        {
            // The user bubble is added only for new messages. Both history indices are set to the
            // history length at send time, so with 4 messages already in history, start and end
            // are both 4.
            await CacheThoughtIconsForMessage(userMessage);
            _displayMessages.Add(new MessageDisplayItem
            {
                Message = new AiMessage
                {
                    Role = AiMessageRole.User,
                    Content = userMessage
                },
                HistoryStartIndex = State.ConversationHistory.Count,
                HistoryEndIndex = State.ConversationHistory.Count
            });
        }

        // A fresh token source is made for each call. It is what an interrupting call cancels, and
        // the finally block disposes it and sets it back to null.
        _cancellationTokenSource = new CancellationTokenSource();

        try
        {
            logger.Info(LogMessage.Create($"Sending streaming message to AI agent: {userMessage}"));

            try
            {
                // Records how many undo items exist before the agent runs. The value -1 marks a
                // failed snapshot, and the >= 0 checks after completion and after cancellation
                // then skip AI undo capture. Auto-sync for the brain is paused here and resumed
                // later through ResumeAutoSyncIfPaused or the undo capture path.
                var undoStack = await BrainContext.GetUndoRedoStackAsync();
                State.PreAiUndoStackSize = undoStack?.UndoItems?.Count ?? 0;
                _autoSyncManager?.PauseAutoSyncForBrain(BrainContext.BrainId);
                logger.Debug(LogMessage.Create($"Pre-AI undo stack size: {State.PreAiUndoStackSize}"));
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Failed to snapshot undo stack: {ex.Message}"));
                State.PreAiUndoStackSize = -1;
            }

            try
            {
                // The meta brain is found through welrelio's UserId. Guid.Empty means there is
                // none, so it is skipped and its snapshot fields are left as they are.
                var metaBrainId = BrainContext.Brain?.UserId ?? Guid.Empty;
                if (metaBrainId != Guid.Empty)
                {
                    // The meta brain context is disposed when this if block ends, after its id,
                    // undo count and auto-sync pause have been recorded in State.
                    using var metaBrainContext = await MetaBrainManager.GetMetaBrainContextAsync(metaBrainId);
                    if (metaBrainContext != null)
                    {
                        State.MetaBrainId = metaBrainContext.BrainId;
                        var metaUndoStack = await metaBrainContext.GetUndoRedoStackAsync();
                        State.MetaBrainPreAiUndoStackSize = metaUndoStack?.UndoItems?.Count ?? 0;
                        _autoSyncManager?.PauseAutoSyncForBrain(State.MetaBrainId);
                        logger.Debug(LogMessage.Create($"Pre-AI Meta Brain undo stack size: {State.MetaBrainPreAiUndoStackSize}"));
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Failed to snapshot Meta Brain undo stack: {ex.Message}"));
                State.MetaBrainPreAiUndoStackSize = -1;
            }

            await VulcanJS.AiChatUtilsInvokeVoidAsync("enableAutoScroll", CHAT_CONTAINER_ID);

            // The agent receives a copy of the conversation history. Model options fall back to
            // the registry default when no model is selected; in that case Temperature is 1.0 and
            // MaxTokens is null.
            var agentContext = new AgentContext
            {
                BrainContext = BrainContext,
                MessageHistory = new List<AiMessage>(State.ConversationHistory),
                ProviderContinuationState = State.ProviderContinuationState,
                ModelOptions = new AiModelOptions
                {
                    Model = State.SelectedModel ?? ModelRegistry.AiModels.DefaultModel,
                    ModelId = State.SelectedModel?.Id ?? ModelRegistry.AiModels.DefaultModel.Id,
                    Temperature = State.SelectedModel?.Capabilities.DefaultTemperature ?? 1.0,
                    MaxTokens = State.SelectedModel?.Capabilities.MaxOutputTokens,
                    ReasoningEffort = State.ReasoningEffort,
                    EnableWebSearch = State.WebSearchEnabled
                },
                ConfirmationHandler = BuildConfirmationHandler,
                TimeZoneOffsetInMinutes = VenusSession.TimeZoneOffsetInMinutes
            };

            // Each event is matched by its type in the branches below, and an event that matches
            // none of them is ignored. Most branches re-render through
            // InvokeAsync(StateHasChanged) and then scroll the chat container to the bottom.
            await foreach (var evt in AiAgent.SendMessageStreamingAsync(userMessage, agentContext, _cancellationTokenSource.Token))
            {
                if (evt is AgentIterationStartEvent iterStart)
                {
                    // The iteration number and the maximum come from the agent. The maximum is
                    // kept in State so later UI can refer to it.
                    _currentIteration = iterStart.IterationNumber;
                    State.LastMaxIterations = iterStart.MaxIterations;
                    logger.Debug(LogMessage.Create($"Agent iteration {_currentIteration} started"));
                    await InvokeAsync(StateHasChanged);
                    await VulcanJS.AiChatUtilsInvokeVoidAsync("scrollToBottom", CHAT_CONTAINER_ID);
                }
                else if (evt is AgentReasoningStartEvent)
                {
                    // A new reasoning phase empties the reasoning buffer, so only the text of the
                    // latest reasoning block is kept.
                    _isReasoning = true;
                    _currentReasoningText.Clear();
                    logger.Debug(LogMessage.Create("Model started reasoning"));
                    await InvokeAsync(StateHasChanged);
                    await VulcanJS.AiChatUtilsInvokeVoidAsync("scrollToBottom", CHAT_CONTAINER_ID);
                }
                else if (evt is AgentReasoningDeltaEvent reasoningDelta)
                {
                    _currentReasoningText.Append(reasoningDelta.ReasoningDelta);
                    logger.Debug(LogMessage.Create($"Reasoning delta: {reasoningDelta.ReasoningDelta?.Length ?? 0} chars"));
                    await InvokeAsync(StateHasChanged);
                    await VulcanJS.AiChatUtilsInvokeVoidAsync("scrollToBottom", CHAT_CONTAINER_ID);
                }
                else if (evt is AgentReasoningCompleteEvent)
                {
                    _isReasoning = false;
                    // The finished reasoning text is copied into State. _isReasoning going false
                    // ends the live reasoning display.
                    State.LastCompletedReasoningText = _currentReasoningText.ToString();
                    logger.Debug(LogMessage.Create($"Reasoning complete, total length: {State.LastCompletedReasoningText.Length}"));
                    await InvokeAsync(StateHasChanged);
                    await VulcanJS.AiChatUtilsInvokeVoidAsync("scrollToBottom", CHAT_CONTAINER_ID);
                }
                else if (evt is AgentTextDeltaEvent textDelta)
                {
                    // Text deltas are only appended to the accumulator. They become a text content
                    // item when a tool preparing, web search start or completion event flushes
                    // them.
                    _currentTextAccumulator.Append(textDelta.TextDelta);
                    await InvokeAsync(StateHasChanged);
                    await VulcanJS.AiChatUtilsInvokeVoidAsync("scrollToBottom", CHAT_CONTAINER_ID);
                }
                else if (evt is AgentToolPreparingEvent toolPreparing)
                {
                    // Pending text is flushed before the tool item is added, so a text item always
                    // comes before the tool item it preceded in the stream.
                    var accumulated = ConsumeCurrentAccumulator();
                    if (!string.IsNullOrEmpty(accumulated))
                    {
                        _streamingContentItems.Add(CreateTextContentItem(accumulated));
                    }

                    var lastItem = _streamingContentItems.LastOrDefault();
                    // Consecutive calls to the same tool merge into one group while the last item
                    // is that tool's group and is still incomplete. For example, three calls in a
                    // row give one item with TotalCount 3, while a text item between them starts a
                    // new group.
                    if (lastItem is ToolContentItem lastToolGroup &&
                        lastToolGroup.ToolName == toolPreparing.ToolName &&
                        !lastToolGroup.IsComplete)
                    {
                        lastToolGroup.ToolCallIds.Add(toolPreparing.ToolCallId);
                        lastToolGroup.TotalCount++;
                        logger.Debug(LogMessage.Create($"Tool preparing (grouped): {toolPreparing.ToolName}, total count: {lastToolGroup.TotalCount}"));
                    }
                    else
                    {
                        var tool = ToolRegistry.GetTool(toolPreparing.ToolName);
                        _streamingContentItems.Add(new ToolContentItem
                        {
                            ToolCallIds = [toolPreparing.ToolCallId],
                            ToolName = toolPreparing.ToolName,
                            InProgressLabel = toolPreparing.InProgressLabel,
                            InProgressLabelPlural = toolPreparing.InProgressLabelPlural,
                            CompletedLabel = toolPreparing.CompletedLabel,
                            CompletedLabelPlural = toolPreparing.CompletedLabelPlural,
                            FailedLabel = toolPreparing.FailedLabel,
                            FailedLabelPlural = toolPreparing.FailedLabelPlural,
                            BlockedLabel = toolPreparing.BlockedLabel,
                            BlockedLabelPlural = toolPreparing.BlockedLabelPlural,
                            FaIcon = toolPreparing.FaIcon,
                            SupportsSummaries = toolPreparing.SupportsSummaries,
                            Tool = tool,
                            TotalCount = 1,
                            CompletedCount = 0,
                            IsComplete = false
                        });
                        logger.Debug(LogMessage.Create($"Tool preparing (new group): {toolPreparing.ToolName}"));
                    }
                    await InvokeAsync(StateHasChanged);
                    await VulcanJS.AiChatUtilsInvokeVoidAsync("scrollToBottom", CHAT_CONTAINER_ID);
                }
                else if (evt is AgentToolExecutionStartEvent toolStart)
                {
                    // If no incomplete group exists for this tool, for example because no
                    // preparing event came first, a minimal group with only the in-progress label
                    // is added. Otherwise the existing group is left unchanged.
                    var existingPreparingItem = _streamingContentItems
                        .OfType<ToolContentItem>()
                        .FirstOrDefault(t => t.ToolName == toolStart.ToolName && !t.IsComplete);

                    if (existingPreparingItem == null)
                    {
                        _streamingContentItems.Add(new ToolContentItem
                        {
                            ToolCallIds = [toolStart.ToolCallId],
                            ToolName = toolStart.ToolName,
                            InProgressLabel = toolStart.InProgressLabel,
                            TotalCount = 1,
                            CompletedCount = 0,
                            IsComplete = false
                        });
                    }

                    logger.Debug(LogMessage.Create($"Tool execution started: {toolStart.ToolName}"));
                    await InvokeAsync(StateHasChanged);
                    await VulcanJS.AiChatUtilsInvokeVoidAsync("scrollToBottom", CHAT_CONTAINER_ID);
                }
                else if (evt is AgentToolExecutionCompleteEvent toolComplete)
                {
                    // A completion is matched by tool name to the first incomplete group, not by
                    // ToolCallId. Each completion adds one to CompletedCount, and the success,
                    // blocked and label values of the latest completion overwrite the group's
                    // values.
                    var toolItem = _streamingContentItems
                        .OfType<ToolContentItem>()
                        .FirstOrDefault(t => t.ToolName == toolComplete.ToolName && !t.IsComplete);

                    if (toolItem != null)
                    {
                        toolItem.CompletedCount++;
                        toolItem.IsSuccess = toolComplete.IsSuccess;
                        toolItem.WasBlocked = toolComplete.WasBlocked;
                        toolItem.CompletedLabel = toolComplete.CompletedLabel;

                        if (toolComplete.ResultData != null)
                        {
                            toolItem.ResultDataList.Add(toolComplete.ResultData);

                            // Result data is also stored in State under the tool call id, with one
                            // list per id, and the list is created on first use.
                            if (!State.ToolResultData.ContainsKey(toolComplete.ToolCallId))
                            {
                                State.ToolResultData[toolComplete.ToolCallId] = new List<object>();
                            }
                            State.ToolResultData[toolComplete.ToolCallId].Add(toolComplete.ResultData);
                        }

                        // Only a successful, unblocked Write or Delete tool marks the turn as
                        // having edited data. This flag is what later triggers capture of an AI
                        // undo segment.
                        if (toolComplete.IsSuccess && !toolComplete.WasBlocked)
                        {
                            var completedTool = ToolRegistry.GetTool(toolComplete.ToolName);
                            if (completedTool != null &&
                                (completedTool.Category == ToolCategory.Write ||
                                 completedTool.Category == ToolCategory.Delete))
                            {
                                State.AiExecutedWriteTools = true;
                            }
                        }

                        // A group closes once every counted call has completed. A group with
                        // TotalCount 3 needs three completion events, and after that a new call to
                        // the same tool opens a new group.
                        if (toolItem.CompletedCount >= toolItem.TotalCount)
                        {
                            toolItem.IsComplete = true;
                        }
                    }

                    logger.Debug(LogMessage.Create($"Tool execution complete: {toolComplete.ToolName}, Success: {toolComplete.IsSuccess}, Count: {toolItem?.CompletedCount}/{toolItem?.TotalCount}"));
                    await InvokeAsync(StateHasChanged);
                    await VulcanJS.AiChatUtilsInvokeVoidAsync("scrollToBottom", CHAT_CONTAINER_ID);
                }
                else if (evt is AgentWebSearchStartEvent webSearchStart)
                {
                    // Pending text is flushed first so the web search item appears after the text
                    // that came before it.
                    var currentText = ConsumeCurrentAccumulator();
                    if (!string.IsNullOrEmpty(currentText))
                    {
                        _streamingContentItems.Add(CreateTextContentItem(currentText));
                    }

                    _streamingContentItems.Add(new WebSearchContentItem
                    {
                        ItemId = webSearchStart.ItemId,
                        Status = WebSearchStatus.InProgress,
                        IsComplete = false
                    });

                    logger.Debug(LogMessage.Create($"Web search started: {webSearchStart.ItemId}"));
                    await InvokeAsync(StateHasChanged);
                    await VulcanJS.AiChatUtilsInvokeVoidAsync("scrollToBottom", CHAT_CONTAINER_ID);
                }
                else if (evt is AgentWebSearchSearchingEvent webSearchSearching)
                {
                    // Status updates look up the item by ItemId. An unknown id changes nothing,
                    // but the component still re-renders.
                    var searchItem = _streamingContentItems
                        .OfType<WebSearchContentItem>()
                        .FirstOrDefault(w => w.ItemId == webSearchSearching.ItemId);

                    if (searchItem != null)
                    {
                        searchItem.Status = WebSearchStatus.Searching;
                    }

                    logger.Debug(LogMessage.Create($"Web search searching: {webSearchSearching.ItemId}"));
                    await InvokeAsync(StateHasChanged);
                }
                else if (evt is AgentWebSearchCompleteEvent webSearchComplete)
                {
                    var searchItem = _streamingContentItems
                        .OfType<WebSearchContentItem>()
                        .FirstOrDefault(w => w.ItemId == webSearchComplete.ItemId);

                    if (searchItem != null)
                    {
                        searchItem.Status = WebSearchStatus.Complete;
                        searchItem.IsComplete = true;
                        searchItem.IsSuccess = webSearchComplete.IsSuccess;
                    }

                    logger.Debug(LogMessage.Create($"Web search complete: {webSearchComplete.ItemId}, Success: {webSearchComplete.IsSuccess}"));
                    await InvokeAsync(StateHasChanged);
                }
                else if (evt is AgentCitationEvent citation)
                {
                    // Each citation is added to every web search item in the current stream that
                    // does not already hold that URL, so duplicates are filtered by URL only.
                    foreach (var searchItem in _streamingContentItems.OfType<WebSearchContentItem>())
                    {
                        if (!searchItem.Citations.Any(c => c.Url == citation.Url))
                        {
                            searchItem.Citations.Add(new WebSearchCitation
                            {
                                Url = citation.Url,
                                Title = citation.Title
                            });
                        }
                    }

                    logger.Debug(LogMessage.Create($"Citation received: {citation.Title} - {citation.Url}"));
                    await InvokeAsync(StateHasChanged);
                }
                else if (evt is AgentCompleteEvent complete)
                {
                    // Final text is flushed, then all text items are joined to form the assistant
                    // message. The display list is a copy, so clearing _streamingContentItems
                    // afterwards does not empty the saved bubble.
                    var finalContent = ConsumeCurrentAccumulator();
                    if (!string.IsNullOrEmpty(finalContent))
                    {
                        _streamingContentItems.Add(CreateTextContentItem(finalContent));
                    }

                    var totalTextContent = string.Join("", _streamingContentItems.OfType<TextContentItem>().Select(t => t.Text));
                    logger.Debug(LogMessage.Create($"Building final message. Content length: {totalTextContent?.Length ?? 0}, StreamingItems count: {_streamingContentItems.Count}"));

                    var contentItemsToSave = new List<ContentItem>(_streamingContentItems);

                    // When the joined text is empty or whitespace, no assistant bubble is added,
                    // and any tool or web search items are dropped when the stream list is
                    // cleared.
                    if (!string.IsNullOrWhiteSpace(totalTextContent))
                    {
                        _displayMessages.Add(new MessageDisplayItem
                        {
                            Message = new AiMessage
                            {
                                Role = AiMessageRole.Assistant,
                                Content = totalTextContent
                            },
                            DisplayContent = contentItemsToSave
                        });
                        logger.Debug(LogMessage.Create($"Added assistant message to history. Total messages: {_displayMessages.Count}"));
                        await VulcanJS.AiChatUtilsInvokeVoidAsync("scrollToBottom", CHAT_CONTAINER_ID);
                    }
                    else
                    {
                        logger.Warn(LogMessage.Create("Final content is empty or whitespace, not adding assistant message"));
                    }

                    _streamingContentItems.Clear();

                    if (complete.UpdatedHistory != null)
                    {
                        // The agent's updated history replaces State's history, and its
                        // continuation state is stored for the next call.
                        State.ConversationHistory = new List<AiMessage>(complete.UpdatedHistory);
                        State.ProviderContinuationState = complete.ProviderContinuationState;
                        logger.Debug(LogMessage.Create($"Updated full conversation history. Total messages: {State.ConversationHistory.Count}"));
                        SaveConversationAsync();

                        if (_displayMessages.Count > 0)
                        {
                            var lastDisplay = _displayMessages[_displayMessages.Count - 1];
                            // Fills the history range of a new assistant bubble, where a negative
                            // start means the indices are not set yet. The loop finds the last
                            // user message and takes everything after it. With 6 messages and the
                            // user message at index 3, the range is 4 to 5. If there is no user
                            // message, start stays 0.
                            if (lastDisplay.Message?.Role == AiMessageRole.Assistant && lastDisplay.HistoryStartIndex < 0)
                            {
                                var endIdx = State.ConversationHistory.Count - 1;
                                var startIdx = 0;
                                for (int k = endIdx; k >= 0; k--)
                                {
                                    if (State.ConversationHistory[k].Role == AiMessageRole.User)
                                    {
                                        startIdx = k + 1;
                                        break;
                                    }
                                }
                                lastDisplay.HistoryStartIndex = startIdx;
                                lastDisplay.HistoryEndIndex = endIdx;
                            }
                        }
                    }

                    State.LastStopReason = complete.StopReason;
                    State.LastCompletionMessage = complete.CompletionMessage;
                    State.LastMaxIterations = complete.MaxIterations;

                    // When the agent stopped at its iteration limit and sent a completion message,
                    // that message is shown as an extra assistant bubble.
                    if (complete.StopReason == "max_iterations" && !string.IsNullOrEmpty(complete.CompletionMessage))
                    {
                        _displayMessages.Add(new MessageDisplayItem
                        {
                            Message = new AiMessage
                            {
                                Role = AiMessageRole.Assistant,
                                Content = complete.CompletionMessage
                            },
                            DisplayContent = [CreateTextContentItem(complete.CompletionMessage)]
                        });
                        logger.Info(LogMessage.Create("Max iterations reached - displayed completion message to user"));
                        await VulcanJS.AiChatUtilsInvokeVoidAsync("scrollToBottom", CHAT_CONTAINER_ID);
                    }

                    // Any stop reason containing "Incomplete", compared case-insensitively, shows
                    // a fixed truncation notice. The notice also replaces the agent's completion
                    // message in State.
                    if (complete.StopReason != null && complete.StopReason.Contains("Incomplete", StringComparison.OrdinalIgnoreCase))
                    {
                        var truncationMessage = "The response was cut short due to output length limits. You can click Continue below to pick up where it left off.";
                        State.LastCompletionMessage = truncationMessage;
                        _displayMessages.Add(new MessageDisplayItem
                        {
                            Message = new AiMessage
                            {
                                Role = AiMessageRole.Assistant,
                                Content = truncationMessage
                            },
                            DisplayContent = [CreateTextContentItem(truncationMessage)]
                        });
                        logger.Info(LogMessage.Create($"Response truncated (StopReason: {complete.StopReason}) - displayed truncation message to user"));
                        await VulcanJS.AiChatUtilsInvokeVoidAsync("scrollToBottom", CHAT_CONTAINER_ID);
                    }

                    logger.Info(LogMessage.Create($"Streaming complete. Iterations: {complete.TotalIterations}, Input Tokens: {complete.TotalUsage.InputTokens}, Output Tokens: {complete.TotalUsage.OutputTokens}, Total Tokens: {complete.TotalUsage.TotalTokens}, StopReason: {complete.StopReason}"));

                    // Quota windows reported with the completion refresh the usage tracker.
                    if (complete.QuotaWindows != null)
                    {
                        AiUsageTracker.UpdateFromQuotaWindows(complete.QuotaWindows);
                    }

                    // An AI undo segment is captured only when a write or delete tool succeeded
                    // and the undo snapshot succeeded. Otherwise auto-sync is resumed straight
                    // away.
                    if (State.AiExecutedWriteTools && State.PreAiUndoStackSize >= 0)
                    {
                        await CaptureAiUndoSegmentAsync("after completion");
                    }
                    else
                    {
                        ResumeAutoSyncIfPaused();
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // No updated history arrives on cancellation. The partial text, made of the existing
            // text items plus the unflushed accumulator, is therefore saved here. The bubble
            // carries a " [interrupted]" or " [canceled]" suffix, while the text added to history
            // does not.
            var isInterrupt = _isInterruption;
            var stopReason = isInterrupt ? "interrupted" : "canceled";
            logger.Info(LogMessage.Create($"Streaming {stopReason} by user"));

            var currentTextContent = string.Join("", _streamingContentItems.OfType<TextContentItem>().Select(t => t.Text));
            var contentItemsToSave = new List<ContentItem>(_streamingContentItems);

            var remainingText = ConsumeCurrentAccumulator();
            if (!string.IsNullOrEmpty(remainingText))
            {
                currentTextContent += remainingText;
                contentItemsToSave.Add(CreateTextContentItem(remainingText));
            }

            if (!string.IsNullOrEmpty(currentTextContent))
            {
                _displayMessages.Add(new MessageDisplayItem
                {
                    Message = new AiMessage
                    {
                        Role = AiMessageRole.Assistant,
                        Content = $"{currentTextContent} [{stopReason}]"
                    },
                    DisplayContent = contentItemsToSave
                });

                // The user and assistant messages are appended as a pair, so the history stays in
                // alternating order even though the agent never returned them.
                State.ConversationHistory.Add(new AiMessage
                {
                    Role = AiMessageRole.User,
                    Content = userMessage
                });

                State.ConversationHistory.Add(new AiMessage
                {
                    Role = AiMessageRole.Assistant,
                    Content = currentTextContent
                });

                logger.Info(LogMessage.Create($"Preserved partial response in conversation history. Length: {currentTextContent.Length} chars"));

                // The same undo rule as on completion applies, so data edited before the cancel
                // can still be captured as an AI undo segment.
                if (State.AiExecutedWriteTools && State.PreAiUndoStackSize >= 0)
                {
                    await CaptureAiUndoSegmentAsync("after cancellation");
                }
                else
                {
                    ResumeAutoSyncIfPaused();
                }

                await InvokeAsync(StateHasChanged);
            }

            // When no text was streamed, nothing is saved and any tool items are dropped. In
            // either case the interruption flag is reset for the next turn.
            _streamingContentItems.Clear();
            _isInterruption = false;
        }
        catch (AiQuotaExceededException quotaEx)
        {
            // A quota denial passes its details to the usage tracker and sets _quotaDenied for the
            // UI. The user bubble already added stays in place.
            logger.Info(LogMessage.Create($"AI quota exceeded: {quotaEx.DenialReason}"));
            AiUsageTracker.SetQuotaDenied(
                quotaEx.DenialReason,
                quotaEx.QuotaWindows,
                quotaEx.IsGloballyDisabled,
                quotaEx.IsUserBlocked,
                quotaEx.BlockExpiry);
            _quotaDenied = true;
        }
        catch (Exception ex)
        {
            // Any other error is logged in full and shown to the user as the exception type name
            // followed by its message.
            logger.Error(LogMessage.Create($"Error during streaming: {ex.Message}\n\n{ex}"));
            State.ErrorMessage = $"{ex.GetType().Name}: {ex.Message}";
        }
        finally
        {
            // Runs on every exit path: streaming and awaiting-input flags are cleared, and the
            // response is marked as awaiting attention.
            _isStreaming = false;
            State.SetStreaming(false);
            State.SetAwaitingUserInput(false);
            State.MarkResponseAwaitingAttention();

            // Auto-sync is resumed here only when no AI undo actions are recorded. When some are,
            // it is left paused at this point.
            if (State.AiUndoActionCount <= 0)
            {
                ResumeAutoSyncIfPaused();
            }

            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;

            logger.Debug(LogMessage.Create($"Finally block: Setting _isStreaming = false. Total messages in history: {_displayMessages.Count}"));
            await InvokeAsync(StateHasChanged);
            await VulcanJS.AiChatUtilsInvokeVoidAsync("scrollToBottom", CHAT_CONTAINER_ID);

            // The input is refocused only if the component is still live and the user is not on
            // mobile. A JSException from the focus call is swallowed so the finally block still
            // completes.
            if (!_disposed)
            {
                try
                {
                    if (!VenusSession.IsMobileUser)
                    {
                        await VulcanJS.AiChatUtilsInvokeVoidAsync("focusContentEditable", "ai-chat-input");
                    }
                }
                catch (Microsoft.JSInterop.JSException)
                {
                }
            }
        }
    }
    #endregion Events
}
