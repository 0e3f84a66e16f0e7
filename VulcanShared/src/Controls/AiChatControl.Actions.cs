using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Venus.Controls;
using Venus.Controls.Menu;
using WelreLio.Client.AI;
using WelreLio.Core;
using WelreLio.Core.AI;
using WelreLio.Core.AI.ModelRegistry;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Model;
using VulcanShared.Services;

namespace VulcanShared.Controls;

/// <summary>
/// The AI chat panel's user actions: input box, slash scripts, thought mentions, model and mode
/// menus, message actions (copy, edit, retry, branch) and the conversation history sidebar.
/// </summary>
public partial class AiChatControl
{
    private bool _showingConversationHistory;
    private bool _historyClosing;
    private bool _historyShowAllBrains;
    private string _historySearchQuery = "";
    private CancellationTokenSource? _historySearchCts;
    private bool _isLoadingConversations;
    private List<AiConversationInfo> _conversations = [];
    private bool _hasMoreConversations;
    private DotNetObjectReference<AiChatControl>? _selfReference;
    private AiConversationInfo? _menuTargetConversation;
    private Guid? _renamingConversationId;
    private string? _renameValue;
    private ElementReference _renameInputRef;
    private Guid? _confirmDeleteConversationId;
    private Popover _conversationMenuPopover;
    private List<MenuItem> _conversationMenuItems = [];

    private bool _showSlashMenu;
    private List<AiScript> _filteredScripts = [];
    private int _selectedScriptIndex;
    private bool _showMentionMenu;
    private string _mentionSearchText = "";
    private List<SearchResult> _mentionSearchResults = [];
    private int _selectedMentionIndex;
    private CancellationTokenSource? _mentionSearchCts;

    private static readonly Regex MentionQueryRegex = new(@"(?:^|\s)@([^\s@]*)$", RegexOptions.Compiled);

    #region Input

