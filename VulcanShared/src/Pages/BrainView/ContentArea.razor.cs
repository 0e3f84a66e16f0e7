using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Keza.View;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Helpers;
using Venus.Model;
using Venus.Controls.Toolbar;
using Venus.Controls;
using VulcanShared.Control;
using VulcanShared.Controls;
using VulcanShared.Controls.Menus;
using VulcanShared.GuidedExperience;
using VulcanShared.Model;

namespace VulcanShared.Pages.BrainView;

/// <summary>
/// The center content area of the main page that displays a note and its attachments with an editor (UI component)
/// </summary>
public class ContentArea : ComponentBase, IDisposable
{
    /// <summary>
    /// DI Service that runs guided modules and receives guided-experience events
    /// </summary>
    [Inject]
    private GuidedModuleRunner GuidedModuleRunner { get; set; } = null!;

    /// <summary>
    /// Service that tracks page focus (for knowing whether to perform auto-save on inactivity timer, for example)
    /// </summary>
    [Inject]
    private Venus.Services.FocusManager FocusManager { get; set; } = null!;

    /// <summary>
    /// Service that looks up text resources
    /// </summary>
    [Inject]
    private ILocalizer Localizer { get; set; } = null!;

    /// <summary>
    /// DI service that provides access to JavaScript utility functions in the Venus library.
    /// </summary>
    [Inject]
    private Venus.VenusJS VenusJS { get; set; } = null!;

    /// <summary>
    /// DI service that provides access to JavaScript utility functions in the Vulcan library.
    /// </summary>
    [Inject]
    private VulcanJS VulcanJS { get; set; } = null!;

    /// <summary>
    /// DI service that resolves file and directory paths for the current platform.
    /// </summary>
    [Inject]
    private WelreLio.Core.FileSystem.CoreFilePathResolver CoreFilePathResolver { get; set; } = null!;

    /// <summary>
    /// DI service that provides the page container which hosts dialogs.
    /// </summary>
    [Inject]
    private PageContainerLocator PageContainerLocator { get; set; } = null!;

