/*
 * Shows the active brain's thoughts as cards under date headings, in one of four view modes:
 * recently modified, recently accessed, created, or the current selection. A full reload
 * increments _loadGeneration, and every awaited fetch goes through AwaitOrAbort, so a load that a
 * newer one has overtaken throws away its result instead of writing stale data. The loaded list is
 * kept sorted newest-first by a mode-dependent sort date. It is held to a window of one batch, or
 * two batches plus one when newer items exist, and buttons page older or newer batches by date.
 * Events from the interaction and brain contexts drive full reloads, in-place refreshes with FLIP
 * reorder animations, scrolling to the active thought, and updates to the background and its
 * animation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Plugin.StoreReview;
using WelreLio.Client;
using WelreLio.Client.Data;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Request;
using WelreLio.Core.Response;
using WelreLio.Sys;
using VulcanShared.Commands;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages;
using Venus;
using Venus.Controls;
using Venus.Controls.Menu;
using static VulcanShared.Pages.VulcanInteractionManager;

namespace VulcanShared.Controls
{
    /// <summary>
    /// Builds its render tree by hand in BuildRenderTree and implements IAsyncDisposable.
    /// DisposeAsync detaches every event handler that InitializeAsync attached and stops the JS
    /// resize observer and background animation.
    /// </summary>
    public class CardsView : VenusComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// The loaded window of thoughts. After every change it is re-sorted descending by
        /// GetThoughtSortDate. Rendering reads only _groupedThoughts, which GroupThoughtsByDate
        /// derives from this list, so every code path that edits this list also rebuilds the
        /// groups.
        /// </summary>
        private List<Thought> _thoughts = new();
        private List<ThoughtGroup> _groupedThoughts = new();
        /// <summary>
        /// Starts true, so the first render shows the spinner until the first load in
        /// OnAfterRenderAsync finishes.
        /// </summary>
        private bool _isLoading = true;
        /// <summary>
        /// Older-side and newer-side paging have separate flags, so each button shows its own
        /// spinner and guards against being clicked again while its fetch runs.
        /// LoadMoreToFillBatchAsync also uses _isLoadingMore as its reentry guard.
        /// </summary>
        private bool _isLoadingMore = false;
        private bool _isLoadingNewer = false;
        /// <summary>
        /// Loads ask for batchSize + 1 ids, and the extra id, if returned, proves that more items
        /// exist beyond the window. TrimCenteredOnActiveThought also sets these flags to true when
        /// it cuts items off either end. _hasNewerItems also raises the window cap from batchSize
        /// to batchSize * 2 + 1.
        /// </summary>
        private bool _hasOlderItems = false;
        private bool _hasNewerItems = false;
        /// <summary>
        /// Menu data for the toolbar and for the right-click menu. Each is disposed before it is
        /// replaced and again in DisposeAsync.
        /// </summary>
        private MenuData _menuData;
        private MenuData _contextMenuData = new();
        private ContextPopover _contextPopover;
        private ElementReference _contentRef;
        private DotNetObjectReference<CardsView> _dotNetRef;
        /// <summary>
        /// A per-instance element id, so the JS background animator and the card-position capture
        /// act on this component's own content element. The "N" format gives 32 hex digits without
        /// hyphens.
        /// </summary>
        private string _contentId = $"recent-changes-{Guid.NewGuid():N}";
        private bool _isDisposed = false;
        /// <summary>
        /// Snapshots compared in CascadingStateChangeHandler to tell whether the cascading change
        /// altered the view mode or the detail level.
        /// </summary>
        private CardsDetailLevel _previousDetailLevel;
        private CardsViewMode _previousViewMode = CardsViewMode.Modified;
        /// <summary>
        /// Used for column counts until SetupResizeObserver measures the real width. At the Basic
        /// minimum card width of 400, this default gives two columns.
        /// </summary>
        private double _containerWidth = 800;
        /// <summary>
        /// Both background values are computed by UpdateBackgroundAsync. _titleBackgroundVal is the
        /// one painted behind the sticky section headings.
        /// </summary>
        private string _backgroundVal;
        private string _titleBackgroundVal;
        /// <summary>
        /// Records whether the JS background animator has been started, so start and stop are each
        /// issued at most once per state change.
        /// </summary>
        private bool _backimatorStarted = false;
        /// <summary>
        /// Set by the eviction handler when refreshed cards change index. OnAfterRenderAsync
        /// consumes them after the DOM has been updated, then clears them.
        /// </summary>
        private bool _flipAnimationPrepared = false;
        private HashSet<Guid> _pendingFlipThoughtIds = new();
        /// <summary>
        /// The last active thought already acted on. A scroll or access-insert happens only when
        /// the active id differs from this value.
        /// </summary>
        private Guid _lastActiveThoughtId = Guid.Empty;
        /// <summary>
        /// Animation length in milliseconds, passed to the JS "animateElementFlip" helper.
        /// </summary>
        private const int CardReorderAnimationDurationMs = 700;
        /// <summary>
        /// Controls whether cards show their last modifier. The user cache is handed to every card
        /// and emptied at the start of each full load.
        /// </summary>
        private bool _isMultiWriterBrain = false;
        private Dictionary<Guid, BrainUser> _sharedBrainUserCache = new();
        /// <summary>
        /// The load generation. Full reloads increment it with Interlocked.Increment. Partial
        /// operations such as paging, adding one thought or refreshing evicted thoughts only read
        /// it, so any full reload that starts while they await invalidates them.
        /// </summary>
        private int _loadGeneration;

        /// <summary>
        /// Awaits <paramref name="task"/> and aborts if another load started while it
        /// was in flight. This prevents a slow load from finishing *after* a newer
        /// reload and overwriting the fresh data with the stale snapshot.
        /// </summary>
        private async Task<T> AwaitOrAbort<T>(int loadId, Task<T> task)
        {
            // The awaited task always runs to completion, and the generation is checked only
            // afterwards. Example: load A captures 5, then load B increments the counter to 6;
            // when A's fetch returns, 5 != 6 and A throws instead of using its result.
            var result = await task;
            if (loadId != _loadGeneration)
            {
                throw new LoadSupersededException();
            }

            return result;
        }

        /// <summary>
        /// A private type, so callers can catch the superseded case separately from the general
        /// catch-all that swallows other failures.
        /// </summary>
        private sealed class LoadSupersededException : Exception
        {
        }

        /// <summary>
        /// One rendered section: its heading text and its thoughts, in the order they had in the
        /// sorted list.
        /// </summary>
        private record ThoughtGroup(string GroupName, List<Thought> Thoughts);

        /// <summary>
        /// Every piece of brain data, every setting, the theme, the detail level and the view mode
        /// is read through this cascading value. When it is null, the derived properties return
        /// null or their defaults, and InitializeAsync attaches no handlers.
        /// </summary>
        [CascadingParameter] public IInteractionContext InteractionContext { get; set; }

        /// <summary>
        /// The active brain context, sourced from <see cref="InteractionContext"/>.
        /// </summary>
        private BrainContext BrainContext => InteractionContext?.BrainContext;
        private BrainSettings BrainSettings => InteractionContext?.BrainSettings;

        /// <summary>
        /// The content-area theme from the cascading context.
        /// </summary>
        private Ixlerio.View.Theme ContentTheme => InteractionContext?.ContentAreaTheme;

        /// <summary>
        /// With no context, the component falls back to Basic detail and Modified mode. Both values
        /// feed batch size, card layout and sort-date selection.
        /// </summary>
        private CardsDetailLevel DetailLevel => InteractionContext?.CardsDetailLevel ?? CardsDetailLevel.Basic;
        private CardsViewMode ViewMode => InteractionContext?.CardsViewMode ?? CardsViewMode.Modified;

        [Inject] private BrainAccessEntryCache BrainAccessEntryCache { get; set; }

        [Inject] private VulcanConfiguration VC { get; set; }
        [Inject] private ImageRequestManager ImageRequestManager { get; set; }
        [Inject] private VulcanJS VulcanJS { get; set; }
        [Inject] private VenusJS VenusJS { get; set; }
        [Inject] private PageContainerLocator PageContainerLocator { get; set; }
        [Inject] private VulcanClientInfo ClientInfo { get; set; }
        [Inject] private VulcanCommandManager VulcanCommandManager { get; set; }
        [Inject] private VulcanInteractionManager VulcanInteractionManager { get; set; }

        [Inject] private ILocalizer Localizer { get; set; }

        /// <summary>
        /// Produces an outer flex column with the toolbar row and the scrollable content area, and
        /// then the ContextPopover as a following sibling. The fixed sequence numbers identify each
        /// call site for Blazor's diff, so a new call needs a number of its own.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex flex-col h-full w-full overflow-hidden");

            // Toolbar
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "flex items-center gap-2 h-8 shrink-0 pl-2 pr-[28px] border-b border-t border-vapp-border");
            // The toolbar component renders only when the menu has items. The bordered toolbar row
            // itself renders either way.
            if (_menuData != null && _menuData.MenuItems?.Count > 0)
            {
                builder.OpenComponent<MenuToolbar>(6);
                builder.AddComponentParameter(7, "MenuData", _menuData);
                builder.AddComponentParameter(8, "GroupButtons", true);
                builder.AddComponentParameter(9, "UseScrolling", false);
                builder.AddComponentParameter(10, "AllowWrap", false);
                builder.AddComponentParameter(11, "UseSmallButtons", true);
                builder.CloseComponent();
            }
            builder.CloseElement();

            // Content area
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "id", _contentId);
            builder.AddAttribute(15, "class", "flex-grow relative overflow-hidden");
            // The wallpaper, gradient or solid color from UpdateBackgroundAsync covers the whole
            // content area. The cards scroll inside an absolutely positioned child over this
            // background.
            builder.AddAttribute(16, "style", "background: " + _backgroundVal + "; background-size: cover; background-position: center;");

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "absolute inset-0 overflow-auto");
            // Bottom padding comes from a CSS variable that falls back to 0px when the variable is
            // not set.
            builder.AddAttribute(20, "style", "padding-bottom: var(--user-action-bar-reserve, 0px);");
            // Right-clicking anywhere in the scroll area opens the context popover at the cursor.
            // The preventDefault attribute on the following line keeps the browser's own menu from
            // appearing.
            builder.AddAttribute(21, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, ShowContextMenuAsync));
            builder.AddEventPreventDefaultAttribute(22, "oncontextmenu", true);
            // This reference is what the JS helpers receive for width measurement, resize
            // observation, scrolling a card into view and scrolling to the top.
            builder.AddElementReferenceCapture(24, value => _contentRef = value);

            // Exactly one of three states renders: a spinner while a full load runs, an
            // empty-state message when the list is empty, or the grouped cards.
            if (_isLoading)
            {
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "flex items-center justify-center h-full");
                builder.OpenComponent<Spinner>(28);
                builder.AddComponentParameter(29, "Size", "40px");
                builder.AddComponentParameter(30, "ContainerSize", "40px");
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if (_thoughts.Count == 0)
            {
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "flex items-center justify-center h-full");
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "text-center text-vapp-text-muted");
                builder.AddMarkupContent(37, "<i class=\"fas fa-inbox text-4xl mb-4 opacity-50\"></i>");
                builder.OpenElement(38, "p");
                builder.AddContent(40, Localizer["CardsView.NothingToDisplay"]);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // The newer-items bar appears only when the window does not reach the newest
                // items, for example after a centered load or a trim. "Go to today" discards the
                // window and reloads from the newest end.
                if (_hasNewerItems)
                {
                    builder.OpenElement(41, "div");
                    builder.AddAttribute(42, "class", "flex justify-center gap-2 py-4");

                    builder.OpenComponent<CompactButton>(44);
                    builder.AddComponentParameter(45, "FAIcon", _isLoadingNewer ? "fa-solid fa-spinner fa-spin" : "fa-solid fa-chevron-up");
                    builder.AddComponentParameter(46, "Label", _isLoadingNewer ? Localizer["CardsView.Loading"] : Localizer["CardsView.LoadNewer"]);
                    builder.AddComponentParameter(47, "ShowLabel", true);
                    builder.AddComponentParameter(48, "OnClickCallback", EventCallback.Factory.Create(this, new Func<Task>(LoadNewerAsync)));
                    builder.AddComponentParameter(49, "BgColorClasses", "bg-vusr-surface-3");
                    builder.AddComponentParameter(50, "HighlightBackgroundHoverColors", "hover:bg-vusr-btn-hover focus:bg-vusr-btn-hover");
                    builder.AddComponentParameter(51, "TextColorClasses", "text-vusr-text-primary");
                    builder.AddComponentParameter(52, "Class", "min-w-[100px]");
                    builder.CloseComponent();

                    builder.OpenComponent<CompactButton>(54);
                    builder.AddComponentParameter(55, "FAIcon", "fa-solid fa-calendar-day");
                    builder.AddComponentParameter(56, "Label", Localizer["CardsView.GoToToday"]);
                    builder.AddComponentParameter(57, "ShowLabel", true);
                    builder.AddComponentParameter(58, "OnClickCallback", EventCallback.Factory.Create(this, new Func<Task>(GoToTodayAsync)));
                    builder.AddComponentParameter(59, "BgColorClasses", "bg-vusr-surface-3");
                    builder.AddComponentParameter(60, "HighlightBackgroundHoverColors", "hover:bg-vusr-btn-hover focus:bg-vusr-btn-hover");
                    builder.AddComponentParameter(61, "TextColorClasses", "text-vusr-text-primary");
                    builder.AddComponentParameter(62, "Class", "min-w-[100px]");
                    builder.CloseComponent();

                    builder.CloseElement();
                }

                // Groups render in the order GroupThoughtsByDate built them. A thought that falls
                // into no group is in _thoughts but produces no card.
                foreach (var group in _groupedThoughts)
                {
                    builder.OpenElement(63, "div");
                    builder.AddAttribute(64, "class", "mb-6");

                    builder.OpenElement(66, "h2");
                    builder.AddAttribute(67, "class", "cards-view-section-title text-lg font-semibold mb-3");
                    builder.AddAttribute(68, "style", GetSectionTitleStyle());
                    builder.AddContent(70, group.GroupName);
                    builder.CloseElement();

                    builder.OpenElement(72, "div");
                    // The column count follows the measured container width, so the grid re-flows
                    // when OnResize updates _containerWidth.
                    builder.AddAttribute(73, "class", "grid gap-4 px-4 " + GetGridColumnsClass());
                    foreach (var thought in group.Thoughts)
                    {
                        builder.OpenElement(75, "div");
                        builder.AddAttribute(76, "class", "cards-view-card");
                        // The element id is what the scroll and FLIP helpers look up. Keying the
                        // wrapper by thought id lets Blazor move the existing element when the
                        // order changes, so the DOM element whose position was captured is the
                        // same one that gets animated.
                        builder.AddAttribute(77, "id", GetCardElementId(thought.Id));
                        builder.SetKey(thought.Id);
                        builder.OpenComponent<ThoughtOrLinkCard>(79);
                        builder.AddComponentParameter(80, "Source", (IAttachmentSource)thought);
                        builder.AddComponentParameter(81, "ShowLastModifier", _isMultiWriterBrain);
                        builder.AddComponentParameter(82, "SharedBrainUserCache", _sharedBrainUserCache);
                        builder.AddComponentParameter(83, "ShowIcon", GetShowIcon());
                        builder.AddComponentParameter(84, "IconOnOwnRow", GetIconOnOwnRow());
                        builder.AddComponentParameter(85, "ShowColors", GetShowColors());
                        builder.AddComponentParameter(86, "ShowTags", GetShowTags());
                        builder.AddComponentParameter(87, "ShowType", GetShowType());
                        builder.AddComponentParameter(88, "ShowLabel", GetShowLabel());
                        builder.AddComponentParameter(89, "ShowModificationDate", GetShowModificationDate());
                        // Passes the mode's sort date, so the date printed on the card matches the
                        // heading it sits under. For example, in Created mode the card shows the
                        // creation time rather than the modification time.
                        builder.AddComponentParameter(90, "ModificationDateOverride", (DateTime?)GetThoughtSortDate(thought));
                        builder.AddComponentParameter(91, "UseAbsoluteDate", true);
                        builder.AddComponentParameter(92, "ShowAttachmentCount", GetShowAttachmentCount());
                        builder.AddComponentParameter(93, "ShowAttachments", GetShowAttachments());
                        builder.AddComponentParameter(94, "MaxAttachmentsToShow", GetMaxAttachmentsToShow());
                        builder.AddComponentParameter(95, "ShowNotes", GetShowNotes());
                        builder.AddComponentParameter(96, "NotesMaxCharacters", GetNotesMaxCharacters());
                        builder.AddComponentParameter(97, "NotesMaxLines", GetNotesMaxLines());
                        builder.AddComponentParameter(98, "NotesHeadingScale", GetNotesHeadingScale());
                        builder.AddComponentParameter(99, "HeroIcon", GetHeroIcon());
                        builder.AddComponentParameter(100, "ShowNameOnHero", GetShowNameOnHero());
                        builder.AddComponentParameter(101, "ForceHeroOnTop", GetForceHeroOnTop());
                        builder.AddComponentParameter(102, "TwoSectionLayout", GetTwoSectionLayout());
                        builder.AddComponentParameter(103, "NotesPreviewLines", 5);
                        builder.AddComponentParameter(104, "NarrowWidthCutoff", 400);
                        builder.AddComponentParameter(105, "FirstColumnMaxWidth", 200);
                        builder.AddComponentParameter(106, "ShowShadow", true);
                        // Opacity and extra classes are computed per card, so the active thought
                        // renders fully opaque with a ring, and forgotten thoughts render dimmed.
                        builder.AddComponentParameter(107, "BackgroundOpacity", GetCardBackgroundOpacity(thought.Id));
                        builder.AddComponentParameter(108, "AdditionalCssClass", GetCardActiveClasses(thought.Id));
                        builder.CloseComponent();
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.CloseElement();
                }

                // The "load older" button appears when the last fetch returned more ids than the
                // batch size, or when trimming cut items off the older end.
                if (_hasOlderItems)
                {
                    builder.OpenElement(109, "div");
                    builder.AddAttribute(110, "class", "flex justify-center py-4");
                    builder.OpenComponent<CompactButton>(112);
                    builder.AddComponentParameter(113, "FAIcon", _isLoadingMore ? "fa-solid fa-spinner fa-spin" : "fa-solid fa-chevron-down");
                    builder.AddComponentParameter(114, "Label", _isLoadingMore ? Localizer["CardsView.Loading"] : Localizer["CardsView.LoadOlder"]);
                    builder.AddComponentParameter(115, "ShowLabel", true);
                    builder.AddComponentParameter(116, "OnClickCallback", EventCallback.Factory.Create(this, new Func<Task>(LoadOlderAsync)));
                    builder.AddComponentParameter(117, "BgColorClasses", "bg-vusr-surface-3");
                    builder.AddComponentParameter(118, "HighlightBackgroundHoverColors", "hover:bg-vusr-btn-hover focus:bg-vusr-btn-hover");
                    builder.AddComponentParameter(119, "TextColorClasses", "text-vusr-text-primary");
                    builder.AddComponentParameter(120, "Class", "min-w-[100px]");
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                // Adds an empty block 40% of the viewport high after the last group, so the scroll
                // area extends past the final cards.
                builder.AddMarkupContent(121, "<div class=\"h-[40vh]\"></div>");
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Context menu
            builder.OpenComponent<ContextPopover>(123);
            // The popover shows the CardsContextMenu items. Choosing any item calls
            // HideContextMenu, which closes the popover regardless of the command id.
            builder.AddAttribute(124, "PopoverContent", (RenderFragment)(popoverBuilder =>
            {
                popoverBuilder.OpenComponent<MenuListControl>(125);
                popoverBuilder.AddComponentParameter(126, "MenuData", _contextMenuData);
                popoverBuilder.AddComponentParameter(127, "IsPopup", true);
                popoverBuilder.AddComponentParameter(128, "OnMenuItemClickedAsync", new Func<string, Task>(HideContextMenu));
                popoverBuilder.CloseComponent();
            }));
            // Captured on first render. ShowContextMenuAsync and HideContextMenu call into this
            // reference directly.
            builder.AddComponentReferenceCapture(129, value => _contextPopover = (ContextPopover)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Attaches handlers, builds both menus and computes the background, all only when
        /// InteractionContext is present. No thoughts are loaded here. The first load happens in
        /// OnAfterRenderAsync, once the content element reference has been captured.
        /// </summary>
        protected override async Task InitializeAsync()
        {
            if (InteractionContext != null)
            {
                // The interaction manager is initialized before the menus are built, because both
                // GetMenuData calls receive it.
                VulcanInteractionManager.Initialize(InteractionContext, null, null, PageContainerLocator.Current);

                InteractionContext.CascadingStateChange +=
                    CascadingStateChangeHandler;

                // Evictions, selection changes and toolbar configuration changes each get their
                // own handler. DisposeAsync removes the same delegates.
                InteractionContext.DataEvicted += HandleDataEvictedAsync;

                InteractionContext.SelectionChanged += HandleSelectionChangedAsync;
                ClientInfo.ToolbarConfigChanged += HandleToolbarConfigChanged;

                if (BrainContext != null)
                {
                    // Forgotten-thought and private-thought changes share one handler, because
                    // either one changes which thoughts the brain queries return.
                    BrainContext.ForgottenThoughtsChanged += HandleForgottenOrPrivateThoughtsChangedAsync;
                    BrainContext.PrivateThoughtsChanged += HandleForgottenOrPrivateThoughtsChangedAsync;
                }

                // Takes snapshots before any change arrives, so the first cascading change is
                // compared against the initial mode and detail level rather than against field
                // defaults.
                _previousDetailLevel = DetailLevel;
                _previousViewMode = ViewMode;

                await LoadToolbarMenuDataAsync();
                _contextMenuData?.Dispose();
                // Any earlier context menu is disposed on the previous line before this one
                // replaces it.
                _contextMenuData = VulcanCommandManager.GetMenuData("CardsContextMenu", VulcanInteractionManager);

                // Initialize background values once
                await UpdateBackgroundAsync();
            }
        }

        /// <summary>
        /// Chooses among three cases. With no brain or no settings, both values are empty. With a
        /// content-sourced background, both values are the theme's background color, or the notes
        /// background color when there is no theme. Otherwise the content uses a wallpaper image or
        /// a gradient, and the headings get the thought background color at the plex fill opacity.
        /// </summary>
        private async Task UpdateBackgroundAsync()
        {
            if (BrainContext == null || BrainSettings == null)
            {
                _backgroundVal = "";
                _titleBackgroundVal = _backgroundVal;
                return;
            }

            if (BrainSettings.NavBackgroundSource == NavBackgroundSource.Content)
            {
                // Use ContentTheme (from cascading context) when available
                if (ContentTheme != null)
                {
                    var c = ContentTheme.BackgroundColor;
                    _backgroundVal = $"rgb({c.Red}, {c.Green}, {c.Blue})";
                }
                else
                {
                    _backgroundVal = BrainSettings.Colors.NotesBackground.ToCssRgba(1.0);
                }
                _titleBackgroundVal = _backgroundVal;
                return;
            }

            // The tuple's flag chooses between a dynamic-wallpaper request and a plain attachment
            // request. Both requests are made for the brain's user id.
            var (wallpaper, isDynamic) = await BrainContext.GetWallpaperAttachmentAsync(true);
            string wallpaperUrl = "";
            if (wallpaper != null)
            {
                var request = isDynamic
                    ? ImageRequest.ForDynamicWallpaperImage(wallpaper, BrainContext.Brain.UserId)
                    : ImageRequest.ForAttachment(wallpaper, BrainContext.Brain.UserId);
                // The image request is registered with the manager under this client and the
                // brain's visibility. The returned id becomes a URL under the configured resource
                // prefix.
                var requestId = ImageRequestManager.GetImageRequestId(
                    ClientInfo.ClientId, request, BrainContext.Brain.BrainVisibility);
                wallpaperUrl = $"{VC.ResourcePrefix}/image-request/{requestId}";
            }

            // A wallpaper URL takes precedence. Without one, the Horizontal gradient style gives a
            // linear gradient (top/bottom color, center color at 50%, top/bottom color). Every
            // other style gives a radial gradient from the center color to the top/bottom color.
            _backgroundVal = !string.IsNullOrEmpty(wallpaperUrl)
                ? $"url({wallpaperUrl})"
                : BrainSettings.PlexBackgroundGradientStyle != PlexBackgroundGradientStyle.Horizontal
                    ? $"radial-gradient(circle at center, {BrainSettings.Colors.PlexBackgroundCenter.ToCssRgba(1.0)} 0%, {BrainSettings.Colors.PlexBackgroundTopBottom.ToCssRgba(1.0)} 100%)"
                    : $"linear-gradient(0deg, {BrainSettings.Colors.PlexBackgroundTopBottom.ToCssRgba(1.0)} 0%, {BrainSettings.Colors.PlexBackgroundCenter.ToCssRgba(1.0)} 50%, {BrainSettings.Colors.PlexBackgroundTopBottom.ToCssRgba(1.0)} 100%)";
            // Headings get their own semi-transparent background, so they remain readable when
            // they stick over the wallpaper.
            _titleBackgroundVal =
                BrainSettings.Colors.ThoughtBackground.ToCssRgba(BrainSettings.PlexFillOpacityDecimal);
        }

        /// <summary>
        /// On first render only, it loads data, starts resize observation and starts the background
        /// animator, in that order. On every render it first runs any pending FLIP animation
        /// against the fresh DOM and then records card positions. That recording is the reference
        /// for the next reorder, which is why it comes after the animation.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                await LoadDataForCurrentModeAsync();
                await SetupResizeObserver();
                await StartBackimatorIfEnabledAsync();
            }

            // Run flip animations after DOM updates
            if (_flipAnimationPrepared && _pendingFlipThoughtIds.Count > 0)
            {
                await RunPendingCardAnimationsAsync();
            }

            // Capture current card positions for FLIP animations
            await CaptureCurrentCardPositionsAsync();
        }

        /// <summary>
        /// Starts only when the animator is enabled, not already running, and the background is not
        /// content-sourced. A JS failure is swallowed and leaves the flag false, so a later
        /// HandleBackimatorStateAsync call can try again.
        /// </summary>
        private async Task StartBackimatorIfEnabledAsync()
        {
            if (_backimatorStarted || BrainSettings == null || !BrainSettings.Backimator) return;
            if (BrainSettings.NavBackgroundSource == NavBackgroundSource.Content) return;
            try
            {
                await VulcanJS.StandaloneBackimatorInvokeVoidAsync("start", _contentId, BrainSettings.BackimatorConfig);
                _backimatorStarted = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// A stop that throws leaves _backimatorStarted true, so a later state change will try to
        /// stop it again.
        /// </summary>
        private async Task StopBackimatorAsync()
        {
            if (!_backimatorStarted) return;
            try
            {
                await VulcanJS.StandaloneBackimatorInvokeVoidAsync("stop", _contentId);
                _backimatorStarted = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Measures the initial width, then registers a .NET reference so JS can call OnResize, and
        /// re-renders with the measured width. If interop fails, the width stays at its default and
        /// _dotNetRef may stay null, in which case DisposeAsync skips unobserving.
        /// </summary>
        private async Task SetupResizeObserver()
        {
            try
            {
                _containerWidth = await VenusJS.GetElementWidthAsync(_contentRef);
                _dotNetRef = DotNetObjectReference.Create(this);
                await VenusJS.DomUtilsInvokeVoidAsync("observeResize", _contentRef, _dotNetRef);
                StateHasChanged();
            }
            catch
            {
            }
        }

        [JSInvokable]
        public async Task OnResize(double width)
        {
            if (Math.Abs(_containerWidth - width) > 1)
            {
                _containerWidth = width;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Despite the name, this runs synchronously. It places the popover at the mouse's viewport
        /// coordinates.
        /// </summary>
        private void ShowContextMenuAsync(MouseEventArgs e) => _contextPopover.ShowPopover(e.ClientX, e.ClientY);
        private Task HideContextMenu(string commandId)
        {
            _contextPopover.HidePopover();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads the client's toolbar configuration on every call, so it serves both initialization
        /// and config-change events. The old menu is disposed before the new one is assigned.
        /// </summary>
        private async Task LoadToolbarMenuDataAsync()
        {
            var config = await ClientInfo.GetToolbarConfigAsync();
            _menuData?.Dispose();
            _menuData = VulcanCommandManager.GetMenuDataWithCustomConfig("CardsToolbar", VulcanInteractionManager, config);
        }

        /// <summary>
        /// An async void event handler: it rebuilds the toolbar menu and then re-renders through
        /// the dispatcher.
        /// </summary>
        private async void HandleToolbarConfigChanged(object sender, EventArgs e)
        {
            await LoadToolbarMenuDataAsync();
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// A change in forgotten or private visibility can add or remove thoughts anywhere in the
        /// list, so the whole current mode is reloaded rather than patched.
        /// </summary>
        private async Task HandleForgottenOrPrivateThoughtsChangedAsync(object sender, bool a)
        {
            if (_isDisposed) return;
            // The reload is marshalled to the dispatcher because welrelio event may be raised off
            // the UI thread.
            await InvokeAsync(LoadDataForCurrentModeAsync);
        }

        /// <summary>
        /// Only Selection mode lists selected thoughts. In the other modes a selection change does
        /// not alter the list.
        /// </summary>
        private async Task HandleSelectionChangedAsync(object sender, EventArgs e)
        {
            if (_isDisposed) return;
            // Refresh content if in Selections mode
            if (ViewMode == CardsViewMode.Selection)
            {
                await InvokeAsync(LoadSelectionThoughtsAsync);
            }
        }

        /// <summary>
        /// A view-mode change triggers a full reload and returns early, which skips the background
        /// and animator updates below. Otherwise a detail-level change trims or tops up the list,
        /// and a change of active thought scrolls in Modified mode or inserts-and-scrolls in
        /// Accessed mode; Created and Selection modes do nothing for it here. The background, the
        /// animator state and a re-render are then refreshed on every non-mode change.
        /// </summary>
        private async void CascadingStateChangeHandler(object source, EventArgs args)
        {
            if (_previousViewMode != ViewMode)
            {
                _previousViewMode = ViewMode;
                await LoadDataForCurrentModeAsync();
                return;
            }
            else
            {
                // Only adjust items when detail level changes
                if (_previousDetailLevel != DetailLevel)
                {
                    _previousDetailLevel = DetailLevel;
                    AdjustItemsForDetailLevel();
                }

                // Scroll to active thought whenever it changes
                var currentActiveId = BrainContext?.ActiveThoughtId ?? Guid.Empty;
                // A cleared activation does not reset _lastActiveThoughtId. If the same thought
                // becomes active again after a clear, the ids are equal and nothing happens.
                if (currentActiveId != Guid.Empty && currentActiveId != _lastActiveThoughtId)
                {
                    _lastActiveThoughtId = currentActiveId;

                    if (ViewMode == CardsViewMode.Accessed)
                    {
                        // In Accessed mode, handle activation like a new access
                        await HandleAccessedModeActivationAsync(currentActiveId);
                    }
                    else if (ViewMode == CardsViewMode.Modified)
                    {
                        await ScrollToActiveThoughtAsync(currentActiveId);
                    }
                }
            }

            await UpdateBackgroundAsync();
            await HandleBackimatorStateAsync();
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// If the card is missing, AddThoughtToListAsync either inserts it into the current window
        /// or rebuilds the window centered on it. The thought can still be missing afterwards, for
        /// example when the fetch fails, the thought is hidden as private, or a newer load
        /// supersedes the add; in those cases no scroll is attempted.
        /// </summary>
        private async Task ScrollToActiveThoughtAsync(Guid thoughtId)
        {
            // First, try to add the thought to the list if needed
            if (!_thoughts.Any(t => t.Id == thoughtId))
            {
                await AddThoughtToListAsync(thoughtId);
            }

            // Now check again if we have it
            if (!_thoughts.Any(t => t.Id == thoughtId))
                return;

            try
            {
                var thoughtElementId = GetCardElementId(thoughtId);
                // Scrolls by element id within the content element. The helper's boolean result is
                // not used, and interop failures are ignored.
                await VenusJS.DomUtilsInvokeAsync<bool>("scrollToCardInView", _contentRef, thoughtElementId);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// In Accessed mode, activation counts as a fresh access. A thought already in the list is
        /// only scrolled to and keeps its position. A thought not in the list is fetched, skipped
        /// if it is hidden as private (ACType 1), stamped locally with the current UTC time as its
        /// activation time, and inserted at the top. No load generation is captured here.
        /// </summary>
        private async Task HandleAccessedModeActivationAsync(Guid thoughtId)
        {
            // In Accessed mode, activation simulates "recently accessed"
            // Load the thought if not present, set activation time, insert at top
            if (BrainContext == null)
                return;

            // Check if already in list
            if (_thoughts.Any(t => t.Id == thoughtId))
            {
                // Just scroll to it
                try
                {
                    var thoughtElementId = GetCardElementId(thoughtId);
                    await VenusJS.DomUtilsInvokeAsync<bool>("scrollToCardInView", _contentRef, thoughtElementId);
                }
                catch (Exception)
                {
                }

                return;
            }

            Thought newThought = null;

            // Load the thought
            try
            {
                var response = await BrainContext.GetThoughtAsync(thoughtId, false);
                if (response?.Thought == null)
                    return;
                newThought = response.Thought;
            }
            catch (Exception)
            {
                return;
            }

            // Respect private thoughts setting
            if (BrainContext.ShouldHidePrivateThoughts && newThought.ACType == 1)
                return;

            // Set activation time to now (this becomes the sort date for Accessed mode)
            newThought.ActivationDateTime = DateTime.UtcNow;

            // Insert at the top
            _thoughts.Insert(0, newThought);
            // The thought is stamped with the current time, so it is the newest item, and index 0
            // keeps the descending order. Clearing _hasNewerItems hides the "load newer" bar,
            // because the window now starts at the newest access.
            _hasNewerItems = false;
            _groupedThoughts = GroupThoughtsByDate(_thoughts);

            // Scroll to top (the newly activated thought)
            try
            {
                await VenusJS.DomUtilsInvokeVoidAsync("scrollToTop", _contentRef);
            }
            catch (Exception)
            {
            }

            StateHasChanged();
        }

        /// <summary>
        /// Reads the generation without incrementing it, so a full reload that starts during the
        /// fetch wins. A thought whose sort date lies outside the loaded range triggers a reload
        /// centered on it. For example, if loaded sort dates span day 1 to day 20, a thought at day
        /// 25 reloads around day 25, while one at day 10 is merged in place. When the list is
        /// empty, the range check is skipped and the thought is simply added.
        /// </summary>
        private async Task AddThoughtToListAsync(Guid thoughtId)
        {
            if (BrainContext == null)
                return;

            var loadId = _loadGeneration;

            try
            {
                var response = await AwaitOrAbort(loadId, BrainContext.GetThoughtAsync(thoughtId, false));
                if (response?.Thought == null)
                    return;

                var newThought = response.Thought;

                // Respect private thoughts setting
                if (BrainContext.ShouldHidePrivateThoughts && newThought.ACType == 1)
                    return;

                var newDate = GetThoughtSortDate(newThought);

                // If the new thought falls outside our loaded date range,
                // reload the dataset centered on it
                if (_thoughts.Count > 0)
                {
                    var oldestDate = _thoughts.Min(t => GetThoughtSortDate(t));
                    var newestDate = _thoughts.Max(t => GetThoughtSortDate(t));

                    if (newDate < oldestDate || newDate > newestDate)
                    {
                        await LoadCenteredOnThoughtAsync(thoughtId, newThought);
                        return;
                    }
                }

                if (!_thoughts.Any(t => t.Id == newThought.Id))
                {
                    _thoughts.Add(newThought);
                }

                // Re-sort to maintain correct order after adding new thought
                _thoughts = _thoughts.OrderByDescending(t => GetThoughtSortDate(t)).ToList();

                // Adjust list size
                var batchSize = GetBatchSize();
                // The cap matches what a centered load produces: batchSize on each side plus the
                // target itself. Example: at Basic level (batch 50) the cap is 101 when newer
                // items exist and 50 otherwise.
                var maxItems = _hasNewerItems ? batchSize * 2 + 1 : batchSize;
                if (_thoughts.Count > maxItems)
                {
                    TrimCenteredOnActiveThought(maxItems);
                }

                _groupedThoughts = GroupThoughtsByDate(_thoughts);

                await InvokeAsync(StateHasChanged);
            }
            catch (LoadSupersededException)
            {
                // A newer load has taken over.
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A full reload that clears the window, shows the spinner and fetches up to batchSize + 1
        /// ids on each side of the target's sort date. It keeps batchSize from each side plus the
        /// target, at most 2 * batchSize + 1 items. The two side fetches run one after the other,
        /// and each is checked against the generation.
        /// </summary>
        private async Task LoadCenteredOnThoughtAsync(Guid thoughtId, Thought targetThought)
        {
            if (BrainContext == null)
                return;

            var loadId = Interlocked.Increment(ref _loadGeneration);
            _isLoading = true;
            _thoughts.Clear();
            _groupedThoughts.Clear();

            await InvokeAsync(StateHasChanged);

            try
            {
                var targetDate = GetThoughtSortDate(targetThought);
                var batchSize = GetBatchSize();

                // Fetch thoughts equally from both directions
                var newerThanTarget = await AwaitOrAbort(loadId, BrainContext.GetThoughtIdsNewerThanAsync(targetDate, batchSize + 1));
                var olderThanTarget = await AwaitOrAbort(loadId, BrainContext.GetThoughtIdsOlderThanAsync(targetDate, batchSize + 1));

                // The ids from both sides and the target are merged. Distinct removes the target
                // if a side query also returned it, for example when another thought has the same
                // timestamp.
                var thoughtIds = newerThanTarget.Take(batchSize)
                    .Concat(new[] { (thoughtId, targetDate) })
                    .Concat(olderThanTarget.Take(batchSize))
                    .Select(x => x.Item1)
                    .Distinct()
                    .ToHashSet();

                var response = (await AwaitOrAbort(loadId, BrainContext.GetThoughtsAsync(thoughtIds, BrainContext.IncludeForgottenThoughts,
                    BrainContext.ShouldHidePrivateThoughts, false)));

                // The extra id on each side decides that side's button. Example: with batch 30, 31
                // newer ids means _hasNewerItems is true, while 12 newer ids means it is false.
                _hasNewerItems = newerThanTarget.Count > batchSize;
                _hasOlderItems = olderThanTarget.Count > batchSize;

                if (response?.Thoughts != null)
                {
                    // The order the service returns is not relied on. The list is re-sorted
                    // locally by the mode's sort date. Thoughts filtered out as forgotten or
                    // private simply do not appear, so the window can hold fewer items than the
                    // number of ids requested.
                    _thoughts = response.Thoughts.OrderByDescending(t => GetThoughtSortDate(t)).ToList();
                    _groupedThoughts = GroupThoughtsByDate(_thoughts);
                }
            }
            catch (LoadSupersededException)
            {
                // A newer load has taken over.
            }
            catch (Exception)
            {
            }

            // If another load has started since, it owns the list now; leave the
            // spinner to it rather than clearing it.
            if (loadId != _loadGeneration)
                return;

            _isLoading = false;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Eviction events are forwarded onto the component's dispatcher, so all reads and writes
        /// of _thoughts happen there.
        /// </summary>
        private async Task HandleDataEvictedAsync(object sender, DataChangedEventArgs e)
        {
            await InvokeAsync(() => HandleDataEvictedOnDispatcherAsync(sender, e));
        }

        /// <summary>
        /// Acts only on evicted thoughts that are currently loaded. Deletions are removed. Updates
        /// are re-fetched and merged by their new sort date. The handler reads the generation
        /// without incrementing it, so a full reload in progress discards this refresh. It returns
        /// without rendering when no card was removed, inserted or moved.
        /// </summary>
        private async Task HandleDataEvictedOnDispatcherAsync(object sender, DataChangedEventArgs e)
        {
            if (_isDisposed ||
                BrainContext == null ||
                e?.Evictor == null ||
                _thoughts.Count == 0)
            {
                return;
            }

            var loadId = _loadGeneration;

            // Records each card's index before any change, so it can later be compared with its
            // index after re-sorting to decide which cards get a FLIP animation.
            var previousOrder = new Dictionary<Guid, int>(_thoughts.Count);
            for (int i = 0; i < _thoughts.Count; i++)
            {
                previousOrder[_thoughts[i].Id] = i;
            }

            bool removedThoughts = false;
            var thoughtsToRefresh = new HashSet<Guid>();

            // Evictions for thoughts outside the loaded window are skipped, so they appear only
            // after a later load brings them in.
            foreach (var eviction in e.Evictor.Thoughts)
            {
                if (!_thoughts.Any(t => t.Id == eviction.Id))
                    continue;

                if (eviction.Delete)
                {
                    _thoughts.RemoveAll(t => t.Id == eviction.Id);
                    removedThoughts = true;
                    continue;
                }

                // The cached entity was updated. Refresh it from welrelio context
                // so the card reflects the new state and the list can be
                // re-sorted below.
                thoughtsToRefresh.Add(eviction.Id);
            }

            bool insertedOrMovedThoughts = false;

            if (thoughtsToRefresh.Count > 0)
            {
            try
            {
                var thoughtsResponse = await AwaitOrAbort(loadId, BrainContext.GetThoughtsAsync(
                    thoughtsToRefresh,
                    BrainContext.IncludeForgottenThoughts,
                    BrainContext.ShouldHidePrivateThoughts,
                    false));

                if (thoughtsResponse?.Thoughts != null && thoughtsResponse.Thoughts.Count > 0)
                {
                    // The active thought gets special handling. If its refreshed sort date falls
                    // outside the current range, the whole mode reloads from the newest end. The
                    // exception is a thought already at the newest edge that moves newer, or at
                    // the oldest edge that moves older; it stays and the list re-sorts. Example:
                    // range days 1 to 20, active at day 20 edited to day 21 stays; active at day
                    // 10 edited to day 21 reloads.
                    var activeId = BrainContext.ActiveThoughtId;
                    var refreshedActive = thoughtsResponse.Thoughts.FirstOrDefault(t => t.Id == activeId);

                    DateTime? currentMinDate = null;
                    DateTime? currentMaxDate = null;
                    DateTime? previousActiveSortDate = null;

                    if (_thoughts.Count > 0)
                    {
                        // The range is measured before the old copies are removed, so it still
                        // includes the refreshed thoughts' previous dates.
                        currentMinDate = _thoughts.Min(t => GetThoughtSortDate(t));
                        currentMaxDate = _thoughts.Max(t => GetThoughtSortDate(t));
                    }

                    if (refreshedActive != null)
                    {
                        var currentActive = _thoughts.FirstOrDefault(t => t.Id == activeId);
                        if (currentActive != null)
                            previousActiveSortDate = GetThoughtSortDate(currentActive);
                    }

                    if (refreshedActive != null &&
                        currentMaxDate != null &&
                        currentMinDate != null)
                    {
                        var refreshedDate = GetThoughtSortDate(refreshedActive);
                        bool outsideCurrentRange = refreshedDate < currentMinDate.Value ||
                                                   refreshedDate > currentMaxDate.Value;

                        bool shouldBumpOut =
                            outsideCurrentRange &&
                            !(previousActiveSortDate == currentMaxDate && refreshedDate > currentMaxDate.Value) &&
                            !(previousActiveSortDate == currentMinDate && refreshedDate < currentMinDate.Value);

                        if (shouldBumpOut)
                        {
                            await LoadDataForCurrentModeAsync();
                            return;
                        }
                    }

                    // When newer items are loaded, drop refreshed thoughts whose
                    // sort date now falls outside the loaded range.
                    var thoughtsToMerge = thoughtsResponse.Thoughts;
                    // When the window does not reach the newest items, a refreshed thought whose
                    // date now lies beyond either end belongs to an unloaded part of the list, so
                    // it is dropped and counted as a removal. When the window does start at the
                    // newest item, such a thought is kept and moves to the top.
                    if (_hasNewerItems && currentMinDate != null && currentMaxDate != null)
                    {
                        var thoughtsOutsideRange = new HashSet<Guid>();
                        foreach (var thought in thoughtsResponse.Thoughts)
                        {
                            var date = GetThoughtSortDate(thought);
                            if (date < currentMinDate.Value || date > currentMaxDate.Value)
                            {
                                thoughtsOutsideRange.Add(thought.Id);
                                removedThoughts = true;
                            }
                        }

                        thoughtsToMerge = thoughtsResponse.Thoughts
                            .Where(t => !thoughtsOutsideRange.Contains(t.Id))
                            .ToList();
                    }

                    // Old copies of every refreshed id are removed, including those filtered out
                    // above. The merged copies are inserted at the front, and the full re-sort
                    // below places them by date.
                    _thoughts.RemoveAll(t => thoughtsToRefresh.Contains(t.Id));

                    if (thoughtsToMerge.Count > 0)
                    {
                        _thoughts.InsertRange(0, thoughtsToMerge.OrderByDescending(t => GetThoughtSortDate(t)));
                        insertedOrMovedThoughts = true;
                    }
                }
            }
            catch (LoadSupersededException)
            {
                return;
            }
            catch (Exception)
            {
            }
            }

            // Without any removal or insertion, the list and groups stay as they are and no render
            // is requested.
            if (!removedThoughts && !insertedOrMovedThoughts)
            {
                return;
            }

            _thoughts = _thoughts.OrderByDescending(t => GetThoughtSortDate(t)).ToList();

            // Trimming uses the same cap as the other paths. It keeps the window centered on the
            // active thought and may set the has-newer or has-older flags.
            var batchSize = GetBatchSize();
            var maxItems = _hasNewerItems ? batchSize * 2 + 1 : batchSize;
            if (_thoughts.Count > maxItems)
            {
                TrimCenteredOnActiveThought(maxItems);
            }

            // Only refreshed thoughts that are still in the list and whose index changed are
            // animated. Deleted or trimmed thoughts have no new index and are skipped, and so are
            // deletions generally. The flag tells OnAfterRenderAsync to run the animation after
            // this render.
            if (insertedOrMovedThoughts)
            {
                var updatedOrder = new Dictionary<Guid, int>(_thoughts.Count);
                for (int i = 0; i < _thoughts.Count; i++)
                {
                    updatedOrder[_thoughts[i].Id] = i;
                }

                foreach (var id in thoughtsToRefresh)
                {
                    if (previousOrder.TryGetValue(id, out var oldIndex) &&
                        updatedOrder.TryGetValue(id, out var newIndex) &&
                        oldIndex != newIndex)
                    {
                        _pendingFlipThoughtIds.Add(id);
                    }
                }

                if (_pendingFlipThoughtIds.Count > 0)
                {
                    _flipAnimationPrepared = true;
                }
            }

            _groupedThoughts = GroupThoughtsByDate(_thoughts);

            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Runs FLIP animations on CardsView cards after DOM update.
        /// </summary>
        private async Task RunPendingCardAnimationsAsync()
        {
            if (_pendingFlipThoughtIds.Count == 0)
            {
                _flipAnimationPrepared = false;
                return;
            }

            var cardIds = _pendingFlipThoughtIds.Select(GetCardElementId).ToArray();

            try
            {
                await VenusJS.DomUtilsInvokeVoidAsync("animateElementFlip", cardIds, CardReorderAnimationDurationMs);
            }
            catch (Exception)
            {
            }
            finally
            {
                _pendingFlipThoughtIds.Clear();
                _flipAnimationPrepared = false;
            }
        }

        /// <summary>
        /// Skipped while disposed, while a full load shows the spinner, or when there are no cards.
        /// The helper's returned count is not used.
        /// </summary>
        private async Task CaptureCurrentCardPositionsAsync()
        {
            if (_isDisposed || _isLoading || _thoughts.Count == 0)
                return;

            // Capture positions of all CardsView cards for FLIP animations
            try
            {
                await VenusJS.DomUtilsInvokeAsync<int>("captureElementsBySelectorWithin", _contentId, ".cards-view-card");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Called after each non-mode cascading change. It stops the animator when the background
        /// is content-sourced or the animator is turned off, and otherwise starts it if it is not
        /// already running.
        /// </summary>
        private async Task HandleBackimatorStateAsync()
        {
            if (BrainSettings == null) return;
            if (BrainSettings.NavBackgroundSource == NavBackgroundSource.Content || !BrainSettings.Backimator)
                await StopBackimatorAsync();
            else if (!_backimatorStarted)
                await StartBackimatorIfEnabledAsync();
        }

        /// <summary>
        /// Batch size depends on detail level: 50 for Minimal and Basic, 30 for Standard, 20 for
        /// Full. Example: switching from Basic to Full with 50 items and no newer items gives a cap
        /// of 20, so the list is trimmed. Switching from Full to Basic with 20 items and more older
        /// items gives 20 &lt; 50, so a fill load starts without being awaited; its exceptions are
        /// caught inside it.
        /// </summary>
        private void AdjustItemsForDetailLevel()
        {
            var batchSize = GetBatchSize();
            var maxItems = _hasNewerItems ? batchSize * 2 + 1 : batchSize;

            if (_thoughts.Count > maxItems)
            {
                TrimCenteredOnActiveThought(maxItems);
                _groupedThoughts = GroupThoughtsByDate(_thoughts);
            }
            // If we have fewer items than batch size, trigger a load
            else if (_thoughts.Count < batchSize && _hasOlderItems && !_hasNewerItems)
            {
                _ = LoadMoreToFillBatchAsync();
            }
        }

        /// <summary>
        /// Keeps a contiguous run of maxItems around the active thought, or the newest items when
        /// there is no active thought in the list. It sets a has-more flag for each end it cut but
        /// never clears one. Example: 60 items, cap 50, active at index 40: start 40 - 25 = 15, but
        /// 15 + 50 &gt; 60, so start is 10; items 10 to 59 are kept and only _hasNewerItems is set.
        /// </summary>
        private void TrimCenteredOnActiveThought(int maxItems)
        {
            var activeId = BrainContext?.ActiveThoughtId ?? Guid.Empty;
            var activeIndex = activeId != Guid.Empty
                ? _thoughts.FindIndex(t => t.Id == activeId)
                : -1;

            int startIndex;
            int itemsToRemove = maxItems;

            if (activeIndex >= 0)
            {
                // Center the active thought: ~equal items before and after
                int halfBefore = maxItems / 2;
                startIndex = Math.Max(0, activeIndex - halfBefore);

                // Ensure we don't go past the end
                if (startIndex + maxItems > _thoughts.Count)
                    startIndex = Math.Max(0, _thoughts.Count - maxItems);
            }
            else
            {
                // Default: keep newest items
                startIndex = 0;
            }

            bool lostItemsBefore = startIndex > 0;
            // The Take count, held in itemsToRemove, is maxItems. Items after startIndex +
            // maxItems are the ones cut from the older end.
            bool lostItemsAfter = (startIndex + itemsToRemove) < _thoughts.Count;

            _thoughts = _thoughts.Skip(startIndex).Take(itemsToRemove).ToList();

            if (lostItemsBefore)
                _hasNewerItems = true;
            if (lostItemsAfter)
                _hasOlderItems = true;
        }

        /// <summary>
        /// Tops the list up to one batch by paging the current mode's list (most recently accessed,
        /// created or modified) from the current count.
        /// </summary>
        private async Task LoadMoreToFillBatchAsync()
        {
            if (BrainContext == null || _isLoadingMore)
                return;

            var batchSize = GetBatchSize();
            var itemsNeeded = batchSize - _thoughts.Count;
            if (itemsNeeded <= 0)
                return;

            var loadId = _loadGeneration;
            _isLoadingMore = true;
            await InvokeAsync(StateHasChanged);

            try
            {
                var currentTotal = _thoughts.Count;
                // The mode's list is read from the start again, and the first currentTotal entries
                // are skipped. This assumes the loaded items are that same prefix.
                var allThoughtIdsWithDates = await AwaitOrAbort(loadId, ViewMode switch
                {
                    CardsViewMode.Accessed => BrainContext.GetMostRecentlyAccessedThoughtIdsAsync(batchSize + 1),
                    CardsViewMode.Created => BrainContext.GetMostRecentlyCreatedThoughtIdsAsync(batchSize + 1),
                    _ => BrainContext.GetMostRecentlyModifiedThoughtIdsFromLogAsync(batchSize + 1)
                });
                var thoughtIdsWithDates = allThoughtIdsWithDates
                    .Skip(currentTotal)
                    .Take(itemsNeeded)
                    .ToList();

                WelreLio.Core.Response.ThoughtListResponse? response = null;
                if (thoughtIdsWithDates.Count > 0)
                {
                    response = (await AwaitOrAbort(loadId, BrainContext.GetThoughtsAsync(
                        thoughtIdsWithDates.Select(i => i.ThoughtId).ToHashSet(),
                        BrainContext.IncludeForgottenThoughts,
                        BrainContext.ShouldHidePrivateThoughts,
                        false)));
                }

                // The flag comes from the full id list rather than the skipped slice, so it
                // reports whether anything exists beyond the first batchSize entries of the mode's
                // list.
                _hasOlderItems = allThoughtIdsWithDates.Count > batchSize;

                if (response?.Thoughts != null)
                {
                    var existingIds = _thoughts.Select(t => t.Id).ToHashSet();
                    _thoughts.AddRange(response.Thoughts.Where(t => !existingIds.Contains(t.Id)));
                    _thoughts = _thoughts.OrderByDescending(t => GetThoughtSortDate(t)).ToList();
                    _groupedThoughts = GroupThoughtsByDate(_thoughts);
                }
            }
            catch (LoadSupersededException)
            {
                // A newer load has taken over.
            }
            catch (Exception)
            {
            }
            finally
            {
                _isLoadingMore = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// The _isDisposed check makes a second call a no-op. The flag is set first, so handlers
        /// already queued on the dispatcher see it and return. JS interop failures during teardown
        /// are swallowed, so the menus below are still disposed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;

            if (InteractionContext != null)
            {
                InteractionContext.CascadingStateChange -= CascadingStateChangeHandler;
                InteractionContext.DataEvicted -= HandleDataEvictedAsync;
                InteractionContext.SelectionChanged -= HandleSelectionChangedAsync;
            }

            if (BrainContext != null)
            {
                BrainContext.ForgottenThoughtsChanged -= HandleForgottenOrPrivateThoughtsChangedAsync;
                BrainContext.PrivateThoughtsChanged -= HandleForgottenOrPrivateThoughtsChangedAsync;
            }

            ClientInfo.ToolbarConfigChanged -= HandleToolbarConfigChanged;

            try
            {
                await StopBackimatorAsync();
                if (_dotNetRef != null)
                {
                    await VenusJS.DomUtilsInvokeVoidAsync("unobserveResize", _contentRef);
                    _dotNetRef.Dispose();
                }
            }
            catch
            {
            }

            _menuData?.Dispose();
            _contextMenuData?.Dispose();
        }

        /// <summary>
        /// The single entry point for a full reload. It first refreshes the multi-writer flag: more
        /// than one Writer or Admin entry, such as one Admin and one Writer, turns on last-modifier
        /// display. It then empties the user cache and dispatches on the view mode; a mode not
        /// listed loads nothing.
        /// </summary>
        private async Task LoadDataForCurrentModeAsync()
        {
            // Re-check if this brain has multiple writers for last-modifier attribution
            if (BrainContext?.Brain is { } brain)
            {
                // More than one read-write or admin entry marks welrelio as multi-writer, which
                // turns on last-modifier display on the cards.
                var entries = await BrainAccessEntryCache.GetBrainAccessEntriesForBrainAsync(BrainContext.BrainId);
                _isMultiWriterBrain = entries.Count(e =>
                    e.AccessType == AccessType.Writer || e.AccessType == AccessType.Admin) > 1;
            }
            else
            {
                _isMultiWriterBrain = false;
            }

            // Clear shared-brain user cache so user names are re-resolved from the new BrainContext
            _sharedBrainUserCache.Clear();

            switch (ViewMode)
            {
                case CardsViewMode.Modified:
                    await LoadRecentThoughtsAsync();
                    break;
                case CardsViewMode.Accessed:
                    await LoadAccessedThoughtsAsync();
                    break;
                case CardsViewMode.Created:
                    await LoadCreatedThoughtsAsync();
                    break;
                case CardsViewMode.Selection:
                    await LoadSelectionThoughtsAsync();
                    break;
            }
        }

        /// <summary>
        /// Richer detail levels get smaller batches. The same value sets fetch sizes, trim caps and
        /// fill targets, so changing it affects paging as well as rendering.
        /// </summary>
        private int GetBatchSize()
        {
            return DetailLevel switch
            {
                CardsDetailLevel.Minimal => 50,
                CardsDetailLevel.Basic => 50,
                CardsDetailLevel.Standard => 30,
                CardsDetailLevel.Full => 20,
                _ => 20
            };
        }

        /// <summary>
        /// The shared load pattern: with no brain it only stops the spinner. Otherwise it
        /// increments the generation, resets the window and both flags, renders the spinner,
        /// fetches batchSize + 1 ids from the modification log, loads the first batchSize thoughts,
        /// and sets _hasOlderItems from the extra id.
        /// </summary>
        private async Task LoadRecentThoughtsAsync()
        {
            if (BrainContext == null)
            {
                _isLoading = false;
                return;
            }

            var loadId = Interlocked.Increment(ref _loadGeneration);
            _isLoading = true;
            _thoughts.Clear();
            _groupedThoughts.Clear();
            _hasOlderItems = false;
            _hasNewerItems = false;
            StateHasChanged();

            try
            {
                var batchSize = GetBatchSize();


                var thoughtIdsWithDates =
                    (await AwaitOrAbort(loadId, BrainContext.GetMostRecentlyModifiedThoughtIdsFromLogAsync(batchSize + 1)));
                var thoughtIds = thoughtIdsWithDates.Take(batchSize).ToList();

                WelreLio.Core.Response.ThoughtListResponse? response = null;
                if (thoughtIds.Count > 0)
                {
                    response = (await AwaitOrAbort(loadId, BrainContext.GetThoughtsAsync(
                        thoughtIds.Select(x => x.ThoughtId).ToHashSet(),
                        BrainContext.IncludeForgottenThoughts,
                        BrainContext.ShouldHidePrivateThoughts,
                        false)));
                }

                _hasOlderItems = thoughtIdsWithDates.Count > batchSize;

                if (response?.Thoughts != null)
                {
                    _thoughts = response.Thoughts.OrderByDescending(t => GetThoughtSortDate(t)).ToList();
                    _groupedThoughts = GroupThoughtsByDate(_thoughts);
                }
            }
            catch (LoadSupersededException)
            {
                // A newer load has taken over.
            }
            catch (Exception)
            {
            }

            // If another load has started since, it owns the list now; leave the
            // spinner to it rather than clearing it.
            if (loadId != _loadGeneration)
                return;

            _isLoading = false;
            StateHasChanged();
        }

        /// <summary>
        /// The same pattern as LoadRecentThoughtsAsync, with ids ordered by most recent access.
        /// Cards are then sorted by activation time, falling back to modification time.
        /// </summary>
        private async Task LoadAccessedThoughtsAsync()
        {
            if (BrainContext == null)
            {
                _isLoading = false;
                return;
            }

            var loadId = Interlocked.Increment(ref _loadGeneration);
            _isLoading = true;
            _thoughts.Clear();
            _groupedThoughts.Clear();
            _hasOlderItems = false;
            _hasNewerItems = false;
            StateHasChanged();


            try
            {
                var batchSize = GetBatchSize();

                var thoughtIdsWithDates = (await AwaitOrAbort(loadId, BrainContext.GetMostRecentlyAccessedThoughtIdsAsync(batchSize + 1))).ToList();
                var thoughtIds = thoughtIdsWithDates.Take(batchSize).ToList();

                WelreLio.Core.Response.ThoughtListResponse? response = null;
                if (thoughtIds.Count > 0)
                {
                    response = (await AwaitOrAbort(loadId, BrainContext.GetThoughtsAsync(
                        thoughtIds.Select(x => x.ThoughtId).ToHashSet(),
                        BrainContext.IncludeForgottenThoughts,
                        BrainContext.ShouldHidePrivateThoughts,
                        false)));
                }

                _hasOlderItems = thoughtIdsWithDates.Count > batchSize;

                if (response?.Thoughts != null)
                {
                    _thoughts = response.Thoughts.OrderByDescending(t => GetThoughtSortDate(t)).ToList();
                    _groupedThoughts = GroupThoughtsByDate(_thoughts);
                }
            }
            catch (LoadSupersededException)
            {
                // A newer load has taken over.
            }
            catch (Exception)
            {
            }

            // If another load has started since, it owns the list now; leave the
            // spinner to it rather than clearing it.
            if (loadId != _loadGeneration)
                return;

            _isLoading = false;
            StateHasChanged();
        }

        /// <summary>
        /// The same pattern again, with ids ordered by creation, and cards sorted by creation time.
        /// </summary>
        private async Task LoadCreatedThoughtsAsync()
        {
            if (BrainContext == null)
            {
                _isLoading = false;
                return;
            }

            var loadId = Interlocked.Increment(ref _loadGeneration);
            _isLoading = true;
            _thoughts.Clear();
            _groupedThoughts.Clear();
            _hasOlderItems = false;
            _hasNewerItems = false;
            StateHasChanged();


            try
            {
                var batchSize = GetBatchSize();

                var thoughtIdsWithDates =
                    (await AwaitOrAbort(loadId, BrainContext.GetMostRecentlyCreatedThoughtIdsAsync(batchSize + 1))).ToList();
                var thoughtIds = thoughtIdsWithDates.Take(batchSize).ToList();

                WelreLio.Core.Response.ThoughtListResponse? response = null;
                if (thoughtIds.Count > 0)
                {
                    response = (await AwaitOrAbort(loadId, BrainContext.GetThoughtsAsync(
                        thoughtIds.Select(x => x.ThoughtId).ToHashSet(),
                        BrainContext.IncludeForgottenThoughts,
                        BrainContext.ShouldHidePrivateThoughts,
                        false)));
                }

                _hasOlderItems = thoughtIdsWithDates.Count > batchSize;

                if (response?.Thoughts != null)
                {
                    _thoughts = response.Thoughts.OrderByDescending(t => GetThoughtSortDate(t)).ToList();
                    _groupedThoughts = GroupThoughtsByDate(_thoughts);
                }
            }
            catch (LoadSupersededException)
            {
                // A newer load has taken over.
            }
            catch (Exception)
            {
            }

            // If another load has started since, it owns the list now; leave the
            // spinner to it rather than clearing it.
            if (loadId != _loadGeneration)
                return;

            _isLoading = false;
            StateHasChanged();
        }

        /// <summary>
        /// Increments the generation so that any in-flight mode load drops its result, but captures
        /// no id of its own. The body has no awaits, so it finishes before another load can
        /// interleave. The selection has no paging, so both has-more flags stay false. Only the
        /// private filter is applied; forgotten selected thoughts are still shown.
        /// </summary>
        private async Task LoadSelectionThoughtsAsync()
        {
            Interlocked.Increment(ref _loadGeneration);
            _isLoading = true;
            _thoughts.Clear();
            _groupedThoughts.Clear();
            _hasOlderItems = false;
            _hasNewerItems = false;
            StateHasChanged();

            try
            {
                var selectedThoughts = InteractionContext?.GetSelectedThoughts() ?? new List<Thought>();

                if (BrainContext != null && BrainContext.ShouldHidePrivateThoughts)
                {
                    // Private thoughts (ACType 1) are hidden here the same way welrelio queries
                    // hide them in other modes.
                    selectedThoughts = selectedThoughts.Where(t => t.ACType != 1).ToList();
                }

                if (selectedThoughts.Count > 0)
                {
                    _thoughts = selectedThoughts.OrderByDescending(t => GetThoughtSortDate(t)).ToList();
                    _groupedThoughts = GroupThoughtsByDate(_thoughts);
                }
            }
            catch (Exception)
            {
            }

            _isLoading = false;
            StateHasChanged();
        }

        /// <summary>
        /// Returns early without a brain, while a load-more is running, when the older side is
        /// exhausted, or when the list is empty, because ExtendListAsync needs a boundary date. The
        /// finally block always clears the spinner, whether the extension succeeded, was superseded
        /// or failed.
        /// </summary>
        private async Task LoadOlderAsync()
        {
            if (BrainContext == null || _isLoadingMore || !_hasOlderItems || _thoughts.Count == 0)
                return;

            var loadId = _loadGeneration;
            _isLoadingMore = true;
            StateHasChanged();

            try
            {
                await ExtendListAsync(loadId, fetchOlder: true);
            }
            catch (LoadSupersededException)
            {
                // A newer load has taken over.
            }
            catch (Exception)
            {
            }
            finally
            {
                _isLoadingMore = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// The newer-side counterpart of LoadOlderAsync, guarded by its own flag, so an older fetch
        /// and a newer fetch can run at the same time.
        /// </summary>
        private async Task LoadNewerAsync()
        {
            if (BrainContext == null || _isLoadingNewer || !_hasNewerItems || _thoughts.Count == 0)
                return;

            var loadId = _loadGeneration;
            _isLoadingNewer = true;
            StateHasChanged();

            try
            {
                await ExtendListAsync(loadId, fetchOlder: false);
            }
            catch (LoadSupersededException)
            {
                // A newer load has taken over.
            }
            catch (Exception)
            {
            }
            finally
            {
                _isLoadingNewer = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Extends the loaded list with one batch of thoughts fetched from the
        /// older (<paramref name="fetchOlder"/> = true) or newer side of the current
        /// window.
        /// </summary>
        private async Task ExtendListAsync(int loadId, bool fetchOlder)
        {
            var batchSize = GetBatchSize();
            // The list must be non-empty here; both callers check this before calling.
            var boundaryDate = fetchOlder
                ? _thoughts.Min(t => GetThoughtSortDate(t))
                : _thoughts.Max(t => GetThoughtSortDate(t));

            var fetchedIds = fetchOlder
                ? await AwaitOrAbort(loadId, BrainContext.GetThoughtIdsOlderThanAsync(boundaryDate, batchSize + 1))
                : await AwaitOrAbort(loadId, BrainContext.GetThoughtIdsNewerThanAsync(boundaryDate, batchSize + 1));
            var thoughtIds = fetchedIds.Take(batchSize).ToList();

            WelreLio.Core.Response.ThoughtListResponse? response = null;
            if (thoughtIds.Count > 0)
            {
                response = (await AwaitOrAbort(loadId, BrainContext.GetThoughtsAsync(
                    thoughtIds.Select(x => x.ThoughtId).ToHashSet(),
                    BrainContext.IncludeForgottenThoughts,
                    BrainContext.ShouldHidePrivateThoughts,
                    false)));
            }

            if (fetchOlder)
            {
                _hasOlderItems = fetchedIds.Count > batchSize;
            }
            else
            {
                _hasNewerItems = fetchedIds.Count > batchSize;
            }

            if (response?.Thoughts != null)
            {
                var existingIds = _thoughts.Select(t => t.Id).ToHashSet();
                _thoughts.AddRange(response.Thoughts.Where(t => !existingIds.Contains(t.Id)));
                _thoughts = _thoughts.OrderByDescending(t => GetThoughtSortDate(t)).ToList();
                _groupedThoughts = GroupThoughtsByDate(_thoughts);
            }
        }

        /// <summary>
        /// Discards any centered or paged window and reloads the current mode from its newest end.
        /// Selection mode has no date window, so it is left alone.
        /// </summary>
        public async Task GoToTodayAsync()
        {
            // Don't apply to Selections mode
            if (ViewMode == CardsViewMode.Selection)
                return;

            await InvokeAsync(LoadDataForCurrentModeAsync);
        }

        /// <summary>
        /// Reacts to the active thought according to the mode. Accessed mode inserts it as the
        /// latest access, Selection mode adds it to the selection if its card is missing, and
        /// Modified and Created modes scroll to it, pulling it into the window first if needed.
        /// Nothing happens when no thought is active.
        /// </summary>
        public async Task GoToActiveThoughtAsync()
        {
            // Scroll to the active thought (InvokeAsync handles thread marshaling)
            await InvokeAsync(async () =>
            {
                var activeThoughtId = BrainContext?.ActiveThoughtId ?? Guid.Empty;


                if (activeThoughtId == Guid.Empty)
                {
                    return;
                }

                // Handle mode-specific behavior
                if (ViewMode == CardsViewMode.Accessed)
                {
                    await HandleAccessedModeActivationAsync(activeThoughtId);
                }
                else if (ViewMode == CardsViewMode.Selection)
                {
                    // Add the thought to selection if not already present
                    if (!_thoughts.Any(t => t.Id == activeThoughtId))
                    {
                        await AddActiveThoughtToSelectionAsync(activeThoughtId);
                    }

                    return;
                }
                else
                {
                    // Modified and Created modes: scroll to the thought in place
                    await ScrollToActiveThoughtAsync(activeThoughtId);
                    return;
                }
            });
        }

        /// <summary>
        /// Builds the new selection from the current ids plus the new one. It writes the selection
        /// back and then reloads the selection list directly. An id already in the selection causes
        /// no write and no reload.
        /// </summary>
        private async Task AddActiveThoughtToSelectionAsync(Guid thoughtId)
        {
            if (InteractionContext == null)
                return;

            // Get current selection, add new thought, and update
            var currentSelection = InteractionContext.GetSelectedThoughts().Select(t => t.Id).ToList();
            if (!currentSelection.Contains(thoughtId))
            {
                currentSelection.Add(thoughtId);
                await InteractionContext.SetSelectedThoughtIdsAsync(currentSelection, false, false);
                // Reload to include the new thought
                await LoadSelectionThoughtsAsync();
            }
        }

        /// <summary>
        /// Buckets thoughts by the local calendar date of their sort date, relative to
        /// DateTime.Today. The order is Today, Yesterday, weekday names for 2 to 6 days ago, one
        /// bucket for 7 to 30 days ago, the earlier days of the month containing the cutoff, then
        /// one bucket per earlier month, newest first. Where preserves input order, so each bucket
        /// stays sorted. A thought dated after today matches no bucket and gets no card.
        /// </summary>
        private List<ThoughtGroup> GroupThoughtsByDate(List<Thought> thoughts)
        {
            var groups = new List<ThoughtGroup>();
            if (thoughts.Count == 0)
                return groups;

            var today = DateTime.Today;
            var yesterday = today.AddDays(-1);
            var sevenDaysAgo = today.AddDays(-7);
            var cutoff = today.AddDays(-30);
            // cutoffMonth is the first day of the month containing the cutoff. Example: if the
            // cutoff falls on the 12th of its month, days 1 to 11 of that month go to the "earlier
            // in month" bucket, and anything before the 1st goes into month-and-year buckets.
            var cutoffMonth = new DateTime(cutoff.Year, cutoff.Month, 1);

            // Convert UTC to local for grouping
            DateTime Local(Thought t) => GetThoughtSortDate(t).ToLocalTime().Date;

            // Today
            var todayItems = thoughts.Where(t => Local(t) == today).ToList();
            if (todayItems.Count > 0)
                groups.Add(new ThoughtGroup(Localizer["CardsView.Today"], todayItems));

            // Yesterday
            var yesterdayItems = thoughts.Where(t => Local(t) == yesterday).ToList();
            if (yesterdayItems.Count > 0)
                groups.Add(new ThoughtGroup(Localizer["CardsView.Yesterday"], yesterdayItems));

            // Day names for the past 7 days (excluding today and yesterday)
            for (int i = 2; i <= 6; i++)
            {
                var targetDate = today.AddDays(-i);
                var items = thoughts.Where(t => Local(t) == targetDate).ToList();
                if (items.Count > 0)
                {
                    // Weekday names and, below, month names come from the current culture's date
                    // formatting. The fixed headings come from the localizer.
                    var dayName = targetDate.ToString("dddd");
                    groups.Add(new ThoughtGroup(dayName, items));
                }
            }

            // Previous 30 Days (7-30 days ago)
            var last30Days = thoughts.Where(t => Local(t) <= sevenDaysAgo && Local(t) >= cutoff).ToList();
            if (last30Days.Count > 0)
                groups.Add(new ThoughtGroup(Localizer["CardsView.Previous30Days"], last30Days));

            // Remaining days from the cutoff month
            var remainingInMonth = thoughts.Where(t =>
            {
                var date = Local(t);
                return date < cutoff && date.Year == cutoff.Year && date.Month == cutoff.Month;
            }).ToList();
            if (remainingInMonth.Count > 0)
            {
                var monthName = cutoff.ToString("MMMM");
                groups.Add(new ThoughtGroup(Localizer.Format("CardsView.EarlierInMonth", monthName), remainingInMonth));
            }

            // Month/Year grouping for earlier thoughts
            var earlierThoughts = thoughts.Where(t => Local(t) < cutoffMonth).ToList();
            var monthGroups = earlierThoughts
                .GroupBy(t =>
                {
                    var d = Local(t);
                    return new { d.Year, d.Month };
                })
                .OrderByDescending(g => g.Key.Year)
                .ThenByDescending(g => g.Key.Month);

            foreach (var monthGroup in monthGroups)
            {
                var monthDate = new DateTime(monthGroup.Key.Year, monthGroup.Key.Month, 1);
                var groupName = monthDate.ToString("MMMM yyyy");
                groups.Add(new ThoughtGroup(groupName, monthGroup.ToList()));
            }

            return groups;
        }

        /// <summary>
        /// The single sort key used for ordering, date ranges, paging boundaries, grouping and the
        /// date shown on cards. Accessed mode uses activation time, falling back to
        /// display-modification time and then modification time. Created mode uses creation time.
        /// Every other mode, Selection included, uses display-modification time, falling back to
        /// modification time.
        /// </summary>
        private DateTime GetThoughtSortDate(Thought thought)
        {
            if (ViewMode == CardsViewMode.Accessed)
            {
                return thought.ActivationDateTime ?? thought.DisplayModificationDateTime ?? thought.ModificationDateTime;
            }
            else if (ViewMode == CardsViewMode.Created)
            {
                return thought.CreationDateTime;
            }
            else
            {
                // Modified mode uses DisplayModificationDateTime to ensure grouping matches database query order
                return thought.DisplayModificationDateTime ?? thought.ModificationDateTime;
            }
        }

        private int GetMinCardWidth()
        {
            return DetailLevel switch
            {
                CardsDetailLevel.Minimal => 300,
                CardsDetailLevel.Basic => 400,
                CardsDetailLevel.Standard => 500,
                CardsDetailLevel.Full => 700,
                _ => 400
            };
        }

        /// <summary>
        /// Column count is the container width divided by the level's minimum card width, rounded
        /// down and clamped to 1 through 6. Example: 1210 px at Standard (500) gives 2 columns, and
        /// 3000 px at Minimal (300) gives 10, which is clamped to 6.
        /// </summary>
        private string GetGridColumnsClass()
        {
            var minCardWidth = GetMinCardWidth();
            var columns = Math.Max(1, (int)(_containerWidth / minCardWidth));
            columns = Math.Min(columns, 6); // Max 6 columns

            return columns switch
            {
                1 => "grid-cols-1",
                2 => "grid-cols-2",
                3 => "grid-cols-3",
                4 => "grid-cols-4",
                5 => "grid-cols-5",
                6 => "grid-cols-6",
                _ => "grid-cols-1"
            };
        }

        private bool GetShowIcon()
        {
            // All detail levels show icon
            return true;
        }

        private bool GetIconOnOwnRow()
        {
            // Basic and Standard show icon on own row
            return DetailLevel == CardsDetailLevel.Basic || DetailLevel == CardsDetailLevel.Standard;
        }

        private bool GetShowColors()
        {
            return false;
        }

        /// <summary>
        /// These comparisons use the enums' underlying integer values, so their results depend on
        /// the declaration order of CardsDetailLevel.
        /// </summary>
        private bool GetShowTags()
        {
            return (int)DetailLevel >= (int)CardsDetailLevel.Minimal;
        }

        private bool GetShowType()
        {
            return (int)DetailLevel >= (int)CardsDetailLevel.Minimal;
        }

        private bool GetShowLabel()
        {
            return (int)DetailLevel >= (int)CardsDetailLevel.Minimal;
        }

        private bool GetShowModificationDate()
        {
            return (int)DetailLevel >= (int)CardsDetailLevel.Basic;
        }

        /// <summary>
        /// Only Minimal cards show an attachment count, where GetShowAttachments compares against
        /// Basic.
        /// </summary>
        private bool GetShowAttachmentCount()
        {
            return DetailLevel == CardsDetailLevel.Minimal;
        }

        private bool GetShowAttachments()
        {
            return (int)DetailLevel >= (int)CardsDetailLevel.Basic;
        }

        private bool GetTwoSectionLayout()
        {
            return (int)DetailLevel >= (int)CardsDetailLevel.Basic;
        }

        private bool GetShowNotes()
        {
            return (int)DetailLevel >= (int)CardsDetailLevel.Basic;
        }

        /// <summary>
        /// Zero for levels that are not listed, so Minimal and Full cards get no attachment strip
        /// limit here.
        /// </summary>
        private int GetMaxAttachmentsToShow()
        {
            return DetailLevel switch
            {
                CardsDetailLevel.Basic => 3,
                CardsDetailLevel.Standard => 7,
                _ => 0
            };
        }

        /// <summary>
        /// Character and line limits on note previews grow with the detail level. Levels that are
        /// not listed get 0.
        /// </summary>
        private int GetNotesMaxCharacters()
        {
            return DetailLevel switch
            {
                CardsDetailLevel.Basic => 200,
                CardsDetailLevel.Standard => 500,
                CardsDetailLevel.Full => 2000,
                _ => 0
            };
        }

        private int GetNotesMaxLines()
        {
            return DetailLevel switch
            {
                CardsDetailLevel.Basic => 3,
                CardsDetailLevel.Standard => 7,
                CardsDetailLevel.Full => 30,
                _ => 0
            };
        }

        private double GetNotesHeadingScale()
        {
            return DetailLevel switch
            {
                CardsDetailLevel.Basic => 0.15,
                CardsDetailLevel.Standard => 0.15,
                _ => 0
            };
        }

        /// <summary>
        /// Full is the only level that uses the hero layout with the name shown on it.
        /// </summary>
        private bool GetHeroIcon()
        {
            return DetailLevel == CardsDetailLevel.Full;
        }

        private bool GetShowNameOnHero()
        {
            return DetailLevel == CardsDetailLevel.Full;
        }

        private bool GetForceHeroOnTop()
        {
            // Always display hero at top in Full view for consistency
            return DetailLevel == CardsDetailLevel.Full;
        }

        /// <summary>
        /// Headings take their text color from the theme or the notes foreground when the
        /// background is content-sourced. Over a wallpaper or gradient they use thought text with a
        /// three-layer shadow in the thought background color. All headings then get the title
        /// background and sticky positioning, so each group's title stays pinned at the top of the
        /// scroll area while its cards pass beneath.
        /// </summary>
        private string GetSectionTitleStyle()
        {
            if (BrainSettings == null)
                return "";

            string style;
            if (BrainSettings.NavBackgroundSource == NavBackgroundSource.Content)
            {
                if (ContentTheme != null)
                {
                    var tc = ContentTheme.TextColor;
                    style = $"color: rgb({tc.Red}, {tc.Green}, {tc.Blue});";
                }
                else
                {
                    var textColor = BrainSettings.Colors.NotesForeground.ToCssRgba(1.0);
                    style = $"color: {textColor};";
                }
            }
            else
            {
                var textColor = BrainSettings.Colors.ThoughtText.ToCssRgba(1.0);
                var shadowColor = BrainSettings.Colors.ThoughtBackground.ToCssRgba(0.8);
                style = $"color: {textColor}; text-shadow: 0 1px 2px {shadowColor}, 0 0 8px {shadowColor}, 0 0 16px {shadowColor};";
            }

            // Add background image
            style += $"background: {_titleBackgroundVal}; background-size: cover; background-position: center;";

            // Add sticky positioning and styling
            style += " position: sticky; top: 0; z-index: 5; display: block;";
            style += " margin-bottom: 0.75rem; padding: 0.75rem 1rem 0.45rem 1rem;";
            style += " border-bottom: 1px solid rgba(0, 0, 0, 0.25);";
            style += " backdrop-filter: blur(6px); -webkit-backdrop-filter: blur(6px);";

            return style;
        }

        private string GetLoadMoreBackgroundStyle()
        {
            if (BrainSettings == null)
                return "";

            var opacity = GetCardBackgroundOpacity();
            var bgColor = BrainSettings.Colors.ThoughtBackground.ToCssRgba(opacity);
            return $"background-color: {bgColor}; backdrop-filter: blur(8px); -webkit-backdrop-filter: blur(8px);";
        }

        /// <summary>
        /// Converts the brain's navigation-background opacity from a percentage to a fraction.
        /// Example: 60 becomes 0.6. Without settings, it returns 0.75.
        /// </summary>
        private double GetCardBackgroundOpacity()
        {
            if (BrainSettings == null)
                return 0.75; // Default

            // Convert percentage (0-100) to decimal (0.0-1.0).
            return BrainSettings.NavBackgroundOpacity / 100.0;
        }

        /// <summary>
        /// Per-card opacity: the active thought is fully opaque, and every other card uses the
        /// brain's setting.
        /// </summary>
        private double GetCardBackgroundOpacity(Guid thoughtId)
        {
            // Active thought always gets 100% opacity so it's visible against the background
            if (IsActiveThought(thoughtId))
                return 1.0;

            return GetCardBackgroundOpacity();
        }

        /// <summary>
        /// No active thought means no card is treated as active.
        /// </summary>
        private bool IsActiveThought(Guid thoughtId)
        {
            var activeId = BrainContext?.ActiveThoughtId ?? Guid.Empty;
            return activeId != Guid.Empty && activeId == thoughtId;
        }

        /// <summary>
        /// A thought counts as forgotten when its ForgottenDateTime is set. An id not in the loaded
        /// list is not forgotten.
        /// </summary>
        private bool IsForgottenThought(Guid thoughtId)
        {
            var thought = _thoughts.FirstOrDefault(t => t.Id == thoughtId);
            return thought?.ForgottenDateTime != null;
        }

        /// <summary>
        /// Joins the applicable classes with spaces. Example: an active forgotten card gets "ring-4
        /// ring-vapp-accent-primary opacity-60 grayscale-[30%]", and a card that is neither gets an
        /// empty string.
        /// </summary>
        private string GetCardActiveClasses(Guid thoughtId)
        {
            var classes = new List<string>();

            if (IsActiveThought(thoughtId))
            {
                classes.Add("ring-4 ring-vapp-accent-primary");
            }

            if (IsForgottenThought(thoughtId))
            {
                classes.Add("opacity-60 grayscale-[30%]");
            }

            return string.Join(" ", classes);
        }

        /// <summary>
        /// The render, the scroll helper and the FLIP helpers all build card ids here, so they
        /// always agree. The "N" format drops the hyphens from the guid.
        /// </summary>
        private string GetCardElementId(Guid thoughtId)
        {
            return $"cards-view-card-{thoughtId:N}";
        }
    }
}
