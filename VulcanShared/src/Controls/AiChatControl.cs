using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Keza;
using Vulcan.Model;
using Venus;
using Venus.Controls;
using Venus.Controls.Menu;
using WelreLio.Client;
using WelreLio.Client.AI;
using WelreLio.Client.AI.Tooling;
using WelreLio.Client.Sync;
using WelreLio.Core;
using WelreLio.Core.AI;
using WelreLio.Core.AI.ModelRegistry;
using WelreLio.Core.AI.Models;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;
using WelreLio.Search;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Services;

namespace VulcanShared.Controls;

/// <summary>
/// The AI chat panel: services, parameters and the state the markup and the streaming loop share.
/// The chat's durable state lives in an <see cref="AiChatState"/> kept per brain and page instance,
/// so closing and reopening the panel keeps the conversation.
/// </summary>
public partial class AiChatControl
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.AiChatControl");

    private const string CHAT_CONTAINER_ID = "ai-chat-container";
    private const string HISTORY_SIDEBAR_ID = "ai-chat-history-sidebar";
    private const string HISTORY_SENTINEL_ID = "ai-chat-history-sentinel";
    private const int WELCOME_SCREEN_ANIMATION_DURATION = 400;
    private const int PLACEHOLDER_ANIMATION_DURATION = 300;
    private const int PLACEHOLDER_ROTATION_INTERVAL = 4000;
    private const int HISTORY_PAGE_SIZE = 30;

    [Parameter] public BrainContext BrainContext { get; set; }
    [Parameter] public AiChatDisplayMode DisplayMode { get; set; }
    [CascadingParameter] public IInteractionContext InteractionContext { get; set; }

    [Inject] private ILocalizer Localizer { get; set; }
    [Inject] private VulcanJS VulcanJS { get; set; }
    [Inject] private VulcanClientInfo ClientInfo { get; set; }
    [Inject] private VenusSession VenusSession { get; set; }
    [Inject] private VulcanConfiguration VC { get; set; }
    [Inject] private AiUsageTracker AiUsageTracker { get; set; }
    [Inject] private AiChatStateService AiChatStateService { get; set; }
    [Inject] private IAiAgent AiAgent { get; set; }
    [Inject] private BrainToolRegistry ToolRegistry { get; set; }
    [Inject] private AiToolPermissionManager PermissionManager { get; set; }
    [Inject] private MetaBrainManager MetaBrainManager { get; set; }
    [Inject] private IClientLogic ClientLogic { get; set; }
    [Inject] private ISearcher Searcher { get; set; }
    [Inject] private ImageRequestManager ImageRequestManager { get; set; }
    [Inject] private IClipboardService ClipboardService { get; set; }
    [Inject] private MotdService MotdService { get; set; }
    [Inject] private PageContainerLocator PageContainerLocator { get; set; }
    [Inject] private IServiceProvider DI { get; set; }

    private AiChatState State { get; set; } = new();
    private AutoSyncManager? _autoSyncManager;

    /// <summary>The display list is the state's, so it survives the component.</summary>
    private List<AiChatDisplayMessage> _displayMessages => State.DisplayMessages;
    private readonly List<AiChatContentItem> _streamingContentItems = [];
    private readonly StringBuilder _currentTextAccumulator = new();
    private readonly StringBuilder _currentReasoningText = new();
    private CancellationTokenSource? _cancellationTokenSource;
    private bool _isStreaming;
    private bool _isReasoning;
    private bool _isInterruption;
    private int _currentIteration;
    private bool _quotaDenied;
    private bool _isCheckingQuotaStatus;
    private bool _showBranchBanner;
    private bool _disposed;
    private bool _confirmationRememberChoice;
    private int? _copiedDisplayIndex;
    private int? _editingDisplayIndex;
    private int? _returnedFromEditIndex;
    private string _editText = "";
    private readonly Dictionary<Guid, string> _thoughtIconUrls = [];

    private string _welcomeScreenAnimationClass = "";
    private List<string> _welcomePrompts = [];
    private string _currentPlaceholder = "";
    private string _placeholderAnimationClass = "";
    private bool _allowPlaceholderRotation = true;
    private int _placeholderIndex;
    private Timer? _placeholderTimer;
    private List<MotdMessageInfo> _motdMessages = [];

    private ElementReference _inputDiv;
    private MenuControl _menuControl;
    private MenuControl _permissionModeMenuControl;
    private MenuControl _reasoningMenuControl;
    private List<MenuItem> _modelSelectorMenuItems = [];
    private List<MenuItem> _permissionModeMenuItems = [];
    private List<MenuItem> _reasoningMenuItems = [];

    private bool IsUserBlockedDenial => AiUsageTracker.CurrentStatus?.IsUserBlocked == true;

    /// <summary>A refusal counts as a quota limit when a usage window is used up and nothing else explains it.</summary>
    private bool IsQuotaLimitDenial => !IsUserBlockedDenial
        && AiUsageTracker.CurrentStatus is { IsGloballyDisabled: false } status
        && status.Windows?.Any(w => w.UsageFraction >= 1) == true;

    protected override async Task InitializeAsync()
    {
        _autoSyncManager = DI.GetService(typeof(AutoSyncManager)) as AutoSyncManager;
        AttachState(GetState());
        _welcomePrompts = Localizer.GetStringsByPrefix("AiChat.WelcomePrompt").OrderBy(kv => kv.Key).Select(kv => kv.Value[0]).ToList();
        _currentPlaceholder = State.IsInputBarCentered && _welcomePrompts.Count > 0 ? _welcomePrompts[0] : Localizer["AiChat.DefaultPlaceholder", 0];
        _allowPlaceholderRotation = State.IsInputBarCentered;
        if (State.IsWelcomeScreenHidden)
        {
            _welcomeScreenAnimationClass = "welcome-screen-hidden";
        }
        _placeholderTimer = new Timer(_ => InvokeAsync(RotatePlaceholderAsync), null, PLACEHOLDER_ROTATION_INTERVAL, PLACEHOLDER_ROTATION_INTERVAL);
        BuildMenus();

        if (ClientInfo.IsLoggedIn)
        {
            _motdMessages = await MotdService.FetchAndFilterAsync(MotdDestination.AiChat, ClientInfo.UserId) ?? [];
        }

        if (State.PendingScript != null)
        {
            OnPendingScriptSet(State, EventArgs.Empty);
        }
    }

    /// <summary>A different brain or page instance brings its own chat state.</summary>
    protected override void OnParametersSet()
    {
        var state = GetState();
        if (state != State)
        {
            DetachState();
            AttachState(state);
        }
    }

    private void AttachState(AiChatState state)
    {
        State = state;
        State.SetViewActive(true);
        State.PendingScriptSet += OnPendingScriptSet;
        State.StreamingStateChanged += OnStreamingStateChanged;
        _isStreaming = State.IsStreaming;
    }

    private void DetachState()
    {
        State.PendingScriptSet -= OnPendingScriptSet;
        State.StreamingStateChanged -= OnStreamingStateChanged;
        State.SetViewActive(false);
    }

    /// <summary>Keeps a re-created panel in step with a reply still streaming from the panel it replaced.</summary>
    private void OnStreamingStateChanged(object? sender, EventArgs e)
    {
        _isStreaming = State.IsStreaming;
        InvokeAsync(StateHasChanged);
    }

    /// <summary>State is keyed by brain and page instance; a chat without a page context shares the brain's own.</summary>
    private AiChatState GetState() =>
        AiChatStateService.GetOrCreateState(BrainContext?.Brain?.Id ?? Guid.Empty, InteractionContext?.InstanceId ?? Guid.Empty);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            if (!string.IsNullOrEmpty(State.UserInput))
            {
                await VulcanJS.AiChatUtilsInvokeVoidAsync("setContentEditableText", "ai-chat-input", State.UserInput);
            }
            await VulcanJS.AiChatUtilsInvokeVoidAsync("scrollToBottom", CHAT_CONTAINER_ID);
        }
    }

    /// <summary>A script set from elsewhere (a command or the scripts menu) is run here once and cleared.</summary>
    private void OnPendingScriptSet(object? sender, EventArgs e)
    {
        var script = State.PendingScript;
        if (script == null)
        {
            return;
        }
        State.PendingScript = null;
        InvokeAsync(() => ExecuteSlashScript(script)).EnableExceptionLogging("AiChatControl.OnPendingScriptSet");
    }

    /// <summary>Cycles the welcome prompts through the placeholder while the input bar is centered and empty.</summary>
    private async Task RotatePlaceholderAsync()
    {
        if (_disposed || !_allowPlaceholderRotation || _welcomePrompts.Count < 2 || !string.IsNullOrEmpty(State.UserInput))
        {
            return;
        }
        _placeholderAnimationClass = "placeholder-slide-out";
        StateHasChanged();
        await Task.Delay(PLACEHOLDER_ANIMATION_DURATION);
        if (!_allowPlaceholderRotation)
        {
            return;
        }
        _placeholderIndex = (_placeholderIndex + 1) % _welcomePrompts.Count;
        _currentPlaceholder = _welcomePrompts[_placeholderIndex];
        _placeholderAnimationClass = "placeholder-slide-in";
        StateHasChanged();
    }

    #region Streaming helpers

    /// <summary>Returns the text streamed since the last freeze and empties the accumulator.</summary>
    private string ConsumeCurrentAccumulator()
    {
        var text = _currentTextAccumulator.ToString();
        _currentTextAccumulator.Clear();
        return text;
    }

    private AiChatTextContentItem CreateTextContentItem(string text) =>
        new() { Text = text, Html = ConvertMarkdownToHtml(text) };

    private static string ConvertMarkdownToHtml(string markdown) =>
        string.IsNullOrEmpty(markdown) ? string.Empty : KezaUtilities.ConvertMarkdownToHTML(markdown, isForEditing: false);

    private static readonly Regex ThoughtLinkRegex = new(@"\[([^\]]+)\]\((brain://[^)\s]+)\)", RegexOptions.Compiled);

    /// <summary>
    /// Escapes a user message and turns its thought mentions ([name](brain://...)) into styled links,
    /// with the thought's icon when one was cached for it.
    /// </summary>
    private string ConvertThoughtLinksToHtml(string text)
    {
        var sb = new StringBuilder();
        var last = 0;
        foreach (Match m in ThoughtLinkRegex.Matches(text))
        {
            sb.Append(System.Net.WebUtility.HtmlEncode(text[last..m.Index]));
            var url = m.Groups[2].Value;
            var icon = TryGetThoughtId(url) is { } id && _thoughtIconUrls.TryGetValue(id, out var iconUrl)
                ? $"<img class=\"w-4 h-4 rounded-sm\" src=\"{System.Net.WebUtility.HtmlEncode(iconUrl)}\" />"
                : "";
            sb.Append($"<a class=\"thought-ref-link\" href=\"{System.Net.WebUtility.HtmlEncode(url)}\"><span class=\"thought-ref-display\">{icon}{System.Net.WebUtility.HtmlEncode(m.Groups[1].Value)}</span></a>");
            last = m.Index + m.Length;
        }
        sb.Append(System.Net.WebUtility.HtmlEncode(text[last..]));
        return sb.ToString();
    }

    /// <summary>The thought id is the last short guid of the link, before the optional readable name.</summary>
    private static Guid? TryGetThoughtId(string url)
    {
        foreach (var part in url["brain://".Length..].Split('/').Reverse())
        {
            try
            {
                return GuidUtility.ParseShortGuid(part);
            }
            catch (FormatException)
            {
            }
        }
        return null;
    }

    /// <summary>Looks up the icons of the thoughts a message mentions, so its bubble can show them.</summary>
    private async Task CacheThoughtIconsForMessage(string message)
    {
        foreach (Match m in ThoughtLinkRegex.Matches(message))
        {
            if (TryGetThoughtId(m.Groups[2].Value) is not { } id || _thoughtIconUrls.ContainsKey(id))
            {
                continue;
            }
            try
            {
                var thought = (await BrainContext.GetThoughtAsync(id))?.Thought;
                if (thought?.WillHaveIcon() == true)
                {
                    _thoughtIconUrls[id] = GetThoughtIconUrl(thought);
                }
            }
            catch (Exception ex)
            {
                logger.Debug(LogMessage.Create($"No icon for mentioned thought {id}: {ex.Message}"));
            }
        }
    }

    private string GetThoughtIconUrl(Thought thought)
    {
        var requestId = ImageRequestManager.GetImageRequestId(ClientInfo.ClientId, thought.IconImageRequest,
            InteractionContext?.BrainSettings?.BrainVisibility ?? BrainVisibility.Private);
        return $"{VC.ResourcePrefix}/image-request/{requestId}/{ImageRequestManager.SMALL_ICON_SIZE}";
    }

    /// <summary>
    /// Asked by the tool executor before a tool that needs permission runs: shows an inline card
    /// and waits for the user's answer (a stop counts as a denial).
    /// </summary>
    private async Task<bool> BuildConfirmationHandler(string toolName, JsonElement parameters)
    {
        var tool = ToolRegistry.GetTool(toolName);
        if (tool == null)
        {
            return false;
        }

        var item = new ToolConfirmationContentItem
        {
            Tool = tool,
            ToolDisplayName = tool.DisplayName,
            DetailsHtml = await tool.GetConfirmationDetailsHtmlAsync(parameters, BrainContext)
        };
        // The executor may call from off the render thread, so the list changes on it.
        await InvokeAsync(() =>
        {
            var pendingText = ConsumeCurrentAccumulator();
            if (!string.IsNullOrEmpty(pendingText))
            {
                _streamingContentItems.Add(CreateTextContentItem(pendingText));
            }
            _streamingContentItems.Add(item);
            State.SetAwaitingUserInput(true);
            StateHasChanged();
        });
        await VulcanJS.AiChatUtilsInvokeVoidAsync("scrollToBottom", CHAT_CONTAINER_ID);

        using var registration = _cancellationTokenSource?.Token.Register(() => item.Completion.TrySetResult(false));
        var allowed = await item.Completion.Task;
        State.SetAwaitingUserInput(false);
        return allowed;
    }

    private void HandleInlineConfirmation(ToolConfirmationContentItem item, ToolConfirmationResult result)
    {
        item.Result = result;
        item.IsResolved = true;
        if (result == ToolConfirmationResult.AllowAlways)
        {
            PermissionManager.AddToAllowlist(item.Tool);
        }
        else if (result == ToolConfirmationResult.DenyAlways)
        {
            PermissionManager.AddToBlocklist(item.Tool);
        }
        _confirmationRememberChoice = false;
        item.Completion.TrySetResult(result is ToolConfirmationResult.AllowOnce or ToolConfirmationResult.AllowAlways);
        StateHasChanged();
    }

    private static bool IsAllowed(ToolConfirmationResult result) =>
        result is ToolConfirmationResult.AllowOnce or ToolConfirmationResult.AllowAlways;

    private static string GetResolvedConfirmationClasses(ToolConfirmationResult result) =>
        IsAllowed(result) ? "bg-vapp-accent-primary/15 text-vapp-text-primary" : "bg-vapp-surface-2 text-vapp-text-primary/70";

    private static string GetResolvedConfirmationIcon(ToolConfirmationResult result) =>
        IsAllowed(result) ? "fa-check" : "fa-xmark";

    private string GetResolvedConfirmationText(ToolConfirmationContentItem item) => string.Format(item.Result switch
    {
        ToolConfirmationResult.AllowOnce => Localizer["AiChat.ToolAllowedOnce"],
        ToolConfirmationResult.AllowAlways => Localizer["AiChat.ToolAllowedAlways"],
        ToolConfirmationResult.DenyOnce => Localizer["AiChat.ToolDeniedOnce"],
        _ => Localizer["AiChat.ToolDeniedAlways"]
    }, item.ToolDisplayName);

    private static string GetCategoryBadgeClasses(ToolCategory category) => "ml-2 px-2 py-0.5 rounded-full text-xs font-medium " + category switch
    {
        ToolCategory.Read => "bg-vapp-accent-primary/15 text-vapp-accent-primary",
        ToolCategory.Write => "bg-vapp-accent-secondary/15 text-vapp-accent-secondary",
        ToolCategory.Delete => "bg-vapp-accent-danger/15 text-vapp-accent-danger",
        _ => "bg-vapp-surface-2 text-vapp-text-primary"
    };

    private string GetCategoryLabel(ToolCategory category) => category switch
    {
        ToolCategory.Read => Localizer["AiToolPermissions.CategoryRead"],
        ToolCategory.Write => Localizer["AiToolPermissions.CategoryWrite"],
        ToolCategory.Delete => Localizer["AiToolPermissions.CategoryDelete"],
        _ => Localizer["AiToolPermissions.CategoryUnknown"]
    };

    private string GetCategoryDescription(ToolCategory category) => category switch
    {
        ToolCategory.Read => Localizer["AiChat.CategoryReadDescription"],
        ToolCategory.Write => Localizer["AiChat.CategoryWriteDescription"],
        _ => Localizer["AiChat.CategoryDeleteDescription"]
    };

    /// <summary>Permission failures from the brain read as access problems rather than errors.</summary>
    private static bool IsPermissionError(string message) =>
        message.Contains("permission", StringComparison.OrdinalIgnoreCase)
        || message.Contains("UnauthorizedAccess", StringComparison.OrdinalIgnoreCase)
        || message.Contains("access denied", StringComparison.OrdinalIgnoreCase);

    private void StopStreaming()
    {
        _isInterruption = false;
        _cancellationTokenSource?.Cancel();
    }

    private Task SendMessage() => CreateMessageAsync();

    private async Task ContinueFromLastIteration()
    {
        State.LastStopReason = null;
        await CreateMessageAsync("Continue", isContinuation: true);
    }

    #endregion

    #region AI undo

    /// <summary>
    /// Counts the undo steps the AI added since the snapshot taken before it ran, for the brain
    /// and the meta brain, and shows the undo banner. Auto-sync stays paused while undo is offered.
    /// </summary>
    private async Task CaptureAiUndoSegmentAsync(string reason)
    {
        try
        {
            var undoStack = await BrainContext.GetUndoRedoStackAsync();
            var steps = (undoStack?.UndoItems?.Count ?? 0) - State.PreAiUndoStackSize;
            State.ActualUndoSteps = Math.Max(0, steps);

            if (State.MetaBrainId != Guid.Empty && State.MetaBrainPreAiUndoStackSize >= 0)
            {
                using var metaBrainContext = await MetaBrainManager.GetMetaBrainContextAsync(BrainContext.Brain.UserId);
                var metaStack = metaBrainContext == null ? null : await metaBrainContext.GetUndoRedoStackAsync();
                State.MetaBrainActualUndoSteps = Math.Max(0, (metaStack?.UndoItems?.Count ?? 0) - State.MetaBrainPreAiUndoStackSize);
                State.MetaBrainAiUndoActionCount = State.MetaBrainActualUndoSteps;
            }

            State.AiUndoActionCount = State.ActualUndoSteps + State.MetaBrainActualUndoSteps;
            State.AiChangesUndone = false;
            State.IsAiUndoCurrentlyAvailable = true;
            State.AiUndoUnavailableMessage = null;
            logger.Debug(LogMessage.Create($"Captured AI undo segment {reason}: {State.ActualUndoSteps} brain steps, {State.MetaBrainActualUndoSteps} meta brain steps"));
        }
        catch (Exception ex)
        {
            logger.Warn(LogMessage.Create($"Failed to capture AI undo segment {reason}: {ex.Message}"));
            State.AiUndoActionCount = 0;
        }
        finally
        {
            State.AiExecutedWriteTools = false;
        }

        if (State.AiUndoActionCount <= 0)
        {
            ResumeAutoSyncIfPaused();
        }
    }

    private void ResumeAutoSyncIfPaused()
    {
        if (BrainContext != null)
        {
            _autoSyncManager?.ResumeAutoSyncForBrain(BrainContext.BrainId);
        }
        if (State.MetaBrainId != Guid.Empty)
        {
            _autoSyncManager?.ResumeAutoSyncForBrain(State.MetaBrainId);
        }
    }

    /// <summary>Drops the undo banner; with dismissHistory the recorded steps are forgotten too and sync resumes.</summary>
    private void ClearAiUndoBannerState(bool dismissHistory)
    {
        State.AiUndoActionCount = 0;
        State.AiChangesUndone = false;
        State.IsAiUndoCurrentlyAvailable = true;
        State.AiUndoUnavailableMessage = null;
        if (dismissHistory)
        {
            State.ActualUndoSteps = 0;
            State.MetaBrainActualUndoSteps = 0;
            State.MetaBrainAiUndoActionCount = 0;
            State.AiExecutedWriteTools = false;
            ResumeAutoSyncIfPaused();
        }
    }

    private void DismissAiUndoBanner()
    {
        ClearAiUndoBannerState(dismissHistory: true);
        StateHasChanged();
    }

    private Task UndoAiChanges() => ShiftAiChangesAsync(undo: true);

    private Task RedoAiChanges() => ShiftAiChangesAsync(undo: false);

    private async Task ShiftAiChangesAsync(bool undo)
    {
        try
        {
            var sign = undo ? -1 : 1;
            if (State.ActualUndoSteps > 0)
            {
                await BrainContext.UndoRedoShiftAsync(sign * State.ActualUndoSteps);
            }
            if (State.MetaBrainActualUndoSteps > 0)
            {
                using var metaBrainContext = await MetaBrainManager.GetMetaBrainContextAsync(BrainContext.Brain.UserId);
                if (metaBrainContext != null)
                {
                    await metaBrainContext.UndoRedoShiftAsync(sign * State.MetaBrainActualUndoSteps);
                }
            }
            State.AiChangesUndone = undo;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to {(undo ? "undo" : "redo")} AI changes: {ex.Message}"));
            State.IsAiUndoCurrentlyAvailable = false;
            State.AiUndoUnavailableMessage = ex.Message;
        }
        StateHasChanged();
    }

    #endregion

    #region Quota

    private async Task CheckQuotaStatusAsync()
    {
        _isCheckingQuotaStatus = true;
        StateHasChanged();
        try
        {
            var connector = await ClientLogic.GetServerLogicConnectorAsync(ClientInfo.UserId);
            var status = connector == null ? null : (await connector.CheckAiQuotaAsync())?.Item;
            if (status != null)
            {
                AiUsageTracker.UpdateFromStatus(status);
                _quotaDenied = !status.Allowed;
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to check AI quota status: {ex.Message}"));
        }
        finally
        {
            _isCheckingQuotaStatus = false;
            StateHasChanged();
        }
    }

    /// <summary>Time left until a quota window resets, e.g. "2d 3h", "4h 10m" or "12m"; null when unknown or past.</summary>
    private static string? FormatResetTime(DateTime? resetsAt)
    {
        if (resetsAt is not { } at)
        {
            return null;
        }
        var left = at.ToUniversalTime() - DateTime.UtcNow;
        if (left <= TimeSpan.Zero)
        {
            return null;
        }
        if (left.TotalDays >= 1)
        {
            return $"{(int)left.TotalDays}d {left.Hours}h";
        }
        return left.TotalHours >= 1 ? $"{(int)left.TotalHours}h {left.Minutes}m" : $"{Math.Max(1, left.Minutes)}m";
    }

    private void OpenUpgradePage() => PageContainerLocator.Current?.ShowPurchaseDialog();

    private async Task DismissMotdMessageAsync(string messageId)
    {
        await MotdService.DismissAsync(messageId, _motdMessages);
        _motdMessages = _motdMessages.Where(m => m.Id != messageId).ToList();
        StateHasChanged();
    }

    #endregion

    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        DetachState();
        _selfReference?.Dispose();
        if (_placeholderTimer != null)
        {
            await _placeholderTimer.DisposeAsync();
        }
    }
}