    private async Task OnContentEditableInput(ChangeEventArgs e)
    {
        State.UserInput = e.Value as string
            ?? await VulcanJS.AiChatUtilsInvokeAsync<string>("getContentEditableText", "ai-chat-input")
            ?? string.Empty;

        // "/" at the very start opens the script menu, filtered by what follows it.
        _showSlashMenu = State.UserInput.StartsWith('/') && !State.UserInput.Contains('\n');
        if (_showSlashMenu)
        {
            var filter = State.UserInput[1..].Trim();
            var config = await ClientInfo.GetAiScriptsConfigAsync();
            _filteredScripts = config.Scripts.Where(s => s.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
            // Kept in display order so keyboard selection matches the grouped menu.
            _filteredScripts = GetScriptsByCategory().SelectMany(g => g.Scripts).ToList();
            _selectedScriptIndex = 0;
        }

        var mention = MentionQueryRegex.Match(State.UserInput);
        _showMentionMenu = !_showSlashMenu && mention.Success;
        if (_showMentionMenu)
        {
            await SearchMentionsAsync(mention.Groups[1].Value);
        }
    }

    private async Task SearchMentionsAsync(string query)
    {
        _mentionSearchText = query;
        _selectedMentionIndex = 0;
        _mentionSearchCts?.Cancel();
        if (string.IsNullOrEmpty(query) || BrainContext == null)
        {
            _mentionSearchResults = [];
            return;
        }

        var cts = _mentionSearchCts = new CancellationTokenSource();
        try
        {
            var results = await Searcher.PerformSearchInCurrentBrainAsync(query, 8, BrainContext, _ => { }, cts);
            if (!cts.IsCancellationRequested)
            {
                _mentionSearchResults = results.SearchResults.Where(r => r.Source is Thought).ToList();
            }
        }
        catch (Exception ex)
        {
            logger.Debug(LogMessage.Create($"Thought mention search failed: {ex.Message}"));
        }
    }

    private async Task InsertThoughtMention(SearchResult result)
    {
        if (result.Source is not Thought thought)
        {
            return;
        }
        var mention = MentionQueryRegex.Match(State.UserInput);
        var prefix = mention.Success ? State.UserInput[..(mention.Groups[1].Index - 1)] : State.UserInput;
        State.UserInput = $"{prefix}[{thought.CleanedUpName}](brain://{GuidUtility.ToShortGuid(thought.Id)}) ";
        _showMentionMenu = false;
        _mentionSearchResults = [];
        await SetInputTextAsync(State.UserInput);
    }

    private async Task HandleKeyDown(KeyboardEventArgs e)
    {
        if (_showSlashMenu)
        {
            switch (e.Key)
            {
                case "ArrowDown":
                case "ArrowUp":
                    // The last index is the "create new script" entry.
                    _selectedScriptIndex = Math.Clamp(_selectedScriptIndex + (e.Key == "ArrowDown" ? 1 : -1), 0, _filteredScripts.Count);
                    await VulcanJS.AiChatUtilsInvokeVoidAsync("scrollIntoView", $"slash-menu-item-{_selectedScriptIndex}");
                    return;
                case "Enter":
                    if (_selectedScriptIndex < _filteredScripts.Count)
                    {
                        await ExecuteSlashScript(_filteredScripts[_selectedScriptIndex]);
                    }
                    else
                    {
                        await OpenCreateScriptDialogAsync();
                    }
                    return;
                case "Escape":
                    _showSlashMenu = false;
                    return;
            }
        }

        if (_showMentionMenu)
        {
            switch (e.Key)
            {
                case "ArrowDown":
                case "ArrowUp":
                    _selectedMentionIndex = Math.Clamp(_selectedMentionIndex + (e.Key == "ArrowDown" ? 1 : -1), 0, Math.Max(0, _mentionSearchResults.Count - 1));
                    await VulcanJS.AiChatUtilsInvokeVoidAsync("scrollIntoView", $"mention-menu-item-{_selectedMentionIndex}");
                    return;
                case "Enter":
                case "Tab":
                    if (_selectedMentionIndex < _mentionSearchResults.Count)
                    {
                        await InsertThoughtMention(_mentionSearchResults[_selectedMentionIndex]);
                    }
                    return;
                case "Escape":
                    _showMentionMenu = false;
                    return;
            }
        }

        // On phones Enter makes a new line; the send button sends.
        if (e.Key == "Enter" && !e.ShiftKey && !VenusSession.IsMobileUser)
        {
            await SendMessage();
        }
    }

    private async Task OnInputFocusAsync(FocusEventArgs e)
    {
        State.SetViewActive(true);
        if (VenusSession.IsMobileUser)
        {
            await VulcanJS.AiChatUtilsInvokeVoidAsync("scrollToBottom", CHAT_CONTAINER_ID);
        }
    }

    private async Task SetInputTextAsync(string text)
    {
        await VulcanJS.AiChatUtilsInvokeVoidAsync("setContentEditableText", "ai-chat-input", text);
        await VulcanJS.AiChatUtilsInvokeVoidAsync("autoResizeContentEditable", "ai-chat-input");
        await VulcanJS.AiChatUtilsInvokeVoidAsync("focusContentEditable", "ai-chat-input");
    }

    private async Task SetPromptFromWelcome(string prompt)
    {
        State.UserInput = prompt;
        await SetInputTextAsync(prompt);
    }

    private string GetInputBarClasses()
    {
        var position = !State.IsInputBarCentered ? "bottom-4"
            : _quotaDenied || AiUsageTracker.IsLimitReached ? "hidden" : "input-bar-centered";
        return $"input-bar-transition absolute left-0 right-0 mx-auto z-20 w-[90%] max-w-3xl px-3 py-2 flex flex-col gap-2 rounded-3xl border shadow-lg bg-vapp-elevated-1/70 {position}";
    }

    private static string GetMessageClasses(AiMessageRole role) => role switch
    {
        AiMessageRole.User => "user-message w-fit max-w-[85%] px-4 py-2 rounded-2xl bg-vapp-accent-primary text-vapp-text-on-accent",
        AiMessageRole.Assistant => "p-3 text-vapp-text-primary",
        _ => "p-3 text-sm text-vapp-text-primary/70"
    };

    #endregion

    #region Slash scripts

    private List<(ScriptCategory? Category, List<AiScript> Scripts)> GetScriptsByCategory()
    {
        var categories = ClientInfo.GetLoadedAiScriptsConfig().Categories;
        var groups = categories
            .Select(c => ((ScriptCategory?)c, _filteredScripts.Where(s => s.CategoryId == c.Id).ToList()))
            .Where(g => g.Item2.Count > 0)
            .ToList();
        var uncategorized = _filteredScripts.Where(s => s.CategoryId == null || categories.All(c => c.Id != s.CategoryId)).ToList();
        if (uncategorized.Count > 0)
        {
            groups.Add((null, uncategorized));
        }
        return groups;
    }

    /// <summary>A script without parameters runs at once; otherwise a card asks for its values first.</summary>
    private async Task ExecuteSlashScript(AiScript script)
    {
        _showSlashMenu = false;
        State.UserInput = string.Empty;
        await VulcanJS.AiChatUtilsInvokeVoidAsync("setContentEditableText", "ai-chat-input", "");

        if (script.Parameters.Count > 0)
        {
            CancelScriptParams();
            _displayMessages.Add(new AiChatDisplayMessage
            {
                Message = null!,
                DisplayContent =
                [
                    new ScriptParameterContentItem
                    {
                        Script = script,
                        Parameters = script.Parameters.Select(p => new ScriptParameterValue { Parameter = p, Value = p.DefaultValue }).ToList()
                    }
                ]
            });
            StateHasChanged();
            await VulcanJS.AiChatUtilsInvokeVoidAsync("scrollToBottom", CHAT_CONTAINER_ID);
            return;
        }

        await RunScriptAsync(script, null);
    }

    private async Task RunScriptAsync(AiScript script, Dictionary<string, string>? parameterValues)
    {
        var instructions = AiScriptHelper.BuildInstructionsFromBlocks(script.InstructionBlocks, BrainContext, parameterValues);
        if (string.IsNullOrWhiteSpace(instructions))
        {
            return;
        }
        var capabilities = State.SelectedModel?.Capabilities;
        if (script.WebSearchEnabled is { } webSearch && capabilities?.SupportsWebSearch == true)
        {
            State.WebSearchEnabled = webSearch;
        }
        if (script.ReasoningEffort is { } effort && capabilities?.SupportsReasoningLevel(effort) == true)
        {
            State.ReasoningEffort = effort;
        }
        await CreateMessageAsync(instructions);
    }

    private ScriptParameterContentItem? PendingScriptParameters =>
        _displayMessages.SelectMany(d => d.DisplayContent).OfType<ScriptParameterContentItem>().LastOrDefault();

    private ScriptParameterValue? FindScriptParameter(string itemId) =>
        PendingScriptParameters?.Parameters.FirstOrDefault(p => p.Parameter.Id == itemId);

    private void OnScriptParamSelectOption(string itemId, string optionId)
    {
        if (FindScriptParameter(itemId) is { } p)
        {
            p.Value = optionId;
            p.IsOtherSelected = false;
        }
    }

    private void OnScriptParamToggleOther(string itemId, bool selected)
    {
        if (FindScriptParameter(itemId) is { } p)
        {
            p.IsOtherSelected = selected;
        }
    }

    private void OnScriptParamSetOtherValue(string itemId, string value)
    {
        if (FindScriptParameter(itemId) is { } p)
        {
            p.OtherValue = value;
        }
    }

    private void OnScriptParamSetValue(string itemId, string value)
    {
        if (FindScriptParameter(itemId) is { } p)
        {
            p.Value = value;
        }
    }

    /// <summary>Runs the pending script once every required parameter has a value.</summary>
    private async Task SubmitScriptParamsAsync()
    {
        var item = PendingScriptParameters;
        if (item == null || item.Parameters.Any(p => p.Parameter.Required && string.IsNullOrWhiteSpace(p.EffectiveValue)))
        {
            return;
        }
        CancelScriptParams();
        await RunScriptAsync(item.Script, item.Parameters.ToDictionary(p => p.Parameter.Id, p => p.EffectiveValue ?? ""));
    }

    private void CancelScriptParams() =>
        _displayMessages.RemoveAll(d => d.Message == null && d.DisplayContent.OfType<ScriptParameterContentItem>().Any());

    private Task OpenCreateScriptDialogAsync()
    {
        _showSlashMenu = false;
        PageContainerLocator.Current?.ShowAiScriptsDialog();
        return Task.CompletedTask;
    }

    #endregion

    #region Model, permission and reasoning menus

    private void BuildMenus()
    {
        _modelSelectorMenuItems = AiModels.AllModels
            .Where(m => m.IsEnabled && !m.IsHidden)
            .Select(m => new MenuItem(m.DisplayName, "microchip", _ => SelectModelAsync(m)) { IsChecked = m.Id == State.SelectedModel?.Id })
            .ToList();

        var currentMode = ClientInfo.UserSettings.AiToolPermissionMode;
        _permissionModeMenuItems = new[] { AiToolPermissionManager.PermissionModes.AlwaysAllow, AiToolPermissionManager.PermissionModes.AskOnWrite, AiToolPermissionManager.PermissionModes.AskOnAll }
            .Select(mode => new MenuItem(GetPermissionModeDisplay(mode), GetPermissionModeIcon(mode), _ => SelectPermissionModeAsync(mode)) { IsChecked = mode == currentMode })
            .ToList();

        _reasoningMenuItems = (State.SelectedModel?.Capabilities.SupportedReasoningLevels ?? [])
            .Where(l => l != ReasoningEffortLevel.None)
            .Select(l => new MenuItem(l.ToString(), null, _ => SelectReasoningEffortAsync(l)) { IsChecked = l == State.ReasoningEffort })
            .ToList();
    }

    /// <summary>Switching models drops a reasoning level or web search the new model does not offer.</summary>
    private Task SelectModelAsync(AiModel model)
    {
        State.SelectedModel = model;
        if (!model.Capabilities.SupportsReasoningLevel(State.ReasoningEffort))
        {
            State.ReasoningEffort = model.Capabilities.DefaultReasoningLevel ?? ReasoningEffortLevel.None;
        }
        if (!model.Capabilities.SupportsWebSearch)
        {
            State.WebSearchEnabled = false;
        }
        _menuControl?.HideMenu();
        BuildMenus();
        StateHasChanged();
        return Task.CompletedTask;
    }

    private Task SelectPermissionModeAsync(string mode)
    {
        ClientInfo.SetUserSettingAndSave(UserSettingType.AiToolPermissionMode, mode);
        _permissionModeMenuControl?.HideMenu();
        BuildMenus();
        StateHasChanged();
        return Task.CompletedTask;
    }

    private Task SelectReasoningEffortAsync(ReasoningEffortLevel level)
    {
        State.ReasoningEffort = level;
        _reasoningMenuControl?.HideMenu();
        BuildMenus();
        StateHasChanged();
        return Task.CompletedTask;
    }

    private string GetSelectedModelDisplay() => State.SelectedModel?.DisplayName ?? AiModels.DefaultModel.DisplayName;

    private string GetPermissionModeDisplay(string mode) => mode switch
    {
        AiToolPermissionManager.PermissionModes.AlwaysAllow => Localizer["AiToolPermissions.AlwaysAllow"],
        AiToolPermissionManager.PermissionModes.AskOnWrite => Localizer["AiToolPermissions.AskOnWrite"],
        _ => Localizer["AiToolPermissions.AskOnAll"]
    };

    private static string GetPermissionModeIcon(string mode) => mode switch
    {
        AiToolPermissionManager.PermissionModes.AlwaysAllow => "lock-open",
        AiToolPermissionManager.PermissionModes.AskOnWrite => "pen-to-square",
        _ => "shield-halved"
    };

    private string GetSelectedPermissionModeDisplay() => GetPermissionModeDisplay(ClientInfo.UserSettings.AiToolPermissionMode);

    private string GetSelectedPermissionModeIcon() => GetPermissionModeIcon(ClientInfo.UserSettings.AiToolPermissionMode);

    private string GetSelectedReasoningEffortDisplay() => State.ReasoningEffort.ToString();

    private bool CanDisableReasoning() =>
        State.SelectedModel?.Capabilities.SupportedReasoningLevels.Contains(ReasoningEffortLevel.None) == true;

    /// <summary>Turns reasoning off, or back on at the model's default (else its first supported) level.</summary>
    private void ToggleReasoning()
    {
        var capabilities = State.SelectedModel?.Capabilities;
        if (State.ReasoningEffort != ReasoningEffortLevel.None || capabilities == null)
        {
            State.ReasoningEffort = ReasoningEffortLevel.None;
        }
        else
        {
            State.ReasoningEffort = capabilities.DefaultReasoningLevel is { } level && level != ReasoningEffortLevel.None
                ? level
                : capabilities.SupportedReasoningLevels.FirstOrDefault(l => l != ReasoningEffortLevel.None, ReasoningEffortLevel.Medium);
        }
        BuildMenus();
    }

    #endregion

    #region Display mode

    private void PopOutToDialog() => InteractionContext?.SetAiChatDisplayMode(AiChatDisplayMode.Dialog);

    private void DockToSidebar() => InteractionContext?.SetAiChatDisplayMode(AiChatDisplayMode.Sidebar);

    private void HideDialog() => InteractionContext?.RequestHideAiChat();

    #endregion

    #region Message actions

    /// <summary>Starts a new conversation; a running reply is stopped first.</summary>
    private async Task ClearChat()
    {
        _cancellationTokenSource?.Cancel();
        ClearAiUndoBannerState(dismissHistory: true);
        State.Clear();
        _streamingContentItems.Clear();
        _currentTextAccumulator.Clear();
        _showBranchBanner = false;
        _quotaDenied = false;
        _editingDisplayIndex = null;
        _welcomeScreenAnimationClass = "welcome-screen-fade-in";
        _allowPlaceholderRotation = true;
        _currentPlaceholder = _welcomePrompts.Count > 0 ? _welcomePrompts[0] : Localizer["AiChat.DefaultPlaceholder", 0];
        StateHasChanged();
        await VulcanJS.AiChatUtilsInvokeVoidAsync("setContentEditableText", "ai-chat-input", "");
    }

    /// <summary>Text of a message; loaded history may hold it as JSON (a string or content blocks).</summary>
    private static string GetMessageText(object? content) => content switch
    {
        string s => s,
        JsonElement { ValueKind: JsonValueKind.String } e => e.GetString() ?? "",
        JsonElement { ValueKind: JsonValueKind.Array } e => string.Concat(e.EnumerateArray()
            .Where(b => b.ValueKind == JsonValueKind.Object && b.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String)
            .Select(b => b.GetProperty("text").GetString())),
        _ => ""
    };

    private async Task CopyMessageToClipboard(AiChatDisplayMessage item, int displayIndex, bool isAssistant)
    {
        var text = isAssistant && item.DisplayContent.Count > 0
            ? string.Join("", item.DisplayContent.OfType<AiChatTextContentItem>().Select(t => t.Text))
            : GetMessageText(item.Message?.Content);
        await ClipboardService.SetTextAsync(text);
        _copiedDisplayIndex = displayIndex;
        StateHasChanged();
        await Task.Delay(2000);
        if (_copiedDisplayIndex == displayIndex)
        {
            _copiedDisplayIndex = null;
            StateHasChanged();
        }
    }

    private void BeginEditMessage(int displayIndex)
    {
        _editText = GetMessageText(_displayMessages[displayIndex].Message?.Content);
        _returnedFromEditIndex = null;
        _editingDisplayIndex = displayIndex;
    }

    private void CancelEditMessage()
    {
        _returnedFromEditIndex = _editingDisplayIndex;
        _editingDisplayIndex = null;
    }

    /// <summary>Drops the user turn at displayIndex and everything after it, in the display list and in the history.</summary>
    private void TruncateConversationAt(int displayIndex)
    {
        var start = _displayMessages[displayIndex].HistoryStartIndex;
        if (start >= 0 && start < State.ConversationHistory.Count)
        {
            State.ConversationHistory.RemoveRange(start, State.ConversationHistory.Count - start);
        }
        _displayMessages.RemoveRange(displayIndex, _displayMessages.Count - displayIndex);
        State.ProviderContinuationState = null;
        State.LastStopReason = null;
        State.ErrorMessage = string.Empty;
    }

    private async Task SubmitEditedMessage(int displayIndex)
    {
        var text = _editText.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        _editingDisplayIndex = null;
        TruncateConversationAt(displayIndex);
        await CreateMessageAsync(text);
    }

    /// <summary>Sends the user turn that led to this reply again, replacing the reply.</summary>
    private async Task Retry(int assistantMessageIndex)
    {
        var userIndex = _displayMessages.FindLastIndex(assistantMessageIndex, m => m.Message?.Role == AiMessageRole.User);
        if (userIndex < 0)
        {
            return;
        }
        var text = GetMessageText(_displayMessages[userIndex].Message.Content);
        TruncateConversationAt(userIndex);
        await CreateMessageAsync(text);
    }

    /// <summary>Continues in a new conversation holding everything up to and including this reply.</summary>
    private async Task BranchConversation(int displayIndex)
    {
        var end = _displayMessages[displayIndex].HistoryEndIndex;
        if (end < 0)
        {
            return;
        }
        if (end + 1 < State.ConversationHistory.Count)
        {
            State.ConversationHistory.RemoveRange(end + 1, State.ConversationHistory.Count - end - 1);
        }
        _displayMessages.RemoveRange(displayIndex + 1, _displayMessages.Count - displayIndex - 1);
        State.ConversationId = null;
        State.ProviderContinuationState = null;
        State.LastStopReason = null;
        _showBranchBanner = true;
        await SaveConversationAsync();
    }

    private static void ToggleToolExpansion(AiChatToolContentItem item) => item.IsExpanded = !item.IsExpanded;

    private static void ToggleWebSearchExpansion(AiChatWebSearchContentItem item) => item.IsExpanded = !item.IsExpanded;

    #endregion

    #region Conversation history

    /// <summary>Saves the whole history under the conversation's id (a new one on first save).</summary>
    private async Task SaveConversationAsync()
    {
        if (!ClientInfo.IsLoggedIn || BrainContext?.Brain == null || State.ConversationHistory.Count == 0)
        {
            return;
        }
        try
        {
            State.ConversationId ??= Guid.NewGuid();
            var connector = await ClientLogic.GetServerLogicConnectorAsync(ClientInfo.UserId);
            await connector.SaveAiConversationAsync(State.ConversationId.Value, BrainContext.Brain.Id, State.ConversationHistory, State.SelectedModel?.Id);
        }
        catch (Exception ex)
        {
            logger.Warn(LogMessage.Create($"Failed to save AI conversation: {ex.Message}"));
        }
    }

    private async Task ToggleConversationHistory()
    {
        if (_showingConversationHistory)
        {
            _historyClosing = true;
            StateHasChanged();
            await Task.Delay(200);
            _showingConversationHistory = false;
            _historyClosing = false;
            return;
        }
        _showingConversationHistory = true;
        await LoadConversationsAsync(reset: true);
    }

    private async Task LoadConversationsAsync(bool reset)
    {
        if (!ClientInfo.IsLoggedIn)
        {
            _conversations = [];
            _hasMoreConversations = false;
            return;
        }
        _isLoadingConversations = reset;
        StateHasChanged();
        try
        {
            var connector = await ClientLogic.GetServerLogicConnectorAsync(ClientInfo.UserId);
            var brainId = _historyShowAllBrains ? Guid.Empty : BrainContext?.Brain?.Id ?? Guid.Empty;
            var page = await connector.ListAiConversationsAsync(brainId, HISTORY_PAGE_SIZE, reset ? 0 : _conversations.Count,
                string.IsNullOrWhiteSpace(_historySearchQuery) ? null : _historySearchQuery.Trim()) ?? [];
            _conversations = reset ? page : [.. _conversations, .. page];
            _hasMoreConversations = page.Count == HISTORY_PAGE_SIZE;
        }
        catch (Exception ex)
        {
            logger.Warn(LogMessage.Create($"Failed to list AI conversations: {ex.Message}"));
            _hasMoreConversations = false;
        }
        finally
        {
            _isLoadingConversations = false;
        }
        StateHasChanged();

        // The sentinel at the end of the list asks for the next page when it scrolls into view.
        if (_hasMoreConversations)
        {
            _selfReference ??= DotNetObjectReference.Create(this);
            await VulcanJS.AiChatUtilsInvokeVoidAsync("observeSentinel", HISTORY_SIDEBAR_ID, HISTORY_SENTINEL_ID, _selfReference);
        }
    }

    [JSInvokable]
    public async Task LoadMoreConversationsAsync()
    {
        if (_hasMoreConversations && !_isLoadingConversations)
        {
            await LoadConversationsAsync(reset: false);
        }
    }

    private async Task SetHistoryBrainFilter(bool showAllBrains)
    {
        _historyShowAllBrains = showAllBrains;
        await LoadConversationsAsync(reset: true);
    }

    private async Task OnHistorySearchInput(ChangeEventArgs e)
    {
        _historySearchQuery = e.Value?.ToString() ?? "";
        _historySearchCts?.Cancel();
        var cts = _historySearchCts = new CancellationTokenSource();
        await Task.Delay(300);
        if (!cts.IsCancellationRequested)
        {
            await LoadConversationsAsync(reset: true);
        }
    }

    private async Task ClearHistorySearch()
    {
        _historySearchQuery = "";
        await LoadConversationsAsync(reset: true);
    }

    /// <summary>Today, yesterday, the last 30 days and older, newest first.</summary>
    private List<(string Label, List<AiConversationInfo> Conversations)> GetGroupedConversations()
    {
        var today = DateTime.Now.Date;
        return _conversations
            .OrderByDescending(c => c.UpdatedAt)
            .GroupBy(c => (today - c.UpdatedAt.ToLocalTime().Date).Days switch
            {
                <= 0 => Localizer["CardsView.Today"],
                1 => Localizer["CardsView.Yesterday"],
                <= 30 => Localizer["CardsView.Previous30Days"],
                _ => Localizer["AiChat.HistoryOlder"]
            })
            .Select(g => (g.Key, g.ToList()))
            .ToList();
    }

    /// <summary>Time of day for today, weekday within a week, else the date.</summary>
    private static string FormatRelativeTime(DateTime updatedAt)
    {
        var local = updatedAt.ToLocalTime();
        var days = (DateTime.Now.Date - local.Date).Days;
        return days <= 0 ? local.ToString("t") : days < 7 ? local.ToString("ddd") : local.ToString("MMM d");
    }

    /// <summary>Loads a saved conversation into the chat, rebuilding its bubbles from the history.</summary>
    private async Task SelectConversationAsync(AiConversationInfo conversation)
    {
        if (_isStreaming || _renamingConversationId == conversation.Id)
        {
            return;
        }
        if (State.ConversationId == conversation.Id)
        {
            await ToggleConversationHistory();
            return;
        }
        try
        {
            var connector = await ClientLogic.GetServerLogicConnectorAsync(ClientInfo.UserId);
            var messages = await connector.LoadAiConversationAsync(conversation.Id) ?? [];
            await ClearChat();
            State.ConversationId = conversation.Id;
            State.ConversationHistory = messages;
            if (conversation.LastModelId != null && AiModels.AllModels.FirstOrDefault(m => m.Id == conversation.LastModelId) is { } model)
            {
                State.SelectedModel = model;
            }
            for (var i = 0; i < messages.Count; i++)
            {
                var text = GetMessageText(messages[i].Content);
                if (string.IsNullOrWhiteSpace(text) || messages[i].Role is not (AiMessageRole.User or AiMessageRole.Assistant))
                {
                    continue;
                }
                _displayMessages.Add(new AiChatDisplayMessage
                {
                    Message = new AiMessage { Role = messages[i].Role, Content = text },
                    DisplayContent = messages[i].Role == AiMessageRole.Assistant ? [CreateTextContentItem(text)] : [],
                    HistoryStartIndex = i,
                    HistoryEndIndex = i
                });
            }
            State.IsInputBarCentered = false;
            State.IsWelcomeScreenHidden = true;
            _welcomeScreenAnimationClass = "welcome-screen-hidden";
            _allowPlaceholderRotation = false;
            _currentPlaceholder = Localizer["AiChat.DefaultPlaceholder", 0];
            BuildMenus();
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to load AI conversation {conversation.Id}: {ex.Message}"));
            State.ErrorMessage = ex.Message;
        }
        await ToggleConversationHistory();
        await VulcanJS.AiChatUtilsInvokeVoidAsync("scrollToBottom", CHAT_CONTAINER_ID);
    }

    private void ShowConversationMenu(MouseEventArgs e, AiConversationInfo conversation)
    {
        _menuTargetConversation = conversation;
        _conversationMenuItems =
        [
            new MenuItem(Localizer["Button.Rename"], "pen", OnConversationMenuItemClicked),
            new MenuItem(Localizer["Button.Delete"], "trash", OnConversationMenuItemClicked)
        ];
        _conversationMenuPopover?.Show(e.ClientX, e.ClientY);
    }

    private async Task OnConversationMenuItemClicked(string itemId)
    {
        var conversation = _menuTargetConversation;
        _conversationMenuPopover?.Hide();
        if (conversation == null)
        {
            return;
        }
        if (itemId == Localizer["Button.Rename"])
        {
            _renamingConversationId = conversation.Id;
            _renameValue = conversation.Title;
            StateHasChanged();
            await Task.Delay(50);
            await _renameInputRef.FocusAsync();
        }
        else if (itemId == Localizer["Button.Delete"])
        {
            _confirmDeleteConversationId = conversation.Id;
            StateHasChanged();
        }
    }

    private void OnConversationMenuVisibilityChanged(bool isVisible)
    {
        if (!isVisible)
        {
            _menuTargetConversation = null;
        }
    }

    private async Task HandleRenameKeyDown(KeyboardEventArgs e, AiConversationInfo conversation)
    {
        if (e.Key == "Enter")
        {
            await CommitRenameAsync(conversation);
        }
        else if (e.Key == "Escape")
        {
            _renamingConversationId = null;
        }
    }

    private async Task CommitRenameAsync(AiConversationInfo conversation)
    {
        if (_renamingConversationId != conversation.Id)
        {
            return;
        }
        _renamingConversationId = null;
        var title = _renameValue?.Trim();
        if (string.IsNullOrEmpty(title) || title == conversation.Title)
        {
            return;
        }
        conversation.Title = title;
        try
        {
            var connector = await ClientLogic.GetServerLogicConnectorAsync(ClientInfo.UserId);
            await connector.UpdateAiConversationTitleAsync(conversation.Id, title);
        }
        catch (Exception ex)
        {
            logger.Warn(LogMessage.Create($"Failed to rename AI conversation: {ex.Message}"));
        }
    }

    private async Task ConfirmDeleteConversationAsync(AiConversationInfo conversation)
    {
        _confirmDeleteConversationId = null;
        try
        {
            var connector = await ClientLogic.GetServerLogicConnectorAsync(ClientInfo.UserId);
            await connector.DeleteAiConversationAsync(conversation.Id);
            _conversations.Remove(conversation);
            if (State.ConversationId == conversation.Id)
            {
                await ClearChat();
            }
        }
        catch (Exception ex)
        {
            logger.Warn(LogMessage.Create($"Failed to delete AI conversation: {ex.Message}"));
        }
    }

    private void CancelDeleteConversation() => _confirmDeleteConversationId = null;

    #endregion
}
