using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Maui.Storage;
using HtmlAgilityPack;
using CommunityToolkit.Maui.Core;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.GZip;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using WelreLio;
using Venus;
using WelreLio.Core;
using Venus.Services;
using WelreLio.Client;
using WelreLio.Client.ShadowPlex;
using Venus.Controls;
using Venus.Model;
using VulcanShared.Controls.Dialogs;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;
using VulcanShared.Control;
using VulcanShared.Controls.Menus;
using VulcanShared.Model;
using VulcanShared.Services;
using Venus.Helpers;
using System.Collections.Concurrent;
using static WelreLio.Core.BrainSettings;

namespace VulcanShared.Controls;

public partial class PlexControl : VenusComponentBase, IAsyncDisposable
{
    // Maximum number of retries for thought DOM element (prevents infinite loops in rare cases)
    private const int MAX_THOUGHT_DOM_RETRIES = 5;

    // Retry count for loading the thought DOM element
    private int _thoughtDomRetryCount = 0;

    // Per-call monotonic counter for JSSetFocusedItem, used to let newer calls win over older ones.
    private long _setFocusedItemVersion = 0;

    // Context menu popover reference
    private Popover _plexSplitterContextMenuPopover;

    // Snapshot of last-rendered state used by ShouldRender() to decide whether
    // re-renders can skip when nothing has changed. The layout type and height
    // are captured because BuildRenderTree embeds them in the <style> block.
    private PlexLayout _renderedLayout;
    private string _renderedHeight;
    private bool _lastIsStraightLinksEnabled;
    private bool _lastIsBackimatorEnabled;
    private bool _lastIsForceLayoutGatherEnabled;
    private bool _isEvictionRenderPending;
    private bool _isForcedRenderPending;
    private bool _isTabSwitchRenderPending;
    private JSZoneRanges _lastAppliedJsZoneRanges;
    private int _consecutiveSkippedJsZoneRangeRelayouts;

    #region Files drag/drop/paste vars

    private InputFile? _inputFile;
    private Guid? _targetThoughtIdForFileDrop;

    #endregion Files drag/drop/paste vars

    #region Extra links vars

    private CancellationTokenSource? _extraLinksCts;
    private CancellationTokenSource? _linkMetadataCts;
    private bool _isHoverContentActive = false;
    private CancellationTokenSource? _hoverDelayCts;
    private LinkEditDialog? _linkEditDialog;

    #endregion Extra links vars

    public SelectedThoughtsPanel _selectedThoughtsPanel;

    // JS interop reference and disposal state
    private DotNetObjectReference<PlexControl>? _objRef;
    /// <summary>
    /// Volatile so a check on another thread, such as a JS callback or a timer, sees disposal
    /// without a stale cached value.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Gets whether straight links are currently enabled.
    /// This property exposes the actual rendering state for external coordination,
    /// allowing other components to align their operations with the rendered state.
    /// </summary>
    public bool IsStraightLinksEnabled => InteractionContext.BrainSettings.StraightLinks;

    /// <summary>
    /// Gets whether tags should be hidden in the plex based on brain settings.
    /// Used to determine whether grouped indicators should be displayed.
    /// Returns true when both TagIconVisibility and TagTextVisibility are set to Off.
    /// </summary>
    public bool HideTagsInPlex => InteractionContext.BrainSettings.TagIconVisibility == TagIconVisibility.DoNotShow
                                  && InteractionContext.BrainSettings.TagTextVisibility == TagTextVisibility.DoNotShow;

    /// <summary>
    /// Gets whether note icons should be hidden in the plex based on brain settings.
    /// Mirrors the convention of <see cref="HideTagsInPlex"/>: returns true when the
    /// brain has opted in to hiding note-type indicator icons via the
    /// HideNoteIconsInPlex setting.
    /// </summary>
    public bool HideNoteIconsInPlex => InteractionContext.BrainSettings.HideNoteIconsInPlex;

    /// <summary>
    /// Gets whether the inline attachment count badge should be hidden in the plex.
    /// When true, no attachment count is passed to the thoughts in the plex.
    /// </summary>
    public bool HideAttachmentCountInPlex => InteractionContext.BrainSettings.HideAttachmentCountInPlex;

