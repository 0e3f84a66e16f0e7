/*
 * Handles files and folders dropped on the plex from the native side, shows a notification
 * progress bar, runs a countdown that reverts a layout change, and tears the component down. Each
 * dropped path becomes a new thought linked to the active thought, with the path attached to it;
 * if the attachment fails, that thought is deleted again. The nested JS-prefixed classes carry
 * links, zone ranges, link metadata, indicators, points and colors to the JavaScript animator, so
 * their lowercase property names are kept exactly as written. DisposeAsync sets the shared
 * _disposed flag first, so the countdown loop and other interop work stop after teardown begins.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using SkiaSharp;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.DataExchange;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Search;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Controls;
using Venus.Model;
using Venus.Services;
using VulcanShared.Commands;
using VulcanShared.Control;
using VulcanShared.Model;
using static WelreLio.Core.BrainSettings;

namespace VulcanShared.Controls;

public partial class PlexControl : VenusComponentBase, IAsyncDisposable
{
    [Inject] private VulcanShared.GuidedExperience.GuidedModuleRunner GuidedModuleRunner { get; set; } = default!;
    [Inject] private Services.ICoreAppActions CoreAppActions { get; set; } = default!;
    [Inject] private TabState TabState { get; set; } = null!;
    [Inject] private VulcanCommandManager VulcanCommandManager { get; set; } = null!;
    [Inject] private Pages.VulcanInteractionManager InteractionManager { get; set; } = null!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    [Inject] private Model.Importer Importer { get; set; } = null!;
    [Inject] private FocusManager FocusManager { get; set; } = null!;
    [Inject] private CoreFilePathResolver CoreFilePathResolver { get; set; } = null!;
    [Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;
    [Inject] private VenusSession VenusSession { get; set; } = null!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] private PageContainerLocator PageContainerLocator { get; set; } = null!;
    [Inject] private VulcanConfiguration VC { get; set; } = null!;
    [Inject] private VulcanJS VulcanJS { get; set; } = null!;
    [Inject] private ILocalizer Localizer { get; set; } = null!;
    [Inject] private ImageRequestManager ImageRequestManager { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;

    private bool _lastExpandTruncatedVertically = true;
    private int _lastPlexColumnWidth = -1;
    private int _lastPlexThoughtSpacing = -1;

    /// <summary>
    /// DateTime.MinValue is earlier than any real UTC time, so these timestamps count as never set
    /// until first assigned.
    /// </summary>
    private DateTime _lastEvictionActivateUtc = DateTime.MinValue;
    private DateTime _lastStartUtc = DateTime.MinValue;
    private HashSet<System.Guid> _highlightedThoughtIds = [];
    /// <summary>
    /// Holds the four zone names as plain strings, in a fixed order.
    /// </summary>
    private readonly string[] zones = ["parent", "child", "jump", "sibling"];

    private string _filePathsJson = "[]"; // Store the JSON string to avoid duplicating it for each zone

    /// <summary>
    /// A ConcurrentDictionary lets async continuations update per-thought attachment counts without
    /// a separate lock.
    /// </summary>
    private ConcurrentDictionary<System.Guid, int> _thoughtAttachmentCounts = new();

    /// <summary>
    /// GetCurrentMethod here is the static initializer, so its DeclaringType is this class and the
    /// logger takes the class's full name.
    /// </summary>
    private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!.FullName!);

    /// <summary>
    /// Checks that the file exists, then creates a thought linked to the active thought in the
    /// given direction, named after the file without its extension. It then attaches the file to
    /// that thought. For example, a drop of "C:\docs\report.pdf" yields a thought named "report".
    /// The method returns the new thought's id, or null if any step fails.
    /// </summary>
    private async Task<System.Guid?> ProcessNativeFileDropOnZoneAsync(string filePath, LinkRelation direction, DropOperation operation)
    {
        if (!System.IO.File.Exists(filePath))
        {
            logger.Warn(LogMessage.Create("File does not exist: " + filePath));
            return null;
        }

        var thoughtName = System.IO.Path.GetFileNameWithoutExtension(filePath);
        var response = await BrainContext.CreateThoughtAsync(BrainContext.ActiveThought.Id, direction, thoughtName, ThoughtKind.Normal, null, ClientInfo.UserSettings.AutoCapitalizeThoughtNameOnCreation, true, false);
        if (!response.IsSuccess())
            return null;

        // A successful create response is read as holding the new thought at index 0.
        var thought = response.Thoughts[0];
        if (!await InteractionContext.AddInternalAttachmentAsync(filePath, false, thought.Id, EntityType.Thought, operation))
        {
            // Removes the just-created thought when the attachment fails, so a failed drop leaves
            // no empty thought behind.
            await BrainContext.DeleteThoughtAsync(thought.Id);
            return null;
        }

        return thought.Id;
    }

    /// <summary>
    /// Mirrors the file drop, but for a directory. The only other differences are how the name is
    /// derived and the true passed to AddInternalAttachmentAsync.
    /// </summary>
    private async Task<System.Guid?> ProcessNativeFolderDropOnZoneAsync(string folderPath, LinkRelation direction, DropOperation operation)
    {
        if (!System.IO.Directory.Exists(folderPath))
        {
            logger.Warn(LogMessage.Create("Folder does not exist: " + folderPath));
            return null;
        }

        // Path.GetFileName returns an empty string for a path ending in a separator. Trimming
        // first turns "C:\data\photos\" into "C:\data\photos", which gives the name "photos".
        var thoughtName = System.IO.Path.GetFileName(folderPath.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
        var response = await BrainContext.CreateThoughtAsync(BrainContext.ActiveThought.Id, direction, thoughtName, ThoughtKind.Normal, null, ClientInfo.UserSettings.AutoCapitalizeThoughtNameOnCreation, true, false);
        if (!response.IsSuccess())
            return null;

        var thought = response.Thoughts[0];
        if (!await InteractionContext.AddInternalAttachmentAsync(folderPath, true, thought.Id, EntityType.Thought, operation))
        {
            await BrainContext.DeleteThoughtAsync(thought.Id);
            return null;
        }

        return thought.Id;
    }

    /// <summary>
    /// Replaces the notification's bottom fragment with a new closure that captures
    /// progressPercent, so each call swaps in a bar showing the new value. Nothing here triggers a
    /// refresh; the bar shows the new value only on the notification's next render.
    /// </summary>
    private void UpdateProgressBar(VenusNotification notification, double progressPercent)
    {
        notification.BottomCustomRenderFragment = builder =>
        {
            // The sequence numbers are fixed literals, which lets Blazor's diff match the div and
            // the progress bar from one render to the next.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mt-2");
            builder.OpenComponent<LinearProgressBar>(2);
            builder.AddAttribute(3, "Progress", progressPercent);
            builder.CloseComponent();
            builder.CloseElement();
        };
    }

    /// <summary>
    /// Polls once a second. It stops if the component is disposed or the notification is gone,
    /// reverts the layout once revertTime has passed, and otherwise refreshes the notification's
    /// description. For example, with revertTime ten seconds ahead, the description updates about
    /// ten times before the revert.
    /// </summary>
    private async Task RevertLayoutCountdownAsync()
    {
        try
        {
            while (true)
            {
                // The delay comes before the checks, so the first update lands one second after
                // the loop starts, and disposal during the wait is seen right after it.
                await Task.Delay(1000);

                if (_disposed || revertLayoutNotification is null)
                    break;

                // The comparison is strict, so the revert happens on the first tick after
                // revertTime, not on a tick equal to it.
                if (DateTime.UtcNow > revertTime)
                {
                    await RevertLayoutAsync();
                    return;
                }

                revertLayoutNotification.Description = GetRevertLayoutDescription();
                InteractionContext.ClientInfo.UpdateNotifications();
            }
        }
        catch (ObjectDisposedException)
        {
        }
        catch (JSDisconnectedException)
        {
        }
    }

    /// <summary>
    /// Forwards a resize to the JS animator's "onResize" with no arguments and returns the interop
    /// task without awaiting it.
    /// </summary>
    private Task OnResizeAsync()
    {
        return VulcanJS.PlexAnimatorInvokeVoidAsync("onResize");
    }

    /// <summary>
    /// Describes one link for the JavaScript side. The properties are lowercase so the serialized
    /// names are the ones the script reads, which is why the naming warnings are suppressed.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    [Obfuscation(Exclude = true)] // Exclude this type from rewriting
    public class JSLink
    {
        public System.Guid id { get; set; }
        public System.Guid idA { get; set; }
        public System.Guid idB { get; set; }
        public int relation { get; set; }
        public int color { get; set; }
        public string label { get; set; }
        public float thickness { get; set; }
        public int direction { get; set; }
        public int meaning { get; set; }
    }

    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    [Obfuscation(Exclude = true)] // Exclude this type from rewriting
    public class JSZoneRanges
    {
        public System.Guid activeThoughtId { get; set; } = System.Guid.Empty;

        public int parentStart { get; set; }
        public int parentEnd { get; set; }
        public int parentCount { get; set; }

        public int childStart { get; set; }
        public int childEnd { get; set; }
        public int childCount { get; set; }

        public int siblingStart { get; set; }
        public int siblingEnd { get; set; }
        public int siblingCount { get; set; }

        public int jumpStart { get; set; }
        public int jumpEnd { get; set; }
        public int jumpCount { get; set; }

        /// <summary>
        /// Leaves every range at 0 and the active thought at Guid.Empty.
        /// </summary>
        public JSZoneRanges()
        {
        }

        /// <summary>
        /// Flattens a ZoneRanges into plain ints per zone, so the JavaScript side gets simple
        /// numbers.
        /// </summary>
        public JSZoneRanges(WelreLio.Core.Model.Transient.ZoneRanges zoneRanges)
        {
            activeThoughtId = zoneRanges.ActiveThoughtId;

            parentStart = zoneRanges.Parents.Start.Value;
            parentEnd = zoneRanges.Parents.End.Value;
            parentCount = zoneRanges.ParentsCount;

            childStart = zoneRanges.Children.Start.Value;
            childEnd = zoneRanges.Children.End.Value;
            childCount = zoneRanges.ChildrenCount;

            siblingStart = zoneRanges.Siblings.Start.Value;
            siblingEnd = zoneRanges.Siblings.End.Value;
            siblingCount = zoneRanges.SiblingsCount;

            jumpStart = zoneRanges.Jumps.Start.Value;
            jumpEnd = zoneRanges.Jumps.End.Value;
            jumpCount = zoneRanges.JumpsCount;
        }

        /// <summary>
        /// Builds a one-line summary for logs, for example "Parent: [0, 4, #: 5]" for a parent zone
        /// with start 0, end 4 and count 5.
        /// </summary>
        public override string ToString()
        {
            return $"ActiveThoughtId: {activeThoughtId}, Parent: [{parentStart}, {parentEnd}, #: {parentCount}], Child: [{childStart}, {childEnd}, #: {childCount}], Sibling: [{siblingStart}, {siblingEnd}, #: {siblingCount}], Jump: [{jumpStart}, {jumpEnd}, # {jumpCount}]";
        }

        /// <summary>
        /// Compares all thirteen fields one by one and returns false for null. Equals is not
        /// overridden, so == and Equals on this class still compare references; use this method to
        /// detect unchanged ranges.
        /// </summary>
        public bool ValueEquals(JSZoneRanges other)
        {
            if (other == null)
                return false;

            return activeThoughtId == other.activeThoughtId &&
                   parentStart == other.parentStart &&
                   parentEnd == other.parentEnd &&
                   parentCount == other.parentCount &&
                   childStart == other.childStart &&
                   childEnd == other.childEnd &&
                   childCount == other.childCount &&
                   siblingStart == other.siblingStart &&
                   siblingEnd == other.siblingEnd &&
                   siblingCount == other.siblingCount &&
                   jumpStart == other.jumpStart &&
                   jumpEnd == other.jumpEnd &&
                   jumpCount == other.jumpCount;
        }
    }

    [Obfuscation(Exclude = true)]
    public class JSLinkMetadata
    {
        public System.Guid linkId { get; set; }

        public bool hasNotes { get; set; }

        public int attachmentCount { get; set; }
    }

    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Local")]
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [Obfuscation(Exclude = true)] // Exclude this type from rewriting
    private class JSIndicator
    {
        public System.Guid indicatorId { get; set; }
        public string imageAddress { get; set; }
        public string name { get; set; }
        public string label { get; set; }
        public string foreColorCss { get; set; }
        public string backColorCss { get; set; }
        public string indicatorType { get; set; }
    }

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    [Obfuscation(Exclude = true)] // Exclude this type from rewriting
    private class JSIndicatorList
    {
        public System.Guid thtId { get; set; }
        public List<JSIndicator> indicators { get; set; }

        public JSIndicatorList(System.Guid thtId)
        {
            this.thtId = thtId;
            indicators = [];
        }
    }

    [SuppressMessage("ReSharper", "UnusedMember.Local")]
    [Obfuscation(Exclude = true)] // Exclude this type from rewriting
    public class JSPoint
    {
        public float x { get; set; }
        public float y { get; set; }
    }

    [Obfuscation(Exclude = true)] // Exclude this type from rewriting
    public class JSBrainColors
    {
        public int plexBackgroundCenter { get; set; }
        public int plexBackgroundTopBottom { get; set; }
        public int thoughtText { get; set; }
        public int thoughtActiveOutline { get; set; }
        public int thoughtHighlightOutline { get; set; }
        public int gateNormal { get; set; }
        public int gateHighlighted { get; set; }
        public int linkNormal { get; set; }
        public int linkHighlighted { get; set; }
        public int thoughtActiveRotatingIndicator { get; set; }
        public int thoughtActiveResizeCircle { get; set; }
        public int scrollBarOutline { get; set; }
        public int thoughtSelectionOutline { get; set; }
        public int thoughtTextShadow { get; set; }
        public int thoughtBackground { get; set; }
        public int fillOpacity { get; set; }
        public int linkThickness { get; set; }
        public int linkOpacity { get; set; }

        /// <summary>
        /// Copies each color from ColorSettings through To24BitRgb. fillOpacity, linkThickness and
        /// linkOpacity are not touched here and keep whatever values they had.
        /// </summary>
        public void Set(ColorSettings colorSettings)
        {
            plexBackgroundCenter = colorSettings.PlexBackgroundCenter.To24BitRgb();
            plexBackgroundTopBottom = colorSettings.PlexBackgroundTopBottom.To24BitRgb();
            thoughtText = colorSettings.ThoughtText.To24BitRgb();
            thoughtActiveOutline = colorSettings.ThoughtActiveOutline.To24BitRgb();
            thoughtActiveOutline = colorSettings.ThoughtActiveOutline.To24BitRgb();
            thoughtHighlightOutline = colorSettings.ThoughtHighlightOutline.To24BitRgb();
            gateNormal = colorSettings.GateNormal.To24BitRgb();
            gateHighlighted = colorSettings.GateHighlighted.To24BitRgb();
            linkNormal = colorSettings.LinkNormal.To24BitRgb();
            linkHighlighted = colorSettings.LinkHighlighted.To24BitRgb();
            thoughtActiveRotatingIndicator = colorSettings.ThoughtActiveRotatingIndicator.To24BitRgb();
            thoughtActiveResizeCircle = colorSettings.ThoughtActiveResizeCircle.To24BitRgb();
            scrollBarOutline = colorSettings.ScrollBarOutline.To24BitRgb();
            thoughtSelectionOutline = colorSettings.ThoughtSelectionOutline.To24BitRgb();
            thoughtTextShadow = colorSettings.ThoughtTextShadow.To24BitRgb();
            thoughtBackground = colorSettings.ThoughtBackground.To24BitRgb();
        }

        /// <summary>
        /// XORs the hashes of the same eighteen fields that Equals compares, so equal instances
        /// always hash alike. Because the properties are mutable, an instance changed after being
        /// used as a dictionary key will no longer be found under it.
        /// </summary>
        public override int GetHashCode()
        {
            return plexBackgroundCenter.GetHashCode() ^
                   plexBackgroundTopBottom.GetHashCode() ^
                   thoughtText.GetHashCode() ^
                   thoughtActiveOutline.GetHashCode() ^
                   thoughtHighlightOutline.GetHashCode() ^
                   gateNormal.GetHashCode() ^
                   gateHighlighted.GetHashCode() ^
                   linkNormal.GetHashCode() ^
                   linkHighlighted.GetHashCode() ^
                   thoughtActiveRotatingIndicator.GetHashCode() ^
                   thoughtActiveResizeCircle.GetHashCode() ^
                   scrollBarOutline.GetHashCode() ^
                   thoughtSelectionOutline.GetHashCode() ^
                   thoughtTextShadow.GetHashCode() ^
                   thoughtBackground.GetHashCode() ^
                   fillOpacity.GetHashCode() ^
                   linkThickness.GetHashCode() ^
                   linkOpacity.GetHashCode();
        }

        /// <summary>
        /// Returns false for null or for a different runtime type, then compares all eighteen
        /// fields.
        /// </summary>
        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(null, obj))
                return false;

            if (obj is null || GetType() != obj.GetType())
                return false;

            var other = (JSBrainColors)obj;

            return plexBackgroundCenter == other.plexBackgroundCenter &&
                   plexBackgroundTopBottom == other.plexBackgroundTopBottom &&
                   thoughtText == other.thoughtText &&
                   thoughtActiveOutline == other.thoughtActiveOutline &&
                   thoughtHighlightOutline == other.thoughtHighlightOutline &&
                   gateNormal == other.gateNormal &&
                   gateHighlighted == other.gateHighlighted &&
                   linkNormal == other.linkNormal &&
                   linkHighlighted == other.linkHighlighted &&
                   thoughtActiveRotatingIndicator == other.thoughtActiveRotatingIndicator &&
                   thoughtActiveResizeCircle == other.thoughtActiveResizeCircle &&
                   scrollBarOutline == other.scrollBarOutline &&
                   thoughtSelectionOutline == other.thoughtSelectionOutline &&
                   thoughtTextShadow == other.thoughtTextShadow &&
                   thoughtBackground == other.thoughtBackground &&
                   fillOpacity == other.fillOpacity &&
                   linkThickness == other.linkThickness &&
                   linkOpacity == other.linkOpacity;
        }
    }

    /// <summary>
    /// Tears down in a fixed order: set the flag, cancel pending work, revert any pending layout
    /// change, tell the JS animator to clean up, detach event handlers, and finally release the
    /// hover token and the object reference.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _disposed = true; // Set this first to prevent any ongoing JS interop operations from starting

        CancelOngoingProcess(); // Stop any ongoing JS error handling processes

        // Evict any pending layout changed notification
        if (revertLayoutNotification is not null)
        {
            // Because _disposed is already true, the countdown loop exits at its next tick instead
            // of reverting a second time.
            await RevertLayoutAsync();
        }

        // Runs after the layout revert, so the revert's own work happens before the animator's
        // "cleanUp".
        await VulcanJS.PlexAnimatorInvokeVoidAsync("cleanUp");

        // Detaching these handlers keeps the interaction context, focus manager and brain context
        // from calling back into a disposed component.
        InteractionContext.DataEvicted -= DataEvictedHandlerAsync;
        InteractionContext.CascadingStateChange -= CascadingStateChangeHandler;
        if (InteractionContext.BrainContext != null)
        {
            // This can happen if we are loading a new BACKUP rather than a 
            // brain file. In that case, a new PlexControl is created by 
            // BrainFileInteractionContext.InitializeAsync(), and the 
            // PlexControl.Initialize() is never called. However, we still 
            // need to unsubscribe from the old one.
            InteractionContext.BrainContext.OnUninitialized -= BrainContextUninitializedHandler;
        }

        FocusManager.OnSearchUIShowingChanged -= SearchUIShowingChangedHandler;
        FocusManager.OnDialogShowingChanged -= DialogShowingChangedHandler;

        // Cancel comes before Dispose so any hover delay still waiting ends as cancelled. The
        // null-conditional calls cover a token that was never created.
        _hoverDelayCts?.Cancel();
        _hoverDelayCts?.Dispose();
        // Disposed last, after the final "cleanUp" interop call above.
        _objRef?.Dispose();
    }
}
