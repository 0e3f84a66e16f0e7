/*
 * Renders a floating bottom toolbar of user-chosen buttons, lets the user add, reorder and remove
 * them, and stores the chosen order as JSON in user settings. Each ToolbarButton pairs one of the
 * static ToolbarButtonType entries with this component, so rendering and clicks call back into the
 * bar's public action methods. Script reached through VulcanJS drives reorder mode and calls the
 * JSInvokable methods with button indexes, and the order is saved when reorder mode exits or the
 * toolbar is reset. The bar also tracks sync state for the shown brain, using the sync
 * orchestrator's events, a per-brain data-changed subscription and a 30-second poll, and it tracks
 * a per-brain AI chat state. Together these draw the badges on the Sync and AiChat buttons.
 * Subscriptions are made in OnInitialized and OnParametersSet, and Dispose removes them.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Maui.Devices;
using WelreLio.Client;
using WelreLio.Client.Sync;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using VulcanShared.Commands;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Controls.Toolbars;

/// <summary>
/// Implements IDisposable because it attaches handlers to services that outlive it, holds a
/// DotNetObjectReference and runs a timer, and all of these are released in Dispose when Blazor
/// removes the component.
/// </summary>
public class UserActionBar : ComponentBase, IDisposable
{
    /// <summary>
    /// Classes shared by every toolbar button. BuildRenderTree appends exactly one of the three
    /// background strings below. Selected wins over disabled, and disabled wins over default.
    /// </summary>
    private const string BtnBase = "flex flex-shrink-0 items-center justify-center h-8 w-8 text-vapp-text-primary rounded-full border border-vapp-text-primary/10 transition ease-in-out duration-150";
    private const string BtnDefaultBg = "bg-vapp-elevated-2 dark:bg-vapp-text-primary/10";
    /// <summary>
    /// Besides dimming, pointer-events-none keeps taps from reaching the element. BuildRenderTree
    /// applies this to the Home button while the home thought is already active.
    /// </summary>
    private const string BtnDisabledBg = "bg-vapp-elevated-2 opacity-40 pointer-events-none";
    private const string BtnSelectedBg = "bg-vapp-accent-primary !text-vapp-text-on-accent";

    [CascadingParameter]
    public IInteractionContext? InteractionContext { get; set; }

    [Parameter]
    public bool IsEditingMobile { get; set; }

    [Parameter]
    public BrainContext? BrainContext { get; set; }

    [Inject]
    private AiChatStateService AiChatStateService { get; set; } = default!;

    [Inject]
    private CoreConfiguration CoreConfiguration { get; set; } = default!;

    [Inject]
    private IServiceProvider DI { get; set; } = default!;

    [Inject]
    private ILocalizer Localizer { get; set; } = default!;

    [Inject]
    private ICoreAppActions CoreAppActions { get; set; } = default!;

    [Inject]
    private PageContainerLocator PageContainerLocator { get; set; } = default!;

    [Inject]
    private VulcanCommandManager VulcanCommandManager { get; set; } = default!;

    [Inject]
    private VulcanInteractionManager InteractionManager { get; set; } = default!;

    [Inject]
    private BackendPlatformInfo BackendPlatformInfo { get; set; } = default!;

    [Inject]
    private VulcanJS VulcanJS { get; set; } = default!;

    [Inject]
    private VulcanClientInfo ClientInfo { get; set; } = default!;

    /// <summary>
    /// True only when a brain context exists and its active thought is the brain's home thought.
    /// The Home button uses it twice: to pick the disabled style, and to turn its click into a
    /// no-op.
    /// </summary>
    private bool IsHomeThoughtActive
        => BrainContext != null && BrainContext.ActiveThought.Id == BrainContext.Brain.HomeThoughtId;

    /// <summary>
    /// Persisted shape is only the ordered button ids. Icons, actions and removability are
    /// re-resolved from ToolbarButtonType.AllTypes on every load, so they are never read back from
    /// settings.
    /// </summary>
    private record ToolbarState(string[] ButtonIds);

    /// <summary>
    /// Display order of the bar. Script and click handlers refer to buttons by position in this
    /// list, so the data-button-index values in the DOM must match this order after each render.
    /// </summary>
    private List<ToolbarButton> CurrentButtons { get; set; } = new();

    private bool IsReorderMode { get; set; } = false;
    private bool IsShowingAddMenu { get; set; } = false;
    private bool IsShowingNavModeMenu { get; set; } = false;

    /// <summary>
    /// Add lists types not yet on the bar so the user can append them. Execute runs the chosen type
    /// once without adding it. Both modes share one popup.
    /// </summary>
    private MenuMode CurrentMenuMode { get; set; } = MenuMode.Add;

    private UserSettings _userSettings;

    /// <summary>
    /// Handed to script in the first OnAfterRenderAsync so script can call the JSInvokable methods.
    /// It must exist before the first render, and Dispose releases it.
    /// </summary>
    private DotNetObjectReference<UserActionBar> objRef;

    /// <summary>
    /// Resolved optionally in InitializeSyncServices. All of these stay null when
    /// BackendPlatformInfo.IsVulcan is true or resolution throws, and every member that reads them
    /// checks for null first.
    /// </summary>
    private IClientSyncOrchestrator? _syncOrchestrator;
    private IRecentSyncsInfo? _recentSyncsInfo;
    private AutoSyncManager? _autoSyncManager;
    private IClientLogic? _clientLogic;
    private EventBus? _eventBus;

    /// <summary>
    /// Each flag reads false while no chat state is attached, so no chat badge is drawn until
    /// UpdateAiChatStateSubscription has bound a state for a brain and an instance.
    /// </summary>
    private bool IsAiChatStreaming => _aiChatState?.IsStreaming ?? false;
    private bool HasUnreadAiChatResponse => _aiChatState?.HasUnreadResponse ?? false;
    private bool IsAiChatAwaitingUserInput => _aiChatState?.IsAwaitingUserInput ?? false;
    private bool ShowAiChatAttentionBadge => IsAiChatAwaitingUserInput || HasUnreadAiChatResponse;
    private AiChatState? _aiChatState;
    /// <summary>
    /// Brain and instance ids the current _aiChatState was fetched for. Comparing against them lets
    /// repeated parameter sets skip rebinding.
    /// </summary>
    private Guid? _aiChatStateBrainId;
    private Guid? _aiChatStateInstanceId;

    /// <summary>
    /// Unknown means no transient phase, so the Sync icon falls back to the brain's own status.
    /// OnJobStatusChanged shows JustSynced and Failed for about 3 seconds before returning to
    /// Unknown.
    /// </summary>
    private enum SyncState { Unknown, Syncing, JustSynced, Failed }
    private SyncState _syncState = SyncState.Unknown;
    private bool _hasLocalChanges;
    private bool _hasRemoteChanges;
    /// <summary>
    /// Stays false until a pre-sync status call completes for the shown brain. It keeps the status
    /// dot hidden so that reset flags are not shown as "no pending changes".
    /// </summary>
    private bool _pendingChangesChecked;
    /// <summary>
    /// Brain id seen on the previous OnParametersSet. A mismatch, including a change to or from
    /// null, resets every sync flag.
    /// </summary>
    private Guid? _lastSyncBrainId;
    /// <summary>
    /// Brain whose DataChanged events this bar receives. It is kept so that the unsubscribe call
    /// can use the same id as the subscribe call.
    /// </summary>
    private Guid? _subscribedBrainId;
    private System.Timers.Timer? _syncStatusTimer;
    /// <summary>
    /// Set first thing in Dispose. Timer ticks, delayed job-status continuations and event handlers
    /// that run afterwards check it before writing state or checking again.
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// Poll period in milliseconds. At 30000, a change on either side shows on the dot within about
    /// 30 seconds even when no event arrives.
    /// </summary>
    private const int SYNC_STATUS_CHECK_INTERVAL_MS = 30000;

    private ExtendedBrainInfo? SyncBrain => BrainContext?.Brain;
    /// <summary>
    /// Guid.Empty stands in when no brain is shown, so handlers comparing an event's brain id
    /// against it do not match a real brain.
    /// </summary>
    private Guid SyncBrainId => SyncBrain?.Id ?? Guid.Empty;

    /// <summary>
    /// A sync waiting in PendingSyncs counts as well as one in ActiveSyncs. While either holds this
    /// brain, Sync ignores taps, the spinner shows, and both the dot and the pause badge are
    /// hidden.
    /// </summary>
    private bool IsCurrentBrainSyncing
        => SyncBrain != null &&
           _recentSyncsInfo != null &&
           (_recentSyncsInfo.ActiveSyncs.Any(s => s.BrainId == SyncBrainId) ||
            _recentSyncsInfo.PendingSyncs.Any(s => s.BrainId == SyncBrainId));

    private bool HasPendingChanges => _hasLocalChanges || _hasRemoteChanges;

    /// <summary>
    /// All four conditions must hold. For example, during the 3-second JustSynced window _syncState
    /// is not Unknown, so the check icon shows without a dot.
    /// </summary>
    private bool ShowSyncStatusDot =>
        _pendingChangesChecked &&
        SyncBrain?.BrainStatus == BrainStatus.Synced &&
        !IsCurrentBrainSyncing &&
        _syncState == SyncState.Unknown;

    /// <summary>
    /// The first class is used when neither side reports changes, and the second when local, remote
    /// or both have changes pending.
    /// </summary>
    private string SyncStatusDotColor =>
        !HasPendingChanges
            ? "bg-[#2ba807]"
            : "bg-[#e59400]";

    /// <summary>
    /// Auto sync counts as enabled when the client logic holds an access context for this brain.
    /// The pause query is asked only in that case.
    /// </summary>
    private bool IsAutoSyncEnabled =>
        SyncBrain != null &&
        _clientLogic != null &&
        _clientLogic.AutoSyncAccessContexts.Any(a => a.BrainId == SyncBrainId);

    private bool IsAutoSyncPaused =>
        IsAutoSyncEnabled &&
        _autoSyncManager != null &&
        _autoSyncManager.IsAutoSyncPausedForBrain(SyncBrainId);

    /// <summary>
    /// Builds the markup by hand. Sequence numbers are constants tied to each call site, and
    /// Blazor's diff uses them to match frames between renders, so the loop reuses the same numbers
    /// for every button and each new call needs an unused number. Output order is: the bar, then
    /// the reorder backdrop, the add or more-actions popup and the nav-mode popup when each is
    /// active, then a style block that is always emitted.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // In reorder mode the bar's z-index rises above the reorder backdrop's z-index of 15 from
        // the style block. The buttons stay reachable for dragging, while a tap anywhere else
        // lands on the backdrop.
        builder.AddAttribute(1, "class",
            "fixed inset-x-0 mx-auto w-max max-w-[calc(100vw-10px)] " + (IsReorderMode ? "z-20" : "z-10") +
            " bg-vapp-surface-translucent backdrop-blur-lg rounded-full border border-vapp-text-primary/15");
        // Lifts the bar by half the safe-area inset. The value comes from the CSS variable when
        // set, then from env(), and 0px otherwise.
        builder.AddAttribute(2, "style", "bottom: calc(0.5rem + var(--safe-area-inset-bottom, env(safe-area-inset-bottom, 0px)) / 2)");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "id", "bottom-toolbar-section");
        // The reorder-mode class makes the style block's wiggle animation run on every element
        // carrying data-button-index inside this section.
        builder.AddAttribute(5, "class", "overflow-x-auto overflow-y-visible p-2 flex items-center gap-2 " + (IsReorderMode ? "reorder-mode" : ""));

        for (var i = 0; i < CurrentButtons.Count; i++)
        {
            var button = CurrentButtons[i];
            // Copies the loop counter so each onclick lambda captures its own value. Capturing i
            // would give every handler the final count.
            var index = i;
            var isMoreActions = button.Type == ToolbarButtonType.MoreActions;
            var isSync = button.Type == ToolbarButtonType.Sync;
            var isAiChat = button.Type == ToolbarButtonType.AiChat;
            // Only Home can be disabled, and only while the home thought is active. A selected
            // button still gets the selected style, because the class choice tests IsSelected
            // first.
            var isDisabled = button.Type == ToolbarButtonType.Home && IsHomeThoughtActive;

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "id", "user-toolbar-button-" + button.Id);
            builder.AddAttribute(8, "data-testid", "toolbar-button-" + button.Id);
            builder.AddAttribute(9, "class", BtnBase + " " + (button.IsSelected ? BtnSelectedBg : isDisabled ? BtnDisabledBg : BtnDefaultBg));
            // Clicks are routed by position, not by button object, which is why HandleButtonClick
            // checks the index against the current count.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleButtonClick(index)));
            builder.AddAttribute(11, "data-button-index", index);
            // Blazor omits an attribute whose value is null, so only the More Actions element
            // carries data-plus-button.
            builder.AddAttribute(12, "data-plus-button", isMoreActions ? "true" : null);
            // Relative positioning anchors the absolutely placed remove button and the sync and
            // chat badges to this button.
            builder.AddAttribute(13, "style", IsReorderMode || isSync || isAiChat ? "position: relative;" : "");

            builder.OpenElement(14, "i");
            // In reorder mode More Actions shows a plus, matching HandleButtonClick, which opens
            // the add menu for it. Other buttons use IconClass, which Sync and NavMode compute on
            // every render.
            builder.AddAttribute(15, "class", (isMoreActions && IsReorderMode ? "fa-solid fa-fw fa-plus" : button.IconClass) + " text-center");
            builder.CloseElement();

            if (isSync && !IsReorderMode)
            {
                // The pause badge outranks the status dot, but only when no sync for this brain is
                // running or queued. While one is, neither is drawn, because ShowSyncStatusDot
                // also requires no sync.
                if (IsAutoSyncPaused && !IsCurrentBrainSyncing)
                {
                    builder.AddMarkupContent(16, "<span class=\"absolute top-0 right-0 w-5 h-5 rounded-full bg-[#e65100] border border-vapp-border flex items-center justify-center pointer-events-none\" style=\"animation: pulse-subtle 2s ease-in-out infinite\"><i class=\"fa-solid fa-pause text-white leading-none\" style=\"font-size: 8px;\"></i></span>");
                }
                else if (ShowSyncStatusDot)
                {
                    builder.OpenElement(17, "span");
                    builder.AddAttribute(18, "class", "absolute top-0 right-0.5 w-2.5 h-2.5 rounded-full border border-vapp-border pointer-events-none " + SyncStatusDotColor);
                    builder.CloseElement();
                }
            }

            if (isAiChat && !IsReorderMode)
            {
                // At most one chat badge is shown. Awaiting input or an unread response outranks
                // the streaming spinner.
                if (ShowAiChatAttentionBadge)
                {
                    builder.AddMarkupContent(19, "<span class=\"absolute -top-1 -right-1 w-4 h-4 rounded-full bg-[#2ba807] border border-vapp-border flex items-center justify-center pointer-events-none ai-chat-attention-ring\"><i class=\"fa-solid fa-message text-white leading-none\" style=\"font-size: 7px;\"></i></span>");
                }
                else if (IsAiChatStreaming)
                {
                    builder.AddMarkupContent(20, "<span class=\"absolute -top-1 -right-1 w-4 h-4 rounded-full bg-[#e59400] border border-vapp-border flex items-center justify-center pointer-events-none\" style=\"animation: pulse-subtle 1.5s ease-in-out infinite\"><i class=\"fa-solid fa-circle-notch fa-spin text-white leading-none\" style=\"font-size: 7px;\"></i></span>");
                }
            }

            // Only removable types get the × in reorder mode. Edit and More Actions are built
            // non-removable, and RemoveButton checks this again for any index script sends.
            if (IsReorderMode && button.IsRemovable)
            {
                builder.OpenElement(21, "span");
                builder.AddAttribute(22, "class", "remove-button");
                // Script reads this index when the × is tapped. The style block lets pointer
                // events reach only the inner × span, so the rest of the badge area passes taps
                // through to the button.
                builder.AddAttribute(23, "data-remove-index", index);
                builder.AddAttribute(24, "aria-label", "Remove button");
                builder.AddMarkupContent(25, "<span class=\"remove-icon\">×</span>");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // Transparent full-screen layer under the raised bar. Tapping it only asks script to leave
        // reorder mode, and the state changes when script calls back ExitReorderMode.
        if (IsReorderMode)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "reorder-backdrop");
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnToolbarBackdropClicked));
            builder.CloseElement();
        }

        // One popup serves both menu modes. The header text, the pencil button, the plus markers
        // and the reset entry depend on CurrentMenuMode.
        if (IsShowingAddMenu)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "id", "add-button-menu");
            builder.AddAttribute(31, "class", "button-menu-popup bg-vapp-surface-2 text-vapp-text-primary");

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "menu-header border-b border-vapp-border");

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "flex items-center gap-3");
            builder.OpenElement(36, "span");
            builder.AddContent(37, CurrentMenuMode == MenuMode.Add
                ? Localizer["UserActionBar.AddButton", 0]
                : Localizer["UserActionBar.MoreActions", 0]);
            builder.CloseElement();

            // Shown only in Execute mode. The pencil switches from running actions to editing,
            // through OnEditButtonClicked.
            if (CurrentMenuMode == MenuMode.Execute)
            {
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "flex flex-shrink-0 items-center justify-center h-7 w-8 bg-vapp-elevated-1 text-vapp-text-primary rounded-lg transition ease-in-out duration-150");
                builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnEditButtonClicked));
                builder.AddMarkupContent(41, "<i class=\"fa-solid fa-fw fa-pencil text-center\"></i>");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(42, "\n            ");

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "flex items-center gap-6");
            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "type", "button");
            builder.AddAttribute(47, "class", "close-menu-btn");
            builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideAddButtonMenu));
            builder.AddMarkupContent(49, "×");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(50, "\n        ");

            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "menu-options");

            // Lists, in AllTypes order, every type not already on the bar that
            // IsButtonTypeAvailableForPlatform allows. In Execute mode this means only actions
            // missing from the bar can be run from here.
            foreach (var buttonType in GetAvailableButtonTypes())
            {
                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "menu-option");
                builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleMenuSelection(buttonType)));

                if (CurrentMenuMode == MenuMode.Add)
                {
                    builder.AddMarkupContent(56, "<div class=\"flex items-center justify-center rounded-full w-4 h-4 text-vapp-text-on-accent text-2xs mr-2 bg-vapp-accent-success\"><i class=\"fa-solid fa-plus\" style=\"margin-right: 0;\"></i></div>");
                }

                builder.OpenElement(57, "i");
                builder.AddAttribute(58, "class", buttonType.IconClass);
                builder.CloseElement();
                builder.AddMarkupContent(59, "\n                    ");
                builder.OpenElement(60, "span");
                builder.AddContent(61, Localizer[buttonType.LocalizationKey, 0]);
                builder.CloseElement();
                builder.CloseElement();
            }

            // Reset appears only in Add mode, under a divider after the addable types.
            if (CurrentMenuMode == MenuMode.Add)
            {
                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "menu-option border-t border-vapp-border");
                builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetToolbar));
                builder.AddMarkupContent(65, "<i class=\"fa-solid fa-fw fa-rotate-left\"></i>\n                    ");
                builder.OpenElement(66, "span");
                builder.AddContent(67, Localizer["UserActionBar.ResetToolbar", 0]);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(68, "\n    ");

            // Backdrop at z-index 999 sits just under the popup at 1000, so a tap outside the
            // popup closes it.
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "menu-backdrop");
            builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideAddButtonMenu));
            builder.CloseElement();
        }

        // Offers the three navigation types, with a check beside the current one. Layout options
        // and expand or collapse all appear only while the current type is Plex.
        if (IsShowingNavModeMenu)
        {
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "id", "nav-mode-menu");
            builder.AddAttribute(74, "class", "button-menu-popup bg-vapp-surface-2 text-vapp-text-primary");

            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "menu-header border-b border-vapp-border");
            builder.OpenElement(77, "span");
            builder.AddContent(78, Localizer["UserActionBar.NavMode", 0]);
            builder.CloseElement();
            builder.AddMarkupContent(79, "\n            ");
            builder.OpenElement(80, "button");
            builder.AddAttribute(81, "type", "button");
            builder.AddAttribute(82, "class", "close-menu-btn");
            builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideNavModeMenu));
            builder.AddMarkupContent(84, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(85, "\n        ");

            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "class", "menu-options");

            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "menu-option");
            builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeNavMode(NavigationType.Plex)));
            builder.AddMarkupContent(91, "<i class=\"fas fa-fw fak fa-plex\"></i>\n                ");
            builder.OpenElement(92, "span");
            builder.AddContent(93, Localizer["UserActionBar.Plex", 0]);
            builder.CloseElement();
            if (InteractionContext?.NavigationType == NavigationType.Plex)
            {
                builder.AddMarkupContent(94, "<i class=\"fas fa-check ml-auto\"></i>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(95, "\n            ");

            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "menu-option");
            builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeNavMode(NavigationType.Cards)));
            builder.AddMarkupContent(99, "<i class=\"fas fa-fw fa-credit-card\"></i>\n                ");
            builder.OpenElement(100, "span");
            builder.AddContent(101, Localizer["UserActionBar.Cards", 0]);
            builder.CloseElement();
            if (InteractionContext?.NavigationType == NavigationType.Cards)
            {
                builder.AddMarkupContent(102, "<i class=\"fas fa-check ml-auto\"></i>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(103, "\n            ");

            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "menu-option");
            builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeNavMode(NavigationType.Tree)));
            builder.AddMarkupContent(107, "<i class=\"fas fa-fw fa-list-tree\"></i>\n                ");
            builder.OpenElement(108, "span");
            builder.AddContent(109, Localizer["UserActionBar.Tree", 0]);
            builder.CloseElement();
            if (InteractionContext?.NavigationType == NavigationType.Tree)
            {
                builder.AddMarkupContent(110, "<i class=\"fas fa-check ml-auto\"></i>");
            }
            builder.CloseElement();

            // The checks below read PlexLayout from brain settings, while clicks pass the local
            // PlexLayoutType, which ChangePlexLayout maps to command ids.
            if (InteractionContext?.NavigationType == NavigationType.Plex)
            {
                builder.OpenElement(111, "div");
                builder.AddAttribute(112, "class", "menu-option border-t border-vapp-border");
                builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangePlexLayout(PlexLayoutType.Normal)));
                builder.AddMarkupContent(114, "<i class=\"fas fa-fw fak fa-plex\"></i>\n                    ");
                builder.OpenElement(115, "span");
                builder.AddContent(116, Localizer["UserActionBar.Normal", 0]);
                builder.CloseElement();
                if (InteractionContext?.BrainSettings?.PlexLayout == PlexLayout.Normal)
                {
                    builder.AddMarkupContent(117, "<i class=\"fas fa-check ml-auto\"></i>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(118, "\n                ");

                builder.OpenElement(119, "div");
                builder.AddAttribute(120, "class", "menu-option");
                builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangePlexLayout(PlexLayoutType.Outline)));
                builder.AddMarkupContent(122, "<i class=\"fas fa-fw fa-list-tree\"></i>\n                    ");
                builder.OpenElement(123, "span");
                builder.AddContent(124, Localizer["UserActionBar.Outline", 0]);
                builder.CloseElement();
                if (InteractionContext?.BrainSettings?.PlexLayout == PlexLayout.Outline)
                {
                    builder.AddMarkupContent(125, "<i class=\"fas fa-check ml-auto\"></i>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(126, "\n                ");

                builder.OpenElement(127, "div");
                builder.AddAttribute(128, "class", "menu-option");
                builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangePlexLayout(PlexLayoutType.MindMap)));
                builder.AddMarkupContent(130, "<i class=\"fas fa-fw fa-sitemap\"></i>\n                    ");
                builder.OpenElement(131, "span");
                builder.AddContent(132, Localizer["UserActionBar.MindMap", 0]);
                builder.CloseElement();
                if (InteractionContext?.BrainSettings?.PlexLayout == PlexLayout.Mindmap)
                {
                    builder.AddMarkupContent(133, "<i class=\"fas fa-check ml-auto\"></i>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(134, "\n                ");

                builder.OpenElement(135, "div");
                builder.AddAttribute(136, "class", "menu-option border-t border-vapp-border");
                builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExpandPlexLayout()));
                builder.AddMarkupContent(138, "<i class=\"fas fa-fw fa-plus\"></i>\n                    ");
                builder.OpenElement(139, "span");
                builder.AddContent(140, Localizer["UserActionBar.ExpandAll", 0]);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(141, "\n                ");

                builder.OpenElement(142, "div");
                builder.AddAttribute(143, "class", "menu-option");
                builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CollapsePlexLayout()));
                builder.AddMarkupContent(145, "<i class=\"fas fa-fw fa-minus\"></i>\n                    ");
                builder.OpenElement(146, "span");
                builder.AddContent(147, Localizer["UserActionBar.CollapseAll", 0]);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(148, "\n    ");

            builder.OpenElement(149, "div");
            builder.AddAttribute(150, "class", "menu-backdrop");
            builder.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideNavModeMenu));
            builder.CloseElement();
        }

        // Emitted on every render. It holds the wiggle, pulse and attention-ring animations and
        // the stacking order of the bar (10 or 20), the reorder backdrop (15), the menu backdrop
        // (999) and the popup (1000). Changing those values changes which layer receives taps.
        builder.AddMarkupContent(152,
            "<style>\n" +
            "    .reorder-mode [data-button-index] {\n" +
            "        animation: wiggle 0.5s infinite alternate;\n" +
            "    }\n" +
            "\n" +
            "    @keyframes wiggle {\n" +
            "        0% {\n" +
            "            transform: rotate(-3deg);\n" +
            "        }\n" +
            "\n" +
            "        100% {\n" +
            "            transform: rotate(3deg);\n" +
            "        }\n" +
            "    }\n" +
            "\n" +
            "    @keyframes pulse-subtle {\n" +
            "        0%, 100% { opacity: 1; }\n" +
            "        50% { opacity: 0.5; }\n" +
            "    }\n" +
            "\n" +
            "    /* Radar-style pulse ring for the AI Chat \"awaiting attention\" badge. */\n" +
            "    .ai-chat-attention-ring {\n" +
            "        animation: ai-chat-attention-pulse 1.6s ease-out infinite;\n" +
            "    }\n" +
            "    @keyframes ai-chat-attention-pulse {\n" +
            "        0%   { box-shadow: 0 0 0 0 rgba(43, 168, 7, 0.55); }\n" +
            "        70%  { box-shadow: 0 0 0 7px rgba(43, 168, 7, 0); }\n" +
            "        100% { box-shadow: 0 0 0 0 rgba(43, 168, 7, 0); }\n" +
            "    }\n" +
            "    \n" +
            "    .reorder-backdrop {\n" +
            "        position:fixed;\n" +
            "        inset:0;\n" +
            "        z-index:15;\n" +
            "        background:transparent;\n" +
            "        touch-action:manipulation;\n" +
            "    }\n" +
            "\n" +
            "    /* Only the little × itself should be clickable */\n" +
            "    .remove-button {\n" +
            "        pointer-events:none;\n" +
            "        position:absolute;\n" +
            "        top:-5px;\n" +
            "        right:-2px;\n" +
            "        width:16px;\n" +
            "        height:16px;\n" +
            "    }\n" +
            "    .remove-button > .remove-icon{\n" +
            "        pointer-events:auto;\n" +
            "        display:flex;\n" +
            "        align-items:center;\n" +
            "        justify-content:center;\n" +
            "        width:100%;\n" +
            "        height:100%;\n" +
            "        background:rgba(255,0,0,.8);\n" +
            "        border-radius:50%;\n" +
            "        font-size:14px;\n" +
            "        color:#fff;\n" +
            "    }\n" +
            "\n" +
            "    /* Button menu popup styles */\n" +
            "    .button-menu-popup {\n" +
            "        position: fixed;\n" +
            "        bottom: calc(70px + var(--safe-area-inset-bottom, env(safe-area-inset-bottom, 0px)) / 2);\n" +
            "        left: 50%;\n" +
            "        transform: translateX(-50%);\n" +
            "        border-radius: 12px;\n" +
            "        box-shadow: 0 4px 15px rgba(0, 0, 0, 0.2);\n" +
            "        z-index: 1000;\n" +
            "        width: 250px;\n" +
            "        max-width: 90vw;\n" +
            "        max-height: 70vh;\n" +
            "        overflow-y: auto;\n" +
            "    }\n" +
            "\n" +
            "    .menu-backdrop {\n" +
            "        position: fixed;\n" +
            "        top: 0;\n" +
            "        left: 0;\n" +
            "        right: 0;\n" +
            "        bottom: 0;\n" +
            "        background: rgba(0, 0, 0, 0.5);\n" +
            "        z-index: 999;\n" +
            "    }\n" +
            "\n" +
            "    .menu-header {\n" +
            "        display: flex;\n" +
            "        justify-content: space-between;\n" +
            "        align-items: center;\n" +
            "        padding: 12px 16px;\n" +
            "        font-weight: bold;\n" +
            "    }\n" +
            "\n" +
            "    .close-menu-btn {\n" +
            "        background: none;\n" +
            "        border: none;\n" +
            "        font-size: 20px;\n" +
            "        cursor: pointer;\n" +
            "    }\n" +
            "\n" +
            "    .menu-option {\n" +
            "        display: flex;\n" +
            "        align-items: center;\n" +
            "        padding: 12px 16px;\n" +
            "        cursor: pointer;\n" +
            "        transition: background-color 0.2s;\n" +
            "    }\n" +
            "\n" +
            "    .menu-option:active {\n" +
            "        background-color: rgb(var(--vapp-btn-hover));\n" +
            "    }\n" +
            "\n" +
            "    @media (hover: hover) {\n" +
            "        .menu-option:hover {\n" +
            "            background-color: rgb(var(--vapp-btn-hover));\n" +
            "        }\n" +
            "    }\n" +
            "\n" +
            "    .menu-option i {\n" +
            "        margin-right: 12px;\n" +
            "        width: 20px;\n" +
            "        text-align: center;\n" +
            "    }\n" +
            "\n" +
            "    .dark .menu-option:active {\n" +
            "        background-color: #333;\n" +
            "    }\n" +
            "\n" +
            "    @media (hover: hover) {\n" +
            "        .dark .menu-option:hover {\n" +
            "            background-color: #333;\n" +
            "        }\n" +
            "    }\n" +
            "</style>");
    }

    /// <summary>
    /// Creates objRef before the first render, so OnAfterRenderAsync can hand it to script init. It
    /// also gives InteractionManager the cascading context before any command can run through it.
    /// </summary>
    protected override void OnInitialized()
    {
        objRef = DotNetObjectReference.Create(this);

        InteractionManager.Initialize(InteractionContext);

        _userSettings = ClientInfo.UserSettings;
        // The saved value may be missing, malformed, empty, or hold ids that no longer match a
        // type. Each case falls through to the defaults check below.
        var savedState = _userSettings.UserActionBarState;

        if (savedState != null)
        {
            try
            {
                // Example: a saved value of {"ButtonIds":["home-thought","sync","x"]} yields Home
                // and Sync, and the unknown id is dropped. When IsVulcan is true, Sync is filtered
                // out too, leaving only Home.
                var state = JsonSerializer.Deserialize<ToolbarState>(savedState);

                // A null state or a null array makes the lifted comparison false, so neither
                // replaces the empty list.
                if (state?.ButtonIds?.Length > 0)
                {
                    CurrentButtons = state.ButtonIds
                        .Select(id => ToolbarButtonType.AllTypes.FirstOrDefault(t => t.Id == id))
                        .Where(t => t != null && IsButtonTypeAvailableForPlatform(t))
                        .Select(t => new ToolbarButton(t!, this))
                        .ToList();
                }
            }
            catch { }
        }

        // Defaults apply when nothing usable was restored, including the case where every saved id
        // was filtered out.
        if (CurrentButtons.Count == 0)
        {
            InitializeDefaultButtons();
        }

        // Runs after the button list is known. It is skipped inside when IsVulcan is true.
        InitializeSyncServices();
    }

    /// <summary>
    /// Runs after OnInitialized and again whenever the parent re-renders. On the first call
    /// _lastSyncBrainId is null, so a shown brain passes the reset path once.
    /// UpdateDataChangedSubscription skips a brain it is already subscribed to.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Handle brain changes
        var currentBrainId = SyncBrain?.Id;
        // Also fires when the brain goes away. The flags then reset, the old subscription is
        // dropped, and the status check returns at once because SyncBrain is null.
        if (currentBrainId != _lastSyncBrainId)
        {
            _lastSyncBrainId = currentBrainId;

            // Reset pending changes indicator
            _hasLocalChanges = false;
            _hasRemoteChanges = false;
            // Clearing this hides the dot until the new brain's first status result arrives.
            _pendingChangesChecked = false;
            _syncState = SyncState.Unknown;

            // Update DataChanged event subscription for the new brain
            UpdateDataChangedSubscription();

            // Re-check pending changes when brain changes
            CheckPendingChangesAsync().ConfigureAwait(false);
        }

        // Keep _aiChatState aligned with the active brain so streaming-state changes
        // update this badge in real time.
        UpdateAiChatStateSubscription();
    }

    /// <summary>
    /// Rebinds only when the brain id or the instance id differs from the stored pair. The old
    /// state's handler is removed first, so streaming in a previously shown brain no longer
    /// re-renders this bar. When either id is null, no state is held and every chat badge reads
    /// false.
    /// </summary>
    private void UpdateAiChatStateSubscription()
    {
        var brainId = BrainContext?.Brain?.Id;
        var instanceId = InteractionContext?.InstanceId;

        if (_aiChatStateBrainId == brainId && _aiChatStateInstanceId == instanceId)
            return;

        if (_aiChatState != null)
        {
            _aiChatState.StreamingStateChanged -= OnAiChatStreamingStateChanged;
            _aiChatState = null;
        }

        _aiChatStateBrainId = brainId;
        _aiChatStateInstanceId = instanceId;

        if (brainId.HasValue && instanceId.HasValue)
        {
            _aiChatState = AiChatStateService.GetOrCreateState(brainId.Value, instanceId.Value);
            _aiChatState.StreamingStateChanged += OnAiChatStreamingStateChanged;
        }
    }

    private void OnAiChatStreamingStateChanged(object? sender, EventArgs e)
    {
        // The event can be raised outside the renderer's context. InvokeAsync moves
        // StateHasChanged onto it.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Rebuilds from DefaultOrder, skipping types unavailable on this platform. Each added button
    /// also requests a render.
    /// </summary>
    private void InitializeDefaultButtons()
    {
        CurrentButtons.Clear();
        foreach (var buttonType in ToolbarButtonType.DefaultOrder)
        {
            if (IsButtonTypeAvailableForPlatform(buttonType))
            {
                AddButtonToToolbar(buttonType);
            }
        }
    }

    /// <summary>
    /// Updates the in-memory settings object and persists through SetUserSettingAndSave. Only
    /// ExitReorderMode and ResetToolbar call this, so adds, removals and moves are stored when
    /// reorder mode ends or on reset.
    /// </summary>
    private void SaveToolbarState()
    {
        var state = new ToolbarState(CurrentButtons.Select(b => b.Id).ToArray());

        var serialized = JsonSerializer.Serialize(state);

        _userSettings.UserActionBarState = serialized;
        ClientInfo.SetUserSettingAndSave(UserSettingType.UserActionBarState, serialized);
    }

    /// <summary>
    /// In Add mode the menu stays open, so several types can be added in a row. In Execute mode a
    /// throwaway button bound to this bar runs the action, is never put in CurrentButtons, and the
    /// menu closes after the action's task completes.
    /// </summary>
    private async Task HandleMenuSelection(ToolbarButtonType type)
    {
        if (CurrentMenuMode == MenuMode.Add)
        {
            AddButtonToToolbar(type);
        }
        else
        {
            // Create a temporary button and execute its action
            var tempButton = new ToolbarButton(type, this);
            await tempButton.ClickAsync();
            HideAddButtonMenu();
        }
    }

    private void AddButtonToToolbar(ToolbarButtonType buttonType)
    {
        var buttonInfo = new ToolbarButton(buttonType, this);
        CurrentButtons.Add(buttonInfo);
        StateHasChanged();
    }

    /// <summary>
    /// On the first render, hands objRef to script init. While reordering, asks script to set up
    /// button events after every render. Every render ends with updateToolbarMask.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await VulcanJS.UserActionBarInvokeVoidAsync("init", objRef);
        }

        if (IsReorderMode)
        {
            await VulcanJS.UserActionBarInvokeVoidAsync("setupButtonEvents");
        }

        await VulcanJS.UserActionBarInvokeVoidAsync("updateToolbarMask");
    }

    /// <summary>
    /// Sets _isDisposed first so pending continuations stop. It then removes each handler added in
    /// InitializeSyncServices, UpdateAiChatStateSubscription and UpdateDataChangedSubscription,
    /// using the same delegates, and the data-changed unsubscribe uses the stored brain id. Finally
    /// it stops and disposes the timer.
    /// </summary>
    public void Dispose()
    {
        _isDisposed = true;
        objRef?.Dispose();

        if (_aiChatState != null)
        {
            _aiChatState.StreamingStateChanged -= OnAiChatStreamingStateChanged;
            _aiChatState = null;
        }

        if (_syncOrchestrator != null)
        {
            _syncOrchestrator.SyncWillStartAsync -= OnSyncWillStartAsync;
            _syncOrchestrator.SyncEnded -= OnSyncEnded;
            _syncOrchestrator.JobStatusChanged -= OnJobStatusChanged;
        }

        if (_autoSyncManager != null)
        {
            _autoSyncManager.AutoSyncPauseStateChanged -= OnAutoSyncPauseChanged;
        }

        if (_subscribedBrainId.HasValue && _eventBus != null)
        {
            _eventBus.UnsubscribeFromDataChanged(_subscribedBrainId.Value, HandleDataChangedAsync);
            _subscribedBrainId = null;
        }

        _syncStatusTimer?.Stop();
        _syncStatusTimer?.Dispose();
    }

    /// <summary>
    /// Ignores indexes outside the list. In reorder mode only More Actions reacts, by opening the
    /// add menu, and taps on other buttons do nothing.
    /// </summary>
    private async Task HandleButtonClick(int index)
    {
        if (index >= 0 && index < CurrentButtons.Count)
        {
            var button = CurrentButtons[index];

            if (IsReorderMode && button.Type == ToolbarButtonType.MoreActions)
            {
                ShowAddButtonMenu();
            }
            else if (!IsReorderMode)
            {
                await button.ClickAsync();
            }
        }
    }

    /// <summary>
    /// Does not change IsReorderMode. Script calls ExitReorderMode back, which clears the flag and
    /// saves.
    /// </summary>
    private async Task OnToolbarBackdropClicked()
    {
        await VulcanJS.UserActionBarInvokeVoidAsync("exitReorderMode");
    }

    /// <summary>
    /// Like leaving, entering waits for script to call OnEnteredReorderMode before the flag
    /// changes.
    /// </summary>
    private async Task EnterReorderMode()
    {
        await VulcanJS.UserActionBarInvokeVoidAsync("enterReorderMode");
    }

    /// <summary>
    /// Called from script after it has entered reorder mode. Setting the flag and re-rendering
    /// brings up the wiggle class, the remove badges, the raised bar and its backdrop.
    /// </summary>
    [JSInvokable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public void OnEnteredReorderMode()
    {
        FireHaptic(HapticFeedbackType.LongPress);
        IsReorderMode = true;
        StateHasChanged();
    }

    /// <summary>
    /// Called from script. closeMenu also hides the add popup. The toolbar is saved on every exit,
    /// which is when changes made during editing are persisted.
    /// </summary>
    [JSInvokable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public void ExitReorderMode(bool closeMenu)
    {
        FireHaptic(HapticFeedbackType.LongPress);
        IsReorderMode = false;

        if (closeMenu)
        {
            IsShowingAddMenu = false;
        }

        SaveToolbarState();
        StateHasChanged();
    }

    /// <summary>
    /// Both indexes must fall within the current count, otherwise nothing happens and no haptic
    /// fires. The move is remove-then-insert: for [A,B,C,D], ReorderButtons(0,2) gives [B,C,D] and
    /// then [B,C,A,D].
    /// </summary>
    [JSInvokable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public void ReorderButtons(int oldIndex, int newIndex)
    {
        if (oldIndex >= 0 && oldIndex < CurrentButtons.Count &&
            newIndex >= 0 && newIndex < CurrentButtons.Count)
        {
            FireHaptic(HapticFeedbackType.Click);

            var button = CurrentButtons[oldIndex];
            CurrentButtons.RemoveAt(oldIndex);
            CurrentButtons.Insert(newIndex, button);
            StateHasChanged();
        }
    }

    /// <summary>
    /// Out-of-range indexes and non-removable buttons are ignored, so Edit and More Actions stay on
    /// the bar whatever index script sends.
    /// </summary>
    [JSInvokable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public void RemoveButton(int index)
    {
        if (index >= 0 && index < CurrentButtons.Count)
        {
            if (!CurrentButtons[index].IsRemovable)
                return;

            FireHaptic(HapticFeedbackType.Click);
            CurrentButtons.RemoveAt(index);
            StateHasChanged();
        }
    }

    /// <summary>
    /// Always reopens in Add mode, even if the popup was last used for Execute.
    /// </summary>
    private void ShowAddButtonMenu()
    {
        FireHaptic(HapticFeedbackType.Click);
        CurrentMenuMode = MenuMode.Add;
        IsShowingAddMenu = true;
        StateHasChanged();
    }

    private void HideAddButtonMenu()
    {
        IsShowingAddMenu = false;
        StateHasChanged();
    }

    private bool IsButtonTypeAvailableForPlatform(ToolbarButtonType type)
    {
        if (type == ToolbarButtonType.Sync && BackendPlatformInfo.IsVulcan)
            return false;

        if (type == ToolbarButtonType.AiChat &&
            (!CoreConfiguration.EnableAi || !(ClientInfo?.UserSettings?.IsAiEnabled ?? false)))
            return false;

        if (type == ToolbarButtonType.ToDo && (InteractionContext?.BrainSettings?.DisableToDoList ?? false))
            return false;

        return true;
    }

    /// <summary>
    /// Example: with More Actions, Home and Sync on the bar, the result starts Pins, NavMode,
    /// BrainBox, AiChat and continues through Share, minus any type the platform check rejects.
    /// </summary>
    private List<ToolbarButtonType> GetAvailableButtonTypes()
    {
        var currentTypes = CurrentButtons.Select(b => b.Type).ToHashSet();

        return ToolbarButtonType.AllTypes
            .Where(type => !currentTypes.Contains(type) && IsButtonTypeAvailableForPlatform(type))
            .ToList();
    }

    /// <summary>
    /// Commands run by string id through VulcanCommandManager, with InteractionManager as the
    /// context. The ids here must match the registered command ids.
    /// </summary>
    public void ActivateHomeThought()
    {
        FireHaptic(HapticFeedbackType.LongPress);
        VulcanCommandManager.ExecuteCommandById(InteractionManager, "Brain.ActivateHomeThought");
    }

    /// <summary>
    /// Does nothing when no page container is current, though the haptic has already fired.
    /// </summary>
    public async Task ShowPinsMenu()
    {
        FireHaptic(HapticFeedbackType.LongPress);
        if (PageContainerLocator.Current is not null)
        {
            await PageContainerLocator.Current.ShowTopDrawerAsync(PageContainer.DrawerContents.Pins);
        }
    }

    /// <summary>
    /// Each of the three values the menu offers maps to a layout command id. The nav-mode menu
    /// closes afterwards.
    /// </summary>
    private void ChangePlexLayout(PlexLayoutType type)
    {
        switch (type)
        {
            case PlexLayoutType.Normal:
                VulcanCommandManager.ExecuteCommandById(InteractionManager, "View.PlexLayoutNormal");
                break;
            case PlexLayoutType.Outline:
                VulcanCommandManager.ExecuteCommandById(InteractionManager, "View.PlexLayoutOutline");
                break;
            case PlexLayoutType.MindMap:
                VulcanCommandManager.ExecuteCommandById(InteractionManager, "View.PlexLayoutMindMap");
                break;
        }

        HideNavModeMenu();
    }

    private void ExpandPlexLayout()
    {
        VulcanCommandManager.ExecuteCommandById(InteractionManager, "View.PlexExpandAll");
        HideNavModeMenu();
    }

    private void CollapsePlexLayout()
    {
        VulcanCommandManager.ExecuteCommandById(InteractionManager, "View.PlexCollapseAll");
        HideNavModeMenu();
    }

    public void OpenNavModeMenu()
    {
        FireHaptic(HapticFeedbackType.LongPress);
        IsShowingNavModeMenu = true;
        StateHasChanged();
    }

    private void HideNavModeMenu()
    {
        IsShowingNavModeMenu = false;
        StateHasChanged();
    }

    private void ChangeNavMode(NavigationType type)
    {
        InteractionContext?.SetNavigationType(type);
        HideNavModeMenu();
    }

    /// <summary>
    /// Serves as the NavMode button's dynamic icon, so the icon follows the current navigation type
    /// on each render. A missing context falls back to the Plex icon.
    /// </summary>
    public string GetNavModeIcon()
    {
        return InteractionContext?.NavigationType switch
        {
            NavigationType.Plex => "fa-solid fa-fw fak fa-plex",
            NavigationType.Cards => "fa-solid fa-fw fa-credit-card",
            NavigationType.Tree => "fa-solid fa-fw fa-list-tree",
            _ => "fa-solid fa-fw fak fa-plex"
        };
    }

    /// <summary>
    /// Requires a non-null InteractionContext. The Edit button's selected look reads the
    /// IsEditingMobile parameter, so its highlight follows the value the parent passes back in.
    /// </summary>
    public async Task ToggleEditMobile()
    {
        await InteractionContext!.ToggleEditMobile();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Returns before the haptic when a sync for this brain is already running or queued, so
    /// repeated taps start nothing.
    /// </summary>
    public void Sync()
    {
        if (IsCurrentBrainSyncing) return;
        FireHaptic(HapticFeedbackType.LongPress);
        VulcanCommandManager.ExecuteCommandById(InteractionManager, "Brain.Sync");
    }

    public async Task ShowBrainBox()
    {
        FireHaptic(HapticFeedbackType.LongPress);
        await CoreAppActions.ExecuteBrainBoxCommandAsync();
    }

    /// <summary>
    /// Returns a completed task so it fits the Func&lt;UserActionBar, Task&gt; shape of
    /// ClickAction.
    /// </summary>
    public Task ShowAiChat()
    {
        FireHaptic(HapticFeedbackType.LongPress);
        InteractionContext?.ActiveBrainDialogs?.ShowAiChat();
        return Task.CompletedTask;
    }

    public void ShowToDo()
    {
        FireHaptic(HapticFeedbackType.LongPress);
        InteractionContext?.ActiveBrainDialogs?.ShowToDoListDialog();
    }

    public void ShowReport()
    {
        FireHaptic(HapticFeedbackType.LongPress);
        InteractionContext?.ActiveBrainDialogs?.ShowReport();
    }

    /// <summary>
    /// Starts the drawer call without awaiting it and expects a current page container.
    /// </summary>
    public void Search()
    {
        FireHaptic(HapticFeedbackType.LongPress);
        PageContainerLocator.Current!.ShowTopDrawerAsync(PageContainer.DrawerContents.SearchOrCreate);
    }

    public void Share()
    {
        FireHaptic(HapticFeedbackType.LongPress);
        InteractionContext!.ShareAsync();
    }

    /// <summary>
    /// Opens the shared popup in Execute mode, where it lists only actions not already on the bar.
    /// </summary>
    public void ShowMoreActions()
    {
        FireHaptic(HapticFeedbackType.LongPress);
        CurrentMenuMode = MenuMode.Execute;
        IsShowingAddMenu = true;
        StateHasChanged();
    }

    /// <summary>
    /// Unlike other edits, a reset is persisted immediately. Reorder mode is left as it is.
    /// </summary>
    private void ResetToolbar()
    {
        InitializeDefaultButtons();
        SaveToolbarState();
        HideAddButtonMenu();
    }

    /// <summary>
    /// Haptics fire only when BackendPlatformInfo.IsDeku is true. On other backends every
    /// FireHaptic call is silent.
    /// </summary>
    private void FireHaptic(HapticFeedbackType type)
    {
        if (BackendPlatformInfo.IsDeku)
            HapticFeedback.Perform(type);
    }

    /// <summary>
    /// Asks script to enter reorder mode, then turns the open popup into the Add menu.
    /// IsReorderMode becomes true later, when script calls OnEnteredReorderMode.
    /// </summary>
    private async Task OnEditButtonClicked()
    {
        await EnterReorderMode();
        ShowAddButtonMenu();
    }

    /// <summary>
    /// Precedence runs from a running sync, to the transient JustSynced or Failed state, to an icon
    /// from welrelio's own status.
    /// </summary>
    public string GetSyncIcon()
    {
        // Either source triggers the spinner. The shared sync lists catch a queued sync before any
        // job event reaches this bar, and _syncState covers the span from SyncWillStart until a
        // final job status.
        if (IsCurrentBrainSyncing || _syncState == SyncState.Syncing)
            return "fa-solid fa-fw fa-sync fa-spin";

        return _syncState switch
        {
            SyncState.JustSynced => "fa-solid fa-fw fa-check fa-beat",
            SyncState.Failed => "fa-solid fa-fw fa-exclamation-triangle",
            _ => SyncBrain?.BrainStatus switch
            {
                BrainStatus.Local => "fa-solid fa-fw fa-computer-classic",
                BrainStatus.Synced => "fa-solid fa-fw fa-cloud",
                _ => "fa-solid fa-fw fa-sync"
            }
        };
    }

    /// <summary>
    /// Resolves each sync service from the container. A service that is not registered gives null,
    /// and a throw during resolution returns before any event is attached or the timer starts. When
    /// the orchestrator is null the timer still runs, but each tick returns at the first check.
    /// </summary>
    private void InitializeSyncServices()
    {
        if (BackendPlatformInfo.IsVulcan)
            return;

        try
        {
            _syncOrchestrator = DI.GetService(typeof(IClientSyncOrchestrator)) as IClientSyncOrchestrator;
            _recentSyncsInfo = DI.GetService(typeof(IRecentSyncsInfo)) as IRecentSyncsInfo;
            _autoSyncManager = DI.GetService(typeof(AutoSyncManager)) as AutoSyncManager;
            _clientLogic = DI.GetService(typeof(IClientLogic)) as IClientLogic;
            _eventBus = DI.GetService(typeof(EventBus)) as EventBus;
        }
        catch
        {
            return;
        }

        if (_syncOrchestrator != null)
        {
            _syncOrchestrator.SyncWillStartAsync += OnSyncWillStartAsync;
            _syncOrchestrator.SyncEnded += OnSyncEnded;
            _syncOrchestrator.JobStatusChanged += OnJobStatusChanged;
        }

        if (_autoSyncManager != null)
        {
            _autoSyncManager.AutoSyncPauseStateChanged += OnAutoSyncPauseChanged;
        }

        // System.Timers.Timer raises Elapsed on a thread-pool thread when no SynchronizingObject
        // is set, which is why CheckPendingChangesAsync renders through InvokeAsync.
        _syncStatusTimer = new System.Timers.Timer(SYNC_STATUS_CHECK_INTERVAL_MS);
        _syncStatusTimer.Elapsed += async (_, _) => await CheckPendingChangesAsync();
        _syncStatusTimer.AutoReset = true;
        _syncStatusTimer.Start();

        UpdateDataChangedSubscription();

        CheckPendingChangesAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Only brains whose status is Synced are subscribed. An existing subscription is dropped only
    /// when the brain id differs, before the new brain is subscribed.
    /// </summary>
    private void UpdateDataChangedSubscription()
    {
        if (_eventBus == null) return;

        var currentBrainId = SyncBrain?.Id;

        // Unsubscribe from previous brain
        if (_subscribedBrainId.HasValue && _subscribedBrainId != currentBrainId)
        {
            _eventBus.UnsubscribeFromDataChanged(_subscribedBrainId.Value, HandleDataChangedAsync);
            _subscribedBrainId = null;
        }

        // Subscribe to current brain
        if (currentBrainId.HasValue &&
            SyncBrain?.BrainStatus == BrainStatus.Synced &&
            _subscribedBrainId != currentBrainId)
        {
            _eventBus.SubscribeToDataChanged(currentBrainId.Value, HandleDataChangedAsync);
            _subscribedBrainId = currentBrainId;
        }
    }

    private async Task HandleDataChangedAsync(object? sender, DataChangedEventArgs e)
    {
        // Ignores events after disposal, with no brain shown, for a brain that is not Synced, or
        // whose evictor belongs to another brain.
        if (_isDisposed || SyncBrain == null || SyncBrain.BrainStatus != BrainStatus.Synced)
            return;

        if (e.Evictor.BrainId != SyncBrain.Id)
            return;

        // Only mark as having local changes if not currently syncing (circular sync protection)
        if (!IsCurrentBrainSyncing && e.Evictor.HasChanges && !_hasLocalChanges)
        {
            // Sets the flag once and renders. Only a status check or a finished job clears it
            // again.
            _hasLocalChanges = true;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Called at startup, on brain change, on every timer tick, and 3 seconds after a finished job.
    /// It returns at once unless an orchestrator exists and the shown brain is Synced.
    /// </summary>
    private async Task CheckPendingChangesAsync()
    {
        if (_isDisposed || _syncOrchestrator == null || SyncBrain == null ||
            SyncBrain.BrainStatus != BrainStatus.Synced)
        {
            return;
        }

        // The id is captured before the await so the result can be checked against the brain shown
        // when the call returns.
        var brainId = SyncBrain.Id;
        try
        {
            var syncStatus = await _syncOrchestrator.GetClientPreSyncStatusAsync(SyncBrain);

            // Welrelio may have changed, disconnected or the bar may have been disposed while the
            // status call was awaited. A result for a brain that is no longer shown is discarded,
            // not written into the flags.
            if (_isDisposed || SyncBrain?.Id != brainId || SyncBrain?.BrainStatus != BrainStatus.Synced)
            {
                return;
            }

            // Example: with the flags false/false and a result of local true, remote false,
            // hadChanged is true and a render follows. An identical result on the next tick
            // changes nothing and skips the render.
            var hadChanged = _hasLocalChanges != syncStatus.LocalHasChanges ||
                             _hasRemoteChanges != syncStatus.RemoteHasChanges;
            var wasPreviouslyChecked = _pendingChangesChecked;

            _hasLocalChanges = syncStatus.LocalHasChanges;
            _hasRemoteChanges = syncStatus.RemoteHasChanges;
            _pendingChangesChecked = true;

            if (hadChanged || !wasPreviouslyChecked)
            {
                await InvokeAsync(StateHasChanged);
            }
        }
        catch
        {
            // Keep the last known state on transient errors.
        }
    }

    /// <summary>
    /// Marks the shown brain as syncing and asks for a render without waiting for it. Jobs for
    /// other brains are ignored.
    /// </summary>
    private Task OnSyncWillStartAsync(object? sender, SyncJobStartingOrEndingEventArgs e)
    {
        if (e.ClientSyncJob.BrainId == SyncBrainId)
        {
            _syncState = SyncState.Syncing;
            InvokeAsync(StateHasChanged);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Leaves JustSynced alone, because OnJobStatusChanged clears it after its 3-second display.
    /// Any other state goes back to Unknown, so the icon falls back to brain status.
    /// </summary>
    private void OnSyncEnded(object? sender, SyncJobStartingOrEndingEventArgs e)
    {
        if (e.ClientSyncJob.BrainId == SyncBrainId)
        {
            // A successful sync moves a brain still marked Local to Synced.
            if (SyncBrain != null &&
                e.ClientSyncJob.Status == ClientSyncJobStatus.Finished &&
                SyncBrain.BrainStatus == BrainStatus.Local)
            {
                SyncBrain.BrainStatus = BrainStatus.Synced;
            }

            if (_syncState != SyncState.JustSynced)
            {
                _syncState = SyncState.Unknown;
                InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// The work runs on a separate task, so the event raiser is not held through the 3-second
    /// delays. The brain id is compared when that task runs.
    /// </summary>
    private void OnJobStatusChanged(object? sender, SyncJobStatusEventArgs e)
    {
        Task.Run(async () =>
        {
            if (e.BrainId != SyncBrainId)
                return;

            if (e.Status == ClientSyncJobStatus.Finished)
            {
                // Finished: shows the check, clears both change flags and promotes a Local brain
                // to Synced. After 3 seconds it returns to Unknown, hides the dot by clearing
                // _pendingChangesChecked, and checks again so the dot reflects fresh status.
                _syncState = SyncState.JustSynced;
                _hasLocalChanges = false;
                _hasRemoteChanges = false;

                if (SyncBrain != null &&
                    SyncBrain.BrainStatus == BrainStatus.Local)
                {
                    SyncBrain.BrainStatus = BrainStatus.Synced;
                }
                
                await InvokeAsync(StateHasChanged);

                await Task.Delay(3000);
                if (!_isDisposed)
                {
                    _syncState = SyncState.Unknown;
                    _pendingChangesChecked = false;
                    await InvokeAsync(StateHasChanged);
                    await CheckPendingChangesAsync();
                }
            }
            else if (e.Status == ClientSyncJobStatus.Failed)
            {
                // Failed: shows the warning for 3 seconds, then returns to Unknown. The change
                // flags are left as they were.
                _syncState = SyncState.Failed;
                await InvokeAsync(StateHasChanged);

                await Task.Delay(3000);
                if (!_isDisposed)
                {
                    _syncState = SyncState.Unknown;
                    await InvokeAsync(StateHasChanged);
                }
            }
            else
            {
                // Any other job status is shown as syncing.
                _syncState = SyncState.Syncing;
                await InvokeAsync(StateHasChanged);
            }
        });
    }

    /// <summary>
    /// Re-renders only for the shown brain, so the pause badge appears or disappears.
    /// </summary>
    private void OnAutoSyncPauseChanged(object? sender, Guid brainId)
    {
        if (brainId == SyncBrainId)
        {
            InvokeAsync(StateHasChanged);
        }
    }

    private enum MenuMode
    {
        Add,
        Execute
    }

    private enum PlexLayoutType
    {
        Normal,
        Outline,
        MindMap,
        Radiant
    }

    /// <summary>
    /// A closed set of static instances behind a private constructor. The class defines no equality
    /// of its own, so the == checks elsewhere compare references. Actions receive the bar as an
    /// argument instead of capturing it, which lets every bar share these instances. Id is the key
    /// stored in settings, so renaming one drops that button from saved toolbars.
    /// </summary>
    public class ToolbarButtonType
    {
        public string Id { get; }
        public string LocalizationKey { get; }
        public string IconClass { get; }
        public bool IsRemovable { get; }
        public Func<UserActionBar, bool> IsSelectedFunc { get; }
        public Func<UserActionBar, Task> ClickAction { get; }
        /// <summary>
        /// When set, this replaces IconClass on each render. Only NavMode and Sync supply one.
        /// </summary>
        public Func<UserActionBar, string>? DynamicIconFunc { get; }

        private ToolbarButtonType(
            string id,
            string localizationKey,
            string iconClass,
            bool isRemovable,
            Func<UserActionBar, bool> isSelectedFunc,
            Func<UserActionBar, Task> clickAction,
            Func<UserActionBar, string>? dynamicIconFunc = null)
        {
            Id = id;
            LocalizationKey = localizationKey;
            IconClass = iconClass;
            IsRemovable = isRemovable;
            IsSelectedFunc = isSelectedFunc;
            ClickAction = clickAction;
            DynamicIconFunc = dynamicIconFunc;
        }

        /// <summary>
        /// Home's click does nothing while the home thought is active, which matches its disabled
        /// styling.
        /// </summary>
        public static readonly ToolbarButtonType Home = new(
            "home-thought", "UserActionBar.Home", "fa-solid fa-fw fa-house", true,
            _ => false,
            context =>
            {
                if (!context.IsHomeThoughtActive)
                {
                    context.ActivateHomeThought();
                }
                return Task.CompletedTask;
            });

        public static readonly ToolbarButtonType Pins = new(
            "pins", "UserActionBar.Pins", "fa-solid fa-fw fa-thumbtack", true,
            _ => false,
            context => context.ShowPinsMenu());

        public static readonly ToolbarButtonType NavMode = new(
            "nav-mode-toggle", "UserActionBar.NavMode", "fa-solid fa-fw fak fa-plex", true,
            _ => false,
            context =>
            {
                context.OpenNavModeMenu();
                return Task.CompletedTask;
            },
            context => context.GetNavModeIcon());

        public static readonly ToolbarButtonType Sync = new(
            "sync", "UserActionBar.Sync", "fa-solid fa-fw fa-cloud", true,
            _ => false,
            context =>
            {
                context.Sync();
                return Task.CompletedTask;
            },
            context => context.GetSyncIcon());

        public static readonly ToolbarButtonType BrainBox = new(
            "brainbox", "UserActionBar.BrainBox", "fa-solid fa-fw fa-box-open", true,
            _ => false,
            context => context.ShowBrainBox());

        public static readonly ToolbarButtonType AiChat = new(
            "ai-chat", "UserActionBar.AiChat", "fa-solid fa-fw fa-microchip-ai", true,
            _ => false,
            context => context.ShowAiChat());

        public static readonly ToolbarButtonType ToDo = new(
            "todo", "UserActionBar.ToDo", "fa-solid fa-fw fa-check-square", true,
            _ => false,
            context =>
            {
                context.ShowToDo();
                return Task.CompletedTask;
            });

        public static readonly ToolbarButtonType Report = new(
            "report", "UserActionBar.Report", "fa-solid fa-fw fa-filter", true,
            _ => false,
            context =>
            {
                context.ShowReport();
                return Task.CompletedTask;
            });

        /// <summary>
        /// The only type whose selected test reads live state. It is non-removable, so it stays on
        /// the bar.
        /// </summary>
        public static readonly ToolbarButtonType Edit = new(
            "edit-mode", "UserActionBar.EditMode", "fa-solid fa-fw fa-memo-pad", false,
            context => context.IsEditingMobile,
            context => context.ToggleEditMobile());

        public static readonly ToolbarButtonType Search = new(
            "search", "UserActionBar.Search", "fa-solid fa-fw fa-search", true,
            _ => false,
            context =>
            {
                context.Search();
                return Task.CompletedTask;
            });

        public static readonly ToolbarButtonType Share = new(
            "share", "UserActionBar.Share", "fa-solid fa-fw fa-share-nodes", true,
            _ => false,
            context =>
            {
                context.Share();
                return Task.CompletedTask;
            });

        /// <summary>
        /// Non-removable. Outside reorder mode it opens the Execute menu, and inside reorder mode
        /// HandleButtonClick opens the Add menu for it instead.
        /// </summary>
        public static readonly ToolbarButtonType MoreActions = new(
            "more-actions", "UserActionBar.MoreActions", "fa-solid fa-fw fa-ellipsis", false,
            _ => false,
            context =>
            {
                context.ShowMoreActions();
                return Task.CompletedTask;
            });

        /// <summary>
        /// Holds all twelve types. It sets the menu order and is the lookup table for saved ids, so
        /// a type left out of it could neither be restored nor added.
        /// </summary>
        public static readonly ToolbarButtonType[] AllTypes =
        {
            MoreActions, Home, Pins, NavMode, Sync, BrainBox, AiChat, ToDo, Report, Edit, Search, Share
        };

        /// <summary>
        /// The eight types for a fresh or reset bar, each still subject to the platform check.
        /// </summary>
        public static readonly ToolbarButtonType[] DefaultOrder =
        {
            MoreActions, Home, Pins, AiChat, NavMode, Search, Sync, Edit
        };
    }

    /// <summary>
    /// Binds a type to one bar. Its properties are computed on every access, so each render sees
    /// the current icon and selected state.
    /// </summary>
    public class ToolbarButton
    {
        private readonly UserActionBar _context;
        private readonly ToolbarButtonType _type;

        public ToolbarButtonType Type => _type;

        public string Id => _type.Id;

        public string IconClass => _type.DynamicIconFunc == null
            ? _type.IconClass
            : _type.DynamicIconFunc(_context);

        public bool IsRemovable => _type.IsRemovable;

        public bool IsSelected => _type.IsSelectedFunc(_context);

        public ToolbarButton(ToolbarButtonType type, UserActionBar context)
        {
            _type = type;
            _context = context;
        }

        public Task ClickAsync() => _type.ClickAction(_context);
    }
}