    /// <summary>
    /// Gets whether the gather thoughts feature is currently enabled.
    /// This property exposes the actual rendering state for external coordination.
    /// </summary>
    public bool IsForceLayoutGatherEnabled => InteractionContext.BrainSettings.GatherThoughts;
    public string Width => "100%";
    public string Height => "100%";
    public BrainContext BrainContext => InteractionContext.BrainContext;
    public BackimatorSettings BackimatorSettings => InteractionContext.BrainSettings.BackimatorConfig;
    private PlexContextMenuControl PlexContextMenuControl => InteractionContext.PlexContextMenuControl;
    private PlexControlHelper PlexControlHelper => InteractionContext.PlexControlHelper;
    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; }
    [Parameter]
    public bool IsBackimatorEnabled { get; set; }
    [Parameter]
    public Action OnPlexRenderComplete { get; set; }


    // Return a screen center given the id for a thought control.
    public async Task<JSPoint?> GetThoughtScreenCenterAsync(Guid thoughtId)
    {
        // Any failure, including JS interop errors during teardown, becomes null. Callers cannot
        // tell "not found" apart from "call failed".
        try
        {
            var center = await VulcanJS.PlexAnimatorInvokeAsync<JSPoint>(
                "getThoughtScreenCenter",
                thoughtId.ToString()
            );
            return center;  // Might be null if DOM element not found
        }
        catch
        {
            return null;
        }
    }

    // Return the screen center of a thought's indicator icon given the thought id.
    // Returns null if the element is not found or the thought has no indicator icon.
    public async Task<JSPoint?> GetThoughtIconScreenCenterAsync(Guid thoughtId)
    {
        // Failures are turned into null the same way as in GetThoughtScreenCenterAsync.
        try
        {
            var center = await VulcanJS.PlexAnimatorInvokeAsync<JSPoint>(
                "getThoughtIconScreenCenter",
                thoughtId.ToString()
            );
            return center;  // Might be null if DOM element or icon not found
        }
        catch
        {
            return null;
        }
    }

    // Data evicted callback state
    private DateTime RenderDateTime { get; set; }
    private WelreLio.Core.Model.Transient.ThoughtGraph Graph => NavState.Graph;
    /// <summary>
    /// This throws if the graph has no active thought, so it should be read only after a thought
    /// has been activated.
    /// </summary>
    private Guid ThoughtId => Graph.ActiveThought.Id;
    private ColorSettings BrainColors => InteractionContext.BrainSettings.Colors;
    private PlexLayout LayoutType => InteractionContext.BrainSettings.PlexLayout;
    private string InputFileId => "plex-control-input-file";
    public WelreLio.Client.ShadowPlex.NavState NavState => InteractionContext.NavState;
    public Action PlexLocationChangedCallback => InteractionContext.MaybeAdjustPlexLayout;
    public int RowHeightPixels => InteractionContext.GetRowHeightPixels();

    // Max number of siblings for Radial Plex
    public int MaxSiblings
    {
        get
        {
            // Only the radial layout has a sibling cap. Every other layout reports 0.
            if (LayoutType != PlexLayout.Mindmap)
                return 0;
            else
                return 200;
        }
    }
    /// <summary>
    /// The plex is read-only whenever welrelio's access context denies writing.
    /// </summary>
    public bool IsReadOnly => !InteractionContext.Brain.AccessContext.CanWrite;

    // the plex backround properties
    private string WallpaperVal { get; set; }
    /// <summary>
    /// The nine wallpaper locations collapse to a horizontal CSS keyword, and any other value falls
    /// back to center. For example, MiddleRight gives "right".
    /// </summary>
    private string XPosition =>
        InteractionContext.BrainSettings.WallpaperImageLocation switch
        {
            ImageLocation.TopLeft or ImageLocation.CenterLeft or ImageLocation.BottomLeft => "left",
            ImageLocation.TopCenter or ImageLocation.CenterCenter or ImageLocation.BottomCenter => "center",
            ImageLocation.TopRight or ImageLocation.CenterRight or ImageLocation.BottomRight => "right",
            _ => "center",
        };
    /// <summary>
    /// This is the vertical counterpart of XPosition. For example, MiddleRight gives "center" and
    /// BottomLeft gives "bottom".
    /// </summary>
    private string YPosition =>
        InteractionContext.BrainSettings.WallpaperImageLocation switch
        {
            ImageLocation.BottomLeft or ImageLocation.BottomCenter or ImageLocation.BottomRight => "bottom",
            ImageLocation.CenterLeft or ImageLocation.CenterCenter or ImageLocation.CenterRight => "center",
            ImageLocation.TopLeft or ImageLocation.TopCenter or ImageLocation.TopRight => "top",
            _ => "center",
        };
    private string _previousWallpaperVal;

    private int _dataEvictedCount;

    // Attachment picker properties
    private AttachmentPickerPopup? _attachmentPickerPopup;

    // Attachment context menu properties
    private Popover? _attachmentContextMenuPopover;
    private Attachment? _contextMenuAttachment;

    // Revert layout notification
    private VenusNotification revertLayoutNotification;
    private DateTime revertTime;

    /// <summary>
    /// Sequence numbers are fixed per call site, and the loops reuse the same numbers on every
    /// pass. Loop children have no keys, so zones and thoughts are matched to earlier renders by
    /// position, and reordering them changes which component instance gets which parameters.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Module-level styles, with the size, wallpaper and icon size filled in
        builder.OpenElement(0, "style");
        // The rows add up to the full height: 45% minus 8rem, then 8rem, then 55%. The four
        // columns are 25% each.
        builder.AddMarkupContent(1, "\n\n.plex {\n  display: grid;\n  grid-template-columns: 25% 25% 25% 25%;\n  grid-template-rows: calc(45% - 8rem) 8rem 55%;\n  height: ");
        builder.AddContent(2, Height);
        builder.AddMarkupContent(3, ";\n  width: ");
        builder.AddContent(4, Width);
        builder.AddMarkupContent(5, ";\n  margin: 0;\n  padding: 0;\n  overflow: hidden;\n  position: relative;\n  background: ");
        builder.AddContent(6, WallpaperVal);
        builder.AddMarkupContent(7, ";\n  background-size: cover;\n  background-position-x: ");
        builder.AddContent(8, XPosition);
        builder.AddMarkupContent(9, ";\n  background-position-y: ");
        builder.AddContent(10, YPosition);
        // This markup is one literal and is rebuilt on every render. Only the values between the
        // literals come from state: height, width, wallpaper, wallpaper position and icon size.
        builder.AddMarkupContent(11, ";\n}\n\n.tht {\n  margin-left: auto;\n  margin-right: auto;\n  width: fit-content;\n  white-space: nowrap;\n  text-overflow: ellipsis;\n  font-size: 0;\n  max-width: 100%;\n}\n\n/* Prevent text wrapping on old (disappearing) thoughts during font-size animation */\n.tht.old .thought-control div {\n  white-space: nowrap !important;\n  overflow-wrap: normal !important;\n  text-wrap: nowrap !important;\n}\n\n.tht.multiline-wrap {\n  white-space: normal;\n  text-overflow: unset;\n}\n\n.tht.multiline-wrap .thought-control {\n  overflow: visible;\n}\n\n.tht.multiline-wrap .thought-control div {\n  white-space: normal !important;\n  overflow-wrap: anywhere !important;\n  text-wrap: balance !important;\n}\n\n.related-thought {\n    opacity: 0.5;\n    font-size: 50%;\n    margin-top: -2px;\n    margin-bottom: -2px;\n}\n\n.related-thought img {\n    max-width: 0.5rem;\n    max-height: 0.5rem;\n}\n\n/* hide indicator icons for small related thoughts on Normal +1 */\n.related-thought .indicator-icon {\n    display: none;\n}\n\n/* for narrow screen devices such as phones in portrait orientation */\n@media screen and (max-width: 420px) {\n  .narrow-text-when-narrow {\n    font-family: 'Avenir Next Condensed', 'Roboto Condensed', 'Arial Narrow', 'Helvetica Neue Condensed', 'Helvetica Condensed', 'Futura Condensed';\n  }\n}\n\n.narrow-text {\n    font-family: 'Avenir Next Condensed', 'Roboto Condensed', 'Arial Narrow', 'Helvetica Neue Condensed', 'Helvetica Condensed', 'Futura Condensed';\n}\n\n.indicator-icon {\n  position: relative;\n  max-width: ");
        // Icon size is 45% of the row height, so a 40px row gives an 18px icon for both max-width
        // and height.
        builder.AddContent(12, CssExtensions.ToCss(RowHeightPixels * 0.45));
        builder.AddMarkupContent(13, "px;\n  height: ");
        builder.AddContent(14, CssExtensions.ToCss(RowHeightPixels * 0.45));
        builder.AddMarkupContent(15, "px;\n  border-top-left-radius: 0.25rem;\n  border-bottom-right-radius: 0.25rem;\n  border: 1px solid transparent;\n  transition: transform 0.25s ease;\n}\n\n/* Hover effects only apply where the primary pointer can actually hover —\n   prevents sticky :hover after a touch tap on phones/tablets. */\n@media (hover: hover) {\n  .indicator-icons > .indicator-icon:hover {\n    transform: scale(1.75);\n    z-index: 5;\n  }\n}\n\n.indicator-with-label .indicator-label {\n  cursor: pointer;\n}\n\n/* Tag label styling: padding and dynamic rounded corners based on font-size */\n/* Space icon and label when grouped, and make the whole container a pill */\n.indicator-with-label {\n  gap: 0.25em;\n  padding: 0.1em 0.45em;\n  border-radius: 1em 0 1em 0; /* top-left and bottom-right corners only; scales with font-size */' '\n  border: 1px solid transparent; /* default transparent border to avoid layout shift */\n}\n\n@keyframes activeThoughtBounce {\n    0% { transform: scale(1.0); }\n    33% { transform: scale(1.8); }\n    100% { transform: scale(1.0); }\n}\n\n@keyframes newThoughtHighlightShrink {\n    0% { transform: scale(1); opacity: 0; }\n    30% { transform: scale(0.7); opacity: 0.5; }\n    100% { transform: scale(0); opacity: 0; }\n}\n\n@keyframes gateHighlightPulse {\n    0%, 100% { transform: scale(1); opacity: 0.8; }\n    50% { transform: scale(1.5); opacity: 0.3; }\n}\n\n@keyframes dragHintTargetPulse {\n    0%, 100% { opacity: 0.8; }\n    50% { opacity: 0.4; }\n}\n\n@keyframes dragHintDash {\n    to { stroke-dashoffset: -14; }\n}\n\n");
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n\n");

        // The plex field with its drop zones and focus circle
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "plex no-text-select");
        builder.AddAttribute(19, "id", "field");
        // The same Width and Height values also go into the .plex rule above. Changing one without
        // the other gives conflicting sizes.
        builder.AddAttribute(20, "style", "height: " + Height + "; width: " + Width + ";");
        // The element is invisible, absolutely positioned and ignores the pointer, so it neither
        // shifts the grid nor takes clicks.
        builder.AddMarkupContent(21, "<div id=\"measurer\" style=\"display: block; opacity: 0; position: absolute; pointer-events: none;\"></div>");
        foreach (var zone in zones)
        {
            builder.OpenComponent<PlexDropZone>(22);
            builder.AddComponentParameter(23, "Zone", zone);
            builder.AddComponentParameter(24, "OnDropped", EventCallback.Factory.Create<DropEventData>(this, HandleZoneDrop));
            builder.CloseComponent();
        }
        // The circle starts hidden. Only its left and top are animated, so moving it glides while
        // showing or hiding it is instant.
        builder.AddMarkupContent(25, "<div id=\"plex-focus-circle\" style=\"position: absolute; pointer-events: none; display: none; width: 100px; height: 100px; z-index: 25; border-radius: 50%; border: 6px solid; opacity: 0.5; box-sizing: border-box; transition: left 0.1s ease-out, top 0.1s ease-out;\"></div>");
        builder.CloseElement();

        // Hidden deck holding the visible thoughts
        if (NavState?.ShadowPlexLayout != null)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "hidden");
            builder.AddAttribute(28, "id", "deck");
            foreach (var thought in NavState.VisibleThoughts)
            {
                // Exactly one visible thought, the active one, gets the border and rounded
                // classes.
                var isActive = thought.Id == Graph.ActiveThought.Id;
                var thoughtClass = isActive ? "tht no-text-select border rounded" : "tht no-text-select";
                // The count is 0 when the badge is hidden by settings or when the thought has no
                // entry in the count map, so a missing entry never throws.
                var attachmentCount = HideAttachmentCountInPlex
                    ? 0
                    : _thoughtAttachmentCounts.TryGetValue(thought.Id, out var count) ? count : 0;
                builder.OpenComponent<ThoughtControl>(29);
                builder.AddComponentParameter(30, "Class", thoughtClass);
                builder.AddComponentParameter(31, "IsActive", isActive);
                builder.AddComponentParameter(32, "Thought", thought);
                builder.AddComponentParameter(33, "DisplayName", NavState.DisplayNameForThoughtId(thought.Id));
                builder.AddComponentParameter(34, "ShowIconPlaceholder", false);
                builder.AddComponentParameter(35, "DoNotWrap", true);
                builder.AddComponentParameter(36, "AttachmentCount", attachmentCount);
                builder.AddComponentParameter(37, "DisableMultiSelect", true);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        builder.OpenComponent<SelectedThoughtsPanel>(38);
        // References captured here are set only after the first render completes. Before that, and
        // whenever the branch that renders them is skipped, the fields are null.
        builder.AddComponentReferenceCapture(39, value => _selectedThoughtsPanel = (SelectedThoughtsPanel)value);
        builder.CloseComponent();
        builder.AddMarkupContent(40, "\n\n");

        builder.OpenComponent<LinkEditDialog>(41);
        builder.AddComponentReferenceCapture(42, value => _linkEditDialog = (LinkEditDialog)value);
        builder.CloseComponent();
        builder.AddMarkupContent(43, "\n\n");

        // Plex splitter context menu
        builder.OpenComponent<Popover>(44);
        builder.AddAttribute(45, "ChildContent", (RenderFragment)(menuBuilder =>
        {
            menuBuilder.OpenComponent<PlexSplitterContextMenuControl>(46);
            menuBuilder.AddComponentParameter(47, "OnCommandClickedAsync", (Func<string, Task>)HandlePlexSplitterContextMenuCommandAsync);
            menuBuilder.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(48, value => _plexSplitterContextMenuPopover = (Popover)value);
        builder.CloseComponent();

        // Hidden file picker
        if (!BackendPlatformInfo.IsDeku)
        {
            builder.OpenComponent<InputFile>(49);
            builder.AddComponentParameter(50, "id", InputFileId);
            builder.AddComponentParameter(51, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFilesSelected));
            builder.AddComponentParameter(52, "multiple", true);
            builder.AddComponentParameter(53, "style", "display: none;");
            builder.AddComponentReferenceCapture(54, value => _inputFile = (InputFile)value);
            builder.CloseComponent();
        }

        builder.OpenComponent<AttachmentPickerPopup>(55);
        builder.AddComponentReferenceCapture(56, value => _attachmentPickerPopup = (AttachmentPickerPopup)value);
        builder.CloseComponent();
        builder.AddMarkupContent(57, "\n\n");

        // Attachment context menu
        builder.OpenComponent<Popover>(58);
        builder.AddAttribute(59, "ChildContent", (RenderFragment)(menuBuilder =>
        {
            // The menu renders empty until an attachment is chosen. The popover re-evaluates this
            // fragment, so setting _contextMenuAttachment before showing it fills the menu.
            if (_contextMenuAttachment != null)
            {
                menuBuilder.OpenComponent<AttachmentContextMenuControl>(60);
                menuBuilder.AddComponentParameter(61, "Attachment", _contextMenuAttachment);
                menuBuilder.AddComponentParameter(62, "BrainContext", BrainContext);
                menuBuilder.AddComponentParameter(63, "OnCommandClickedAsync", (Func<string, Task>)CloseAttachmentContextMenu);
                menuBuilder.CloseComponent();
            }
        }));
        builder.AddComponentReferenceCapture(64, value => _attachmentContextMenuPopover = (Popover)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Each subscription lets the publisher hold a reference to this component. Disposal has to
    /// detach these same handlers so a discarded instance is not kept alive or called.
    /// </summary>
    protected override void Initialize()
    {
        // Register data eviction callback
        InteractionContext.DataEvicted += DataEvictedHandlerAsync;
        InteractionContext.CascadingStateChange += CascadingStateChangeHandler;
        InteractionContext.BrainContext.OnUninitialized += BrainContextUninitializedHandler;

        // Register search UI state changes
        FocusManager.OnSearchUIShowingChanged += SearchUIShowingChangedHandler;

        // Register dialog UI state changes
        FocusManager.OnDialogShowingChanged += DialogShowingChangedHandler;

        // Register for CoreAppActions to handle thought activations from other parts of the app
        CoreAppActions.OnActivateThought = async (Guid brainId, Guid thoughtId) =>
        {
            // Use URL-based navigation so the browser URL stays in sync with the displayed Plex.
            NavigationManager.NavigateTo(Utils.GetBrainRoute(brainId, thoughtId), forceLoad: false);
        };
    }

    protected override async Task OnParametersSetAsync()
    {
        // Sibling and setting recalculation runs only after the property update has finished, so
        // it works from the updated values.
        await UpdatePropertiesAsync();

        RecalcSiblingsAndSettings();
    }

    protected override bool ShouldRender()
    {
        // With no shadow layout there is nothing to place, so every render is skipped, even when a
        // render is pending.
        if (ShadowPlexLayout is null)
            return false;

        // A render goes through only when the navigation state was activated after the last
        // render, when an eviction or forced render is pending, or when the layout type or height
        // differs from the snapshot that the style block was built from. Any other state change is
        // dropped until one of these holds, so new render-affecting state needs its own condition
        // here.
        return RenderDateTime < NavState.ActivatedDateTime
            || _isEvictionRenderPending
            || _isForcedRenderPending
            || LayoutType != _renderedLayout
            || Height != _renderedHeight;
    }
}