    /// <summary>
    /// A cascading value provided by a parent component
    /// </summary>
    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; } = null!;

    /// <summary>
    /// Gets or sets the nav location
    /// </summary>
    [Parameter]
    public NavLocation NavLocation { get; set; }

    /// <summary>
    /// Gets or sets whether Plex content is reversed - that is, showing welreLio on the left and the notes to the right of it
    /// </summary>
    [Parameter]
    public bool ReversePlexContent { get; set; }

    /// <summary>
    /// Gets or sets whether the browsing view (Plex) is maximized
    /// </summary>
    [Parameter]
    public bool IsPlexMaximized { get; set; }

    /// <summary>
    /// Gets or sets the content area location
    /// </summary>
    [Parameter]
    public string ContentAreaLocationStyle { get; set; } = null!;

    /// <summary>
    /// Gets or sets whether the nav is showing
    /// </summary>
    [Parameter]
    public bool ShowNav { get; set; }

    /// <summary>
    /// Gets or sets whether an attachment is being previewed
    /// </summary>
    [Parameter]
    public bool IsPreviewingAttachment { get; set; }

    /// <summary>
    /// Gets or sets the attachment being previewed
    /// </summary>
    [Parameter]
    public Attachment? PreviewedAttachment { get; set; }

    /// <summary>
    /// Gets or sets the preview URL for the attachment
    /// </summary>
    [Parameter]
    public string? PreviewUrl { get; set; }

    /// <summary>
    /// Gets or sets the preview text content for the attachment
    /// </summary>
    [Parameter]
    public string? PreviewTextContent { get; set; }

    /// <summary>
    /// Gets or sets the preview text name for the attachment
    /// </summary>
    [Parameter]
    public string? PreviewTextName { get; set; }

    /// <summary>
    /// Gets or sets the event callback when attachment text content is saved
    /// </summary>
    [Parameter]
    public EventCallback<string> OnSaveTextContent { get; set; }

    /// <summary>
    /// Gets or sets welrelio context
    /// </summary>
    [Parameter]
    public BrainContext BrainContext { get; set; } = null!;

    /// <summary>
    /// Gets or sets the callback to close the attachment preview
    /// </summary>
    [Parameter]
    public Func<Task>? OnCloseAttachmentPreview { get; set; }

    /// <summary>
    /// Gets or sets the client info for displaying notifications
    /// </summary>
    [Parameter]
    public VulcanClientInfo ClientInfo { get; set; } = null!;

    /// <summary>
    /// Gets or sets whether the note is in edit mode (editable) or preview mode (read-only)
    /// </summary>
    [Parameter]
    public bool IsEditing { get; set; }

    /// <summary>
    /// Gets or sets welrelio ID
    /// </summary>
    [Parameter]
    public Guid BrainId { get; set; }

    /// <summary>
    /// Gets or sets the entity context (thought/link) for the content area
    /// </summary>
    [Parameter]
    public ContentEntityContext? EntityContext { get; set; }

    /// <summary>
    /// Gets or sets the content area theme for background styling
    /// </summary>
    [Parameter]
    public Ixlerio.View.Theme ContentAreaTheme { get; set; } = null!;

    /// <summary>
    /// Gets or sets the CSS height classes for the content area inner panel (e.g. "max-h-[100%]" or "h-full")
    /// </summary>
    [Parameter]
    public string ContentAreaInnerHeightClasses { get; set; } = null!;

    /// <summary>
    /// Gets or sets the CSS width and placement classes for the content area inner panel
    /// (e.g. "flex-1 max-h-[100%] pt-4 md:rounded-t-lg md:rounded-b-none" or "w-full h-full m-auto md:max-w-[70%]")
    /// </summary>
    [Parameter]
    public string ContentAreaInnerWidthAndPlacementClasses { get; set; } = null!;

    /// <summary>
    /// Gets or sets the Venus session for phone-specific layout adjustments
    /// </summary>
    [Parameter]
    public VenusSession VenusSession { get; set; } = null!;

    /// <summary>
    /// Gets or sets the callback invoked when the splitter between content and plex panels is double-clicked
    /// </summary>
    [Parameter]
    public EventCallback OnSplitterDoubleClick { get; set; }

    /// <summary>
    /// Gets or sets whether the plex content (right panel) is reversed (left/right flipped)
    /// </summary>
    [Parameter]
    public bool IsPlexContentReversed { get; set; }

    /// <summary>
    /// True when a hover or keyboard navigation preview of this content area's content is showing.
    /// Drives the highlighted border drawn around the content area.
    /// </summary>
    [Parameter]
    public bool IsShowingHoverOrKeyboardNavPreview { get; set; }

    /// <summary>
    /// Empty means no entity has been recorded yet.
    /// </summary>
    private Guid _currentEntityId = Guid.Empty;
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Pages.BrainView.ContentArea");

    /// <summary>
    /// Gets the content area attachment preview component instance (null if not previewing an attachment)
    /// </summary>
    public ContentAreaAttachmentPreview? ContentAreaAttachmentPreview => IsPreviewingAttachment ? _contentAreaAttachmentPreview : null;
    private ContentAreaAttachmentPreview? _contentAreaAttachmentPreview;

    /// <summary>
    /// Gets the venus editor toolbar instance (null until rendered)
    /// </summary>
    public VenusEditorToolbar? VenusEditorToolbar { get; private set; }
    private ContextPopover? _bottomFillContextPopover;

    private Task HandleBottomFillContextMenuCommandClickedAsync(string commandId)
    {
        _bottomFillContextPopover?.HidePopover();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The properties header is hidden only when the user setting asks for it, the nav is showing
    /// in Plex mode, and the entity is not a link.
    /// </summary>
    private bool IsPropertiesEditorHidden
        => ClientInfo.UserSettings.HideThoughtPropertiesHeaderWhenPlexIsShowing
        && InteractionContext.ShowNav
        && InteractionContext.NavigationType == NavigationType.Plex
        && EntityContext?.IsLink != true;

    /// <summary>
    /// Pinning is turned off on phones and while the soft keyboard is visible, so the properties
    /// then render inside the scrolling panel instead.
    /// </summary>
    private bool EffectivePinnedPropertiesDisplay
        => ClientInfo.UserSettings.PinnedThoughtPropertiesDisplay
        && !IsPropertiesEditorHidden
        && !VenusSession.IsPhoneUser
        && !VenusSession.IsSoftKeyboardVisible;

    /// <summary>
    /// Gets or sets the properties display instance (null until rendered)
    /// </summary>
    public PropertiesDisplay? PropertiesDisplay { get; private set; }

    /// <summary>
    /// Gets or sets the element reference for the inner content area
    /// </summary>
    public ElementReference ContentAreaInnerReference { get; private set; }

    /// <summary>
    /// Gets or sets the attachments and note section instance (null until rendered)
    /// </summary>
    public AttachmentsAndNoteSection? AttachmentsAndNoteSection { get; private set; }

    /// <summary>
    /// CSS classes for the border on the plex's inner edge when the nav is on the right.
    /// </summary>
    private string BorderPosClasses
    {
        get
        {
            if (NavLocation == NavLocation.Right)
            {
                // On a right-hand nav the border goes on the edge facing the plex, which flips
                // when the content is reversed.
                return IsPlexContentReversed
                    ? "border-r"
                    : "border-l";
            }

            return "";
        }
    }

    private bool _skipNextScrollRestore = false;

    private bool _focusManagerSubscribed = false;
    private bool _softKeyboardSubscribed = false;
    private bool _toolbarConnected = false;

    /// <summary>
    /// Tracks the last-rendered notes text-scale percentage so we can detect changes
    /// that require releasing the saved scroll position before restoring (the font-size
    /// swap shifts content height, so the saved pixel offset would land in the wrong place).
    /// </summary>
    private int? _lastKnownNotesTextScalePercent;

    private bool HasHeroImage => EntityContext != null && EntityContext.HasHeroQualifyingImage && !_disableHeroImageDueToHeight;
    private bool _disableHeroImageDueToHeight;
    private bool _heightObserverSetUp;
    private DotNetObjectReference<ContentArea>? _objRef;

    /// <summary>
    /// The thought name bound to the shared toolbar's inline name badge
    /// </summary>
    private string ToolbarThoughtName => EntityContext?.DisplayName ?? string.Empty;

    /// <summary>
    /// Renders the scrollbar styles and the outer content area container
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The style is keyed to the inner panel's id, so the scrollbar colours apply only to this
        // content area.
        builder.OpenElement(0, "style");
        builder.AddContent(1, $"#{ContentAreaInnerId}");
        builder.AddMarkupContent(2, "::-webkit-scrollbar-thumb {\n        box-shadow: inset 0 0 12px 12px rgb(var(--vusr-scrollbar-thumb));\n    }\n\n    @media (hover: hover) {\n        ");
        builder.AddContent(3, $"#{ContentAreaInnerId}");
        builder.AddMarkupContent(4, "::-webkit-scrollbar-thumb:hover {\n            box-shadow: inset 0 0 12px 12px rgb(var(--vusr-scrollbar-thumb-hover));\n        }\n    }\n");
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n\n");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "id", "contentAreaOuter");
        builder.AddAttribute(8, "class", "content-area-outer relative bg-vusr-surface-1 drop-zone-enabled "
            + (IsShowingHoverOrKeyboardNavPreview ? "border-4 border-vapp-accent-danger" : "border-vapp-border " + BorderPosClasses));
        // The transition is left out on phones.
        builder.AddAttribute(9, "style", (VenusSession.IsPhoneUser ? "" : "transition: all 350ms ease;") + " " + ContentAreaLocationStyle);

        builder.OpenComponent<CascadingValue<bool>>(10);
        builder.AddComponentParameter(11, "Name", "IsInContentArea");
        builder.AddComponentParameter(12, "Value", true);
        builder.AddComponentParameter(13, "IsFixed", true);
        // A fixed cascading value tells every descendant it sits inside the content area without
        // re-render tracking.
        builder.AddComponentParameter(14, "ChildContent", (RenderFragment)BuildContentAreaBody);
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the attachment preview, the editor toolbar, the properties display and the note section
    /// </summary>
    private void BuildContentAreaBody(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ContentAreaAttachmentPreview>(15);
        builder.AddComponentParameter(16, "EntityContext", EntityContext);
        builder.AddComponentParameter(17, "IsPreviewingAttachment", IsPreviewingAttachment);
        builder.AddComponentParameter(18, "Attachment", PreviewedAttachment);
        builder.AddComponentParameter(19, "PreviewUrl", PreviewUrl);
        builder.AddComponentParameter(20, "PreviewTextContent", PreviewTextContent);
        builder.AddComponentParameter(21, "PreviewTextName", PreviewTextName);
        builder.AddComponentParameter(22, "OnSaveTextContent", EventCallback.Factory.Create<string>(this, OnSaveTextContent));
        builder.AddComponentParameter(23, "NavLocation", NavLocation);
        builder.AddComponentParameter(24, "ReversePlexContent", ReversePlexContent);
        builder.AddComponentParameter(25, "IsPlexMaximized", IsPlexMaximized);
        builder.AddComponentParameter(26, "BrainContext", BrainContext);
        builder.AddComponentParameter(27, "OnCloseAttachmentPreview", OnCloseAttachmentPreview);
        builder.AddComponentParameter(28, "NotesEditorMaxWidthStyle", GetNotesEditorMaxWidthStyle());
        builder.AddComponentParameter(29, "BackgroundStyle", GetBackgroundStyle());
        // A fixed key keeps the preview component instance across renders, so its captured
        // reference stays valid.
        builder.SetKey("attachmentPreview");
        builder.AddComponentReferenceCapture(30, value => _contentAreaAttachmentPreview = (ContentAreaAttachmentPreview)value);
        builder.CloseComponent();

        // While previewing, nothing else is rendered, so the toolbar, properties and note section
        // references stop being updated.
        if (IsPreviewingAttachment)
            return;

        // The editor toolbar is rendered only for writable content.
        if (BrainContext.Brain.AccessContext.CanWrite)
        {
            builder.OpenComponent<VenusEditorToolbar>(31);
            builder.AddComponentParameter(32, "IsHidden", false);
            builder.AddComponentParameter(33, "OnBackgroundDoubleClick", EventCallback.Factory.Create(this, OnBackgroundDoubleClick));
            builder.AddComponentParameter(34, "OnNoteStyleButtonClickedAsync", EventCallback.Factory.Create(this, OnNoteStyleButtonClickedAsync));
            builder.AddComponentParameter(35, "CustomButtons", GetCustomToolbarButtons());
            builder.AddComponentParameter(36, "AlwaysShowFullToolbar", ClientInfo.UserSettings.AlwaysShowFullToolbar);
            builder.AddComponentParameter(37, "MaxContentWidth", (int?)1000);
            builder.AddComponentParameter(38, "UnconstrainedRightPadding", (int?)28);
            builder.AddComponentReferenceCapture(39, value => VenusEditorToolbar = (VenusEditorToolbar)value);
            builder.CloseComponent();
        }

        // Pinned properties are rendered above and outside the scrolling inner panel; otherwise
        // they render inside it at line 422, so exactly one of the two is ever present.
        if (EffectivePinnedPropertiesDisplay)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "w-full flex-shrink-0 " + ContentAreaInnerWidthAndPlacementClasses + " rounded-t-lg shadow-2xl");
            builder.AddAttribute(42, "style", GetNotesEditorMaxWidthStyle() + " " + GetBackgroundStyle());
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "w-full overflow-hidden");
            builder.OpenComponent<PropertiesDisplay>(45);
            builder.AddComponentParameter(46, "EntityContext", EntityContext);
            builder.AddComponentParameter(47, "OnBackgroundDoubleClick", EventCallback.Factory.Create(this, OnBackgroundDoubleClick));
            builder.AddComponentParameter(48, "OnNavigateDownToNote", new Func<double?, bool, Task>(HandleNavigateDownToNote));
            builder.AddComponentParameter(49, "OnFieldFocusChanged", new Func<string, Task>(HandleFieldFocusChanged));
            builder.AddComponentParameter(50, "DisableHeroImage", _disableHeroImageDueToHeight);
            builder.AddComponentReferenceCapture(51, value => PropertiesDisplay = (PropertiesDisplay)value);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "id", ContentAreaInnerId);
        // The top padding is added only when properties are pinned, to separate the scrolling
        // panel from the pinned block above it.
        builder.AddAttribute(54, "class", "content-area-inner min-h-0 shadow-2xl " + ContentAreaInnerHeightClasses + " " + ContentAreaInnerWidthAndPlacementClasses + " " + (EffectivePinnedPropertiesDisplay ? "pt-4" : ""));
        builder.AddAttribute(55, "style", GetNotesEditorMaxWidthStyle() + " " + GetBackgroundStyle());
        builder.AddElementReferenceCapture(56, value => ContentAreaInnerReference = value);

        builder.OpenElement(57, "div");
        // A zero-height sticky strip keeps the header pinned to the top while scrolling without
        // taking layout space; pointer events are re-enabled only on its inner box.
        builder.AddAttribute(58, "class", "sticky top-0 h-0 z-10 flex justify-end overflow-visible pointer-events-none");
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "pt-2 pr-2 pointer-events-auto");
        builder.OpenComponent<SharedViewHeader>(61);
        builder.AddComponentParameter(62, "HasHeroImage", HasHeroImage);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        if (!EffectivePinnedPropertiesDisplay)
        {
            builder.OpenComponent<PropertiesDisplay>(63);
            builder.AddComponentParameter(64, "EntityContext", EntityContext);
            builder.AddComponentParameter(65, "OnBackgroundDoubleClick", EventCallback.Factory.Create(this, OnBackgroundDoubleClick));
            builder.AddComponentParameter(66, "OnNavigateDownToNote", new Func<double?, bool, Task>(HandleNavigateDownToNote));
            builder.AddComponentParameter(67, "OnFieldFocusChanged", new Func<string, Task>(HandleFieldFocusChanged));
            builder.AddComponentParameter(68, "DisableHeroImage", _disableHeroImageDueToHeight);
            builder.AddComponentReferenceCapture(69, value => PropertiesDisplay = (PropertiesDisplay)value);
            builder.CloseComponent();
        }

        builder.OpenComponent<AttachmentsAndNoteSection>(70);
        builder.AddComponentParameter(71, "EntityContext", EntityContext);
        builder.AddComponentParameter(72, "IsEditing", IsEditing);
        builder.AddComponentParameter(73, "BrainId", BrainId);
        builder.AddComponentParameter(74, "ContentAreaTheme", ContentAreaTheme);
        builder.AddComponentParameter(75, "OnFilesOrTextDropped", EventCallback.Factory.Create<DropEventData>(this, OnFilesOrTextDropped));
        builder.AddComponentParameter(76, "OnNavigateUpFromNoteRequested", new Func<double?, Task>(HandleNavigateUpFromNote));
        builder.AddComponentParameter(77, "OnNavigateLeftFromNoteRequested", new Func<Task>(HandleNavigateLeftFromNote));
        builder.AddComponentParameter(78, "OnNavigateUpFromAttachmentsRequested", new Func<Task>(HandleNavigateUpFromAttachments));
        builder.AddComponentReferenceCapture(79, value => AttachmentsAndNoteSection = (AttachmentsAndNoteSection)value);
        builder.CloseComponent();

        // Context menu for the empty space below the note
        if (EntityContext?.IsThought == true && !ClientInfo.IsSharedPage)
        {
            builder.OpenComponent<ContextPopover>(80);
            builder.AddComponentParameter(81, "Class", "flex-1 w-full");
            builder.AddComponentParameter(82, "PlaceOverlayUnderContentRoot", true);
            // The empty child content leaves the popover trigger as a bare area filling the space
            // below the note.
            builder.AddAttribute(83, "ChildContent", (RenderFragment)(_ => { }));
            builder.AddAttribute(84, "PopoverContent", (RenderFragment)(popoverBuilder =>
            {
                popoverBuilder.OpenComponent<ThoughtPropertiesContextMenuControl>(85);
                popoverBuilder.AddComponentParameter(86, "OnCommandClickedAsync", new Func<string, Task>(HandleBottomFillContextMenuCommandClickedAsync));
                popoverBuilder.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(87, value => _bottomFillContextPopover = (ContextPopover)value);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Called when a file and/or text is dropped on the content area attachment zone
    /// </summary>
    /// <param name="dropData">The combined file and text drop data</param>
    private async Task OnFilesOrTextDropped(DropEventData dropData)
    {
        // Handle dropped text (links) first
        if (!string.IsNullOrWhiteSpace(dropData.TextData))
            await HandleZoneTextDrop(dropData.TextData);

        // Files may be null or empty when only text was dropped.
        if (dropData.Files != null && dropData.Files.Count > 0)
            await HandleZoneFileDrop(dropData);
    }


    // ---- Custom navigation handlers (for Venus navigation requests) ----

    /// <summary>
    /// Handles navigation up from the note to move focus to the entity name/label
    /// </summary>
    private async Task HandleNavigateUpFromNote(double? xPosition)
    {
        // Without a rendered name/label control there is nowhere to move focus, so focus is left
        // unchanged.
        if (PropertiesDisplay?.EntityIconNameAndLabel == null)
            return;

        await FocusManager.ChangeFocusAsync(Venus.Model.FocusedArea.ContentAreaProperties);

        // A thought moves focus to its label, anything else to its name.
        if (EntityContext?.IsThought == true)
        {
            await PropertiesDisplay.EntityIconNameAndLabel.FocusEntityLabelAsync(atEnd: false, xPosition);
        }
        else
        {
            await PropertiesDisplay.EntityIconNameAndLabel.FocusEntityNameAsync(atEnd: false, xPosition);
        }
    }

    /// <summary>
    /// Handles navigation up from attachments carousel to move focus to the entity name/label
    /// </summary>
    private async Task HandleNavigateUpFromAttachments()
    {
        if (PropertiesDisplay?.EntityIconNameAndLabel == null)
            return;

        await FocusManager.ChangeFocusAsync(Venus.Model.FocusedArea.ContentAreaProperties);

        if (EntityContext?.IsThought == true)
        {
            await PropertiesDisplay.EntityIconNameAndLabel.FocusEntityLabelAsync(atEnd: false);
        }
        else
        {
            await PropertiesDisplay.EntityIconNameAndLabel.FocusEntityNameAsync(atEnd: false);
        }
    }

    /// <summary>
    /// Handles navigation left from the note to move focus to the entity name/label
    /// </summary>
    private async Task HandleNavigateLeftFromNote()
    {
        if (PropertiesDisplay?.EntityIconNameAndLabel == null)
            return;

        await FocusManager.ChangeFocusAsync(Venus.Model.FocusedArea.ContentAreaProperties);

        // The caret goes to the start of the first line with no horizontal position, unlike moving
        // up, which keeps the caret's x position.
        if (EntityContext?.IsThought == true)
        {
            await PropertiesDisplay.EntityIconNameAndLabel.FocusEntityLabelAsync(atEnd: false, xPosition: null);
        }
        else
        {
            await PropertiesDisplay.EntityIconNameAndLabel.FocusEntityNameAsync(atEnd: false, xPosition: null);
        }
    }

    /// <summary>
    /// Handles navigation down from the entity name/label to move focus to first attachment or the note editor.
    /// </summary>
    private async Task HandleNavigateDownToNote(double? xPosition, bool focusAtStart = false)
    {
        // Check if there are any attachments — move to them first
        if (AttachmentsAndNoteSection?.HasAttachments == true)
        {
            await AttachmentsAndNoteSection.FocusAttachmentsFirst();
            return;
        }

        // No attachments — skip to editor
        await FocusManager.ChangeFocusAsync(Venus.Model.FocusedArea.ContentAreaNotes, true);

        if (AttachmentsAndNoteSection?.NoteEditControl?.NotesEditor != null)
        {
            await AttachmentsAndNoteSection.NoteEditControl.NotesEditor.FocusEditor(xPosition, atLastLine: false, atStart: focusAtStart);
        }
    }

    /// <summary>
    /// Called when a URL link is dropped or pasted on the attachment zone
    /// </summary>
    /// <param name="textData">The dropped/pasted text data</param>
    private async Task HandleZoneTextDrop(string textData)
    {
        if (EntityContext == null)
            return;

        // Text that is not a URL is ignored silently, with no Pro prompt.
        if (!Utils.IsValidURL(textData))
            return;

        // The Pro check comes after the URL check, so plain text never triggers the upgrade
        // message.
        if (!BrainContext.Brain.AccessContext.AllowPro)
        {
            PageContainerLocator?.Current?.ShowProRequiredMessage(ProUpgradeReason.FileAttachments);
            return;
        }

        await InteractionContext.AddUrlAttachmentAsync(textData, EntityContext.EntityId, EntityContext.EntityType);
    }

    /// <summary>
    /// Called when files are dropped on the attachment carousel
    /// </summary>
    /// <param name="dropData">The drop event data</param>
    private async Task HandleZoneFileDrop(DropEventData dropData)
    {
        if (EntityContext == null)
            return;

        // Check Pro access first
        if (!BrainContext.Brain.AccessContext.AllowPro)
        {
            PageContainerLocator?.Current?.ShowProRequiredMessage(ProUpgradeReason.FileAttachments);
            return;
        }

        // Show initial notification
        var startNotification = new VenusNotification(NotificationType.Info)
        {
            Title = Localizer["Commands.Attachment.AddAttachmentStartNotifTitle"],
            IsProgressNotification = true
        };
        ClientInfo.AddNotification(startNotification);

        // Separate flat files from folder files using the data we already collected during drop
        var (folderFiles, flatFiles) = dropData.SeparateFilesBySource();

        var addedCount = 0;

        // Handle flat files individually: stream each file straight to the interaction context
        if (flatFiles.Count > 0)
        {
            foreach (var browserFile in flatFiles)
            {
                try
                {
                    // No size cap is applied here, so any limit is left to the interaction
                    // context.
                    await using var fileStream = browserFile.OpenReadStream(maxAllowedSize: long.MaxValue);
                    if (await InteractionContext.AddInternalAttachmentFromStreamAsync(
                            fileStream,
                            browserFile.Name,
                            browserFile.Size,
                            browserFile.LastModified.DateTime,
                            EntityContext.EntityId,
                            EntityContext.EntityType))
                    {
                        // Attachment added with proper creation date
                        addedCount++;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Skip files whose upload was cancelled
                }
            }
        }

        // Handle folder files: copy to temp, then send folder path to InteractionContext
        if (folderFiles.Count > 0)
        {
            // Create a temporary directory to preserve relative paths
            var tempDir = Path.GetFullPath(Path.Combine(CoreFilePathResolver.ResolveTempRoot(), $"folder-upload-{Guid.NewGuid():N}"));

            // Track root folder paths for recursive processing
            var rootFolders = new HashSet<string>();

            foreach (var (browserFile, fileInfo) in folderFiles)
            {
                // Construct the full path preserving the directory structure
                var fullPath = Path.GetFullPath(Path.Combine(tempDir, fileInfo.RelativePath));
                // Entries that resolve outside the temp directory, or to the directory itself, are
                // skipped rather than written.
                if (!IsInsideFolder(fullPath, tempDir))
                    continue;

                var directory = Path.GetDirectoryName(fullPath);

                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                // Copy file content to temp location
                await using var fileStream = browserFile.OpenReadStream(maxAllowedSize: long.MaxValue);
                await using var tempFileStream = File.Create(fullPath);
                await fileStream.CopyToAsync(tempFileStream);

                // Extract root folder path (first segment of relative path)
                var pathSegments = fileInfo.RelativePath.Split('/', '\\');
                // A file dropped at the top level of the folder set has a single segment and
                // contributes no root folder; it is still copied but only reached through a root
                // that contains it.
                if (pathSegments.Length > 1)
                {
                    var rootFolder = Path.GetFullPath(Path.Combine(tempDir, pathSegments[0]));
                    // The root is checked separately because its first segment alone could still
                    // resolve outside the temp directory.
                    if (IsInsideFolder(rootFolder, tempDir))
                        rootFolders.Add(rootFolder);
                }
            }

            // Process each root folder recursively with the standard method
            var folderAddedCount = await InteractionContext.AddInternalAttachmentsAsync(rootFolders.ToList(), true, EntityContext.EntityId, EntityContext.EntityType, dropOperation: DropOperation.Copy);
            addedCount += folderAddedCount;

            // Clean up temp directory
            foreach (var rootFolder in rootFolders)
            {
                try { Directory.Delete(rootFolder, recursive: true); }
                catch
                {
                    // Ignore cleanup errors
                }
            }
        }

        // Removed before the success notification so the two never show together; nothing is shown
        // when no file was added.
        ClientInfo.RemoveNotification(startNotification.Id);

        // Show success notification
        if (addedCount > 0)
        {
            var successNotification = new VenusNotification(NotificationType.Success)
            {
                Title = Localizer["Commands.Attachment.AddAttachmentSuccessNotifTitle"],
            };

            await ClientInfo.ShowNotificationAndAutoDismissAsync(successNotification, duration: 1000);
        }
    }

    /// <summary>
    /// Returns whether a fully-qualified path lies strictly below the given fully-qualified folder
    /// </summary>
    private static bool IsInsideFolder(string fullPath, string folder)
    {
        // A separator is appended so that a sibling such as "folder-upload-x2" does not match the
        // prefix "folder-upload-x".
        var prefix = Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar;
        // Ordinal comparison on fully-resolved paths; the length check excludes the folder itself,
        // so only entries strictly below it count.
        return fullPath.StartsWith(prefix, StringComparison.Ordinal) && fullPath.Length > prefix.Length;
    }

    /// <summary>
    /// Handles double-click on the background to toggle between Maximized and Default view modes.
    /// Works even when properties are pinned (which shifts positioning).
    /// </summary>
    private async Task OnBackgroundDoubleClick()
    {
        try
        {
            if (VenusSession.IsPhoneUser)
                return;

            // The toggle applies only when the user enabled it in settings; phones never toggle.
            if (!ClientInfo.UserSettings.MaximizePlexAndContentOnDoubleClick)
                return;

            var newMode = InteractionContext.BrainSettings.ContentViewMode == ContentViewMode.Plex
                ? ContentViewMode.Split
                : ContentViewMode.Plex;

            await InteractionContext.UpdateContentViewModeAsync(newMode);
        }
        catch (Exception ex)
        {
            // Errors are logged rather than thrown so a failed toggle does not reach the
            // double-click event.
            logger.Error($"OnBackgroundDoubleClick exception: {ex.Message}");
        }
    }

    private Task OnSoftKeyboardVisibilityChangedAsync(object? sender, EventArgs e)
    {
        // The keyboard resizes the viewport, so restoring a saved pixel offset on the next render
        // would move the view away from where the user is typing.
        _skipNextScrollRestore = true;
        return InvokeAsync(StateHasChanged);
    }

    private Task OnFocusManagerChanged(Venus.Model.FocusedArea focusedArea, bool autoFocusEditor, bool scrollIntoView)
    {
        var editor = AttachmentsAndNoteSection?.NoteEditControl?.NotesEditor;
        var eventBus = editor?.GetEventBus();

        // Until the editor has rendered there is no event bus, and the focus change is ignored.
        if (eventBus != null)
        {
            var isNoteFocused = focusedArea == Venus.Model.FocusedArea.ContentAreaNotes;
            eventBus.UpdateEditorFocusState(isNoteFocused);
        }

        return Task.CompletedTask;
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    [JSInvokable]
    public void OnContentAreaHeightThresholdChanged(bool isBelowThreshold)
    {
        // The render is requested only when the state flips, so repeated threshold reports at the
        // same side cause no extra renders.
        if (_disableHeroImageDueToHeight != isBelowThreshold)
        {
            _disableHeroImageDueToHeight = isBelowThreshold;
            // Called from JavaScript outside the render context, so the re-render is marshalled
            // through InvokeAsync.
            InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Applies the text script style matching the focused field to the notes editor
    /// (header1 for name, header3 for label)
    /// </summary>
    private Task HandleFieldFocusChanged(string fieldName)
    {
        // Update the notes editor's paragraph style to match the focused field
        var editor = AttachmentsAndNoteSection?.NoteEditControl?.NotesEditor;
        var eventBus = editor?.GetEventBus();

        if (eventBus != null)
        {
            // Map field name to text script style
            var style = fieldName switch
            {
                "name" => "header1",
                "label" => "header3",
                _ => ""
            };

            // Fields other than name and label leave the paragraph style unchanged.
            if (!string.IsNullOrEmpty(style))
                eventBus.SetParagraphStyle(style);
        }

        // Only notify when the thought name gets focus (not label or other fields)
        if (fieldName == "name")
            GuidedModuleRunner?.NotifyEvent("thought-name-focused");

        return Task.CompletedTask;
    }

    private async Task OnNoteStyleButtonClickedAsync()
    {
        // Call page container to show welrelio theme dialog
        if (PageContainerLocator?.Current != null)
        {
            await InvokeAsync(() =>
            {
                PageContainerLocator.Current.ShowBrainThemeContentDialog(BrainContext.Brain);
            });
        }
    }

    /// <summary>
    /// Called when parameters are set - saves scroll position before entity changes
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();

        var newEntityId = EntityContext?.EntityId ?? Guid.Empty;
        // An empty new id never counts as a change, so clearing the selection keeps the previous
        // entity recorded and saves nothing.
        var entityChanging = _currentEntityId != newEntityId && newEntityId != Guid.Empty;

        // Drop the shared toolbar wiring when previewing - the editor toolbar
        // unmounts while the preview is up, so it needs to reconnect afterwards.
        if (IsPreviewingAttachment)
            _toolbarConnected = false;

        // Track notes text scale changes. If entity is also changing, the saved position
        // is captured before navigation - don't skip restore. If we're staying on the same
        // entity, the saved offset would be invalid, so skip the next restore.
        TrackNotesTextScaleChanges(entityChanging);

        if (entityChanging)
        {
            // Save scroll position for the current entity before changing
            if (_currentEntityId != Guid.Empty)
            {
                try
                {
                    await VulcanJS.VulcanUtilsInvokeVoidAsync("saveCurrentScrollPosition");
                }
                catch (Exception ex)
                {
                    logger.Warn($"OnParametersSetAsync: Failed to save scroll position: {ex.Message}");
                }
            }

            _currentEntityId = newEntityId;
            // A real entity switch overrides any pending skip, since the restore targets the new
            // entity's own saved offset rather than the current layout.
            _skipNextScrollRestore = false; // This is a real entity switch, so restore is desired  
            _toolbarConnected = false; // Toolbar needs to reconnect when editor re-renders

            // Register the new entity so its current scrollTop is captured on future saves
            try
            {
                await VulcanJS.VulcanUtilsInvokeVoidAsync("registerCurrentEntity", newEntityId.ToString());
            }
            catch (Exception ex)
            {
                logger.Warn($"OnParametersSetAsync: Failed to register entity: {ex.Message}");
            }
        }
        else if (newEntityId != Guid.Empty)
        {
            // Entity is NOT changing — this re-render is likely from a child component
            // (e.g., comment expansion). Save the current scroll position so it can be
            // restored after the new content (e.g., comment panel) is rendered.
            try
            {
                await VulcanJS.VulcanUtilsInvokeVoidAsync("savePreRenderScrollPosition");
            }
            catch (Exception ex)
            {
                logger.Warn($"OnParametersSetAsync: Failed to save pre-render scroll position: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Called after component has rendered - restores scroll position for current entity
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        var entityId = EntityContext?.EntityId ?? Guid.Empty;
        var entityType = EntityContext?.EntityType ?? (EntityType)(-1);

        // Register entity on first render only
        if (firstRender && entityId != Guid.Empty)
        {
            try
            {
                await VulcanJS.VulcanUtilsInvokeVoidAsync("registerCurrentEntity", entityType.ToString(), entityId.ToString());
            }
            catch (Exception ex)
            {
                logger.Warn($"OnAfterRenderAsync: Failed initial registration: {ex.Message}");
            }
        }

        // Initialize horizontal scroll prevention for iOS on first render
        if (firstRender)
        {
            // Not awaited, so a failure in this call cannot block the click-to-focus setup below
            // it.
            _ = VenusJS.VenusUtilsInvokeVoidAsync("preventHorizontalScroll", ContentAreaInnerId);
            await VulcanJS.VulcanUtilsInvokeVoidAsync("setupContentAreaClickToFocus", ContentAreaInnerId);
        }

        // Set up height observer on first render
        if (!_heightObserverSetUp)
        {
            // Set before the call so a failing setup is not retried on every render.
            _heightObserverSetUp = true;
            _objRef = DotNetObjectReference.Create(this);
            try
            {
                // The observer reports via OnContentAreaHeightThresholdChanged whether the outer
                // container's height is below 600, which hides the hero image.
                await VulcanJS.VulcanUtilsInvokeVoidAsync("observeContentAreaHeight", _objRef, "contentAreaOuter", 600);
            }
            catch (Exception ex)
            {
                logger.Warn($"OnAfterRenderAsync: Failed to set up height observer: {ex.Message}");
            }
        }

        // Focus manager is ready after first render
        if (!_focusManagerSubscribed)
        {
            FocusManager.OnFocusChanged += OnFocusManagerChanged;
            _focusManagerSubscribed = true;
        }

        // Soft keyboard subscription
        if (!_softKeyboardSubscribed)
        {
            VenusSession.SoftKeyboardVisibilityChangedAsync += OnSoftKeyboardVisibilityChangedAsync;
            _softKeyboardSubscribed = true;
        }

        // Toolbar: connect every render once AttachmentsAndNoteSection is bound.
        // Must NOT be guarded only by !firstRender - if the component mounts while its own
        // content (and thus AttachmentsAndNoteSection) is null, we'd lose the only render pass
        // where we could still wire it up, and the guard below would skip reconnecting forever.
        if ((!_toolbarConnected || (VenusEditorToolbar != null && !VenusEditorToolbar.IsConnected))
            && VenusEditorToolbar != null
            && AttachmentsAndNoteSection?.NoteEditControl?.NotesEditor != null
            && !IsPreviewingAttachment)
        {
            AttachmentsAndNoteSection.NoteEditControl.NotesEditor.SetToolbar(VenusEditorToolbar);
            VenusEditorToolbar.UpdateCountVisibility(
                InteractionContext.ClientInfo.UserSettings.ShowWordCount,
                InteractionContext.ClientInfo.UserSettings.ShowCharacterCount);
            var editor = AttachmentsAndNoteSection.NoteEditControl.NotesEditor;
            var eventBus = editor.GetEventBus();
            if (eventBus != null)
            {
                var isNoteFocused = FocusManager.FocusedArea == Venus.Model.FocusedArea.ContentAreaNotes;
                eventBus.UpdateEditorFocusState(isNoteFocused);
            }
            // Set only after a full wiring pass, so a render where the editor was not yet bound
            // leaves the flag false and retries next render.
            _toolbarConnected = true;
        }

        // Restore scroll position for the current entity (deferred until editor is ready)
        if (entityId != Guid.Empty && _currentEntityId == entityId && !_skipNextScrollRestore)
        {
            try
            {
                await VulcanJS.VulcanUtilsInvokeVoidAsync("restoreScrollForCurrentEntity");
            }
            catch (Exception ex)
            {
                logger.Warn($"OnAfterRenderAsync: Failed to restore scroll position: {ex.Message}");
            }
        }
        // Cleared after every render, so a skip requested by the soft keyboard or a text-scale
        // change suppresses exactly one restore and no more.
        _skipNextScrollRestore = false;
    }

    private string GetNotesEditorMaxWidthStyle()
    {
        var maxWidth = ClientInfo.UserSettings.NotesEditorMaxWidth;
        // A width of zero or less means no limit, so the editor spans the full width.
        if (maxWidth <= 0)
            return "width: 100%;";
        return $"max-width: {maxWidth.ToCss()}px; width: 100%; margin: 0 auto;";
    }

    private string GetBackgroundStyle() => $"background: #{InteractionContext.ContentAreaTheme.BackgroundColor.ToRGBAString()};";

    /// <summary>
    /// Detects when the user just changed <see cref="BrainSettings.NotesTextScalePercent"/>
    /// since the last render. When detected on a same-entity re-render, schedules the next
    /// scroll restore to be skipped, because the font-size change altered content height and
    /// the saved pixel offset would land in the wrong place.
    /// </summary>
    private void TrackNotesTextScaleChanges(bool entityWillChange)
    {
        // Forgetting the last value means the next observation is treated as a first one and
        // cannot trigger a skip.
        if (InteractionContext?.BrainSettings == null)
        {
            _lastKnownNotesTextScalePercent = null;
            return;
        }

        var currentScale = InteractionContext.BrainSettings.NotesTextScalePercent;

        // First observation - just record.
        if (_lastKnownNotesTextScalePercent == null)
        {
            _lastKnownNotesTextScalePercent = currentScale;
            return;
        }

        if (currentScale == _lastKnownNotesTextScalePercent.Value)
            return;

        // For example, 100 to 120 on the same entity sets the skip; 100 to 120 together with an
        // entity switch does not, because the switch clears the skip anyway.
        if (!entityWillChange)
            _skipNextScrollRestore = true;

        _lastKnownNotesTextScalePercent = currentScale;
    }

    private List<CustomToolbarButton> GetCustomToolbarButtons()
    {
        var buttons = new List<CustomToolbarButton>();

        // Add Attachment Button
        if (EntityContext != null)
        {
            buttons.Add(new CustomToolbarButton(
                id: "CustomRenderFragment.AttachButton",
                content: builder =>
                {
                    builder.OpenComponent<AddAttachmentButton>(0);
                    builder.AddComponentParameter(1, "EntityContext", EntityContext);
                    builder.CloseComponent();
                },
                relativeToCommandId: "VenusEditor.Insert",
                position: CustomButtonPosition.After));
        }

        return buttons;
    }

    /// <summary>
    /// Disposes the content area and cleans up event subscriptions
    /// </summary>
    public void Dispose()
    {
        // Unsubscribe from focus manager
        if (_focusManagerSubscribed)
        {
            FocusManager.OnFocusChanged -= OnFocusManagerChanged;
            _focusManagerSubscribed = false;
        }

        // Unsubscribe from soft keyboard visibility events
        if (_softKeyboardSubscribed)
        {
            VenusSession.SoftKeyboardVisibilityChangedAsync -= OnSoftKeyboardVisibilityChangedAsync;
            _softKeyboardSubscribed = false;
        }

        // Clean up horizontal scroll prevention
        _ = VenusJS.VenusUtilsInvokeVoidAsync("removePreventHorizontalScroll", ContentAreaInnerId);
        _ = VulcanJS.VulcanUtilsInvokeVoidAsync("removeContentAreaClickToFocus");

        // Clean up height observer
        if (_heightObserverSetUp)
        {
            _ = VulcanJS.VulcanUtilsInvokeVoidAsync("removeContentAreaHeightObserver");
        }

        // Dispose of the DotNetObjectReference
        _objRef?.Dispose();
    }

    /// <summary>
    /// Gets the content area inner ID constant.
    /// </summary>
    public const string ContentAreaInnerId = "contentAreaInner";
}
