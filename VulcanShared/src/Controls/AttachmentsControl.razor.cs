/*
 * Renders a brain entity's attachments as a grid or list drop zone and connects it to browser
 * scripts for drag-and-drop, reordering and keyboard navigation. Each parameter set copies the
 * caller's list into a private list, and both rendering and script wiring read that copy. After a
 * render, under a one-slot lock, the component passes a .NET object reference to script helpers,
 * which call back into the script-invokable methods for text drops, native drops on Deku hosts,
 * drags out to the desktop, reorder requests and arrow-key navigation. Native drops add items one
 * at a time through the interaction context while a progress notification updates. Disposal takes
 * the same lock, removes the script handlers and releases the reference.
 */
#nullable enable
using WelreLio.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Newtonsoft.Json;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Controls;
using Venus.Model;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages.BrainView;
using VulcanShared.Services;

namespace VulcanShared.Controls;

/// <summary>
/// Implements IAsyncDisposable because teardown has to await script calls that remove handlers
/// before the object reference the scripts hold is released.
/// </summary>
public class AttachmentsControl : VenusComponentBase, IAsyncDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.AttachmentsControl");

    [Inject] CoreFilePathResolver CoreFilePathResolver { get; set; } = null!;
    [Inject] PageContainerLocator PageContainerLocator { get; set; } = null!;
    [Inject] IJSRuntime JSRuntime { get; set; } = null!;
    [Inject] VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] ILocalizer Localizer { get; set; } = null!;
    [Inject] IDekuBridge DekuBridge { get; set; } = null!;
    [Inject] IBrainFilePathResolverFactory BrainFilePathResolverFactory { get; set; } = null!;
    [Inject] VenusJS VenusJS { get; set; } = null!;
    [Inject] VulcanJS VulcanJS { get; set; } = null!;
    [Inject] BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;

    /// <summary>
    /// Must be supplied by an ancestor. Several properties below dereference it with no null check:
    /// settings, brain context, theme, and the add-attachment calls.
    /// </summary>
    [CascadingParameter] public IInteractionContext InteractionContext { get; set; } = null!;

    /// <summary>
    /// Never changed by this component. OnParametersSet copies it, and everything else reads the
    /// copy.
    /// </summary>
    [Parameter] public List<Attachment> Attachments { get; set; } = new();
    [Parameter] public ContentEntityContext EntityContext { get; set; } = null!;
    /// <summary>
    /// Passed unchanged to every child AttachmentControl and never invoked here.
    /// </summary>
    [Parameter] public Func<Attachment, bool, bool, Task<bool>> OnAttachmentClicked { get; set; } = null!;
    /// <summary>
    /// Raised for text drops and for files picked through the hidden input. Native Deku drops
    /// bypass it and add attachments directly through the interaction context.
    /// </summary>
    [Parameter] public EventCallback<DropEventData> OnFilesOrTextDropped { get; set; }
    [Parameter] public bool UseUserThemeColors { get; set; }

    /// <summary>
    /// Callback invoked when user wants to navigate up from attachments (e.g., pressing arrow up at first position).
    /// </summary>
    [Parameter] public Func<Task>? OnNavigateUpFromAttachmentsRequested { get; set; }

    /// <summary>
    /// Callback invoked when user wants to navigate down from attachments (e.g., pressing arrow down at last position).
    /// </summary>
    [Parameter] public Func<Task>? OnNavigateDownFromAttachmentsRequested { get; set; }

    /// <summary>
    /// Used as the element id in both render branches and as the id or selector in every script
    /// call. Whichever branch renders, first-render setup finds an element under the same id, and
    /// teardown targets the same one.
    /// </summary>
    private string _attachmentsSectionId = "attachments-section";
    /// <summary>
    /// Given to the content-area drag detection script so it can reach the hidden file input. The
    /// input itself is rendered only on non-Deku hosts.
    /// </summary>
    private string InputFileId => "attachments-control-input-file";

    private string _attachmentsSectionLayoutClasses =>
        "relative grid content-center outline-dashed outline-2 outline-offset-8 transition-all ease-out duration-300 rounded-lg";

    /// <summary>
    /// Initial and maximum count of 1 make this a mutex. It keeps after-render script setup and
    /// DisposeAsync teardown from interleaving.
    /// </summary>
    private readonly SemaphoreSlim _jsInteropLock = new(1, 1);
    private List<Attachment> _attachments = new();
    /// <summary>
    /// One attachment or list mode gives a single column. Otherwise columns grow with width, so
    /// three attachments in grid mode can spread across up to five columns at the widest
    /// breakpoint. The value is emitted as the data-sizing attribute, not as classes on the
    /// element.
    /// </summary>
    private string SizingClasses =>
        // Single right now shares same class as grid cols 1
        _attachments.Count == 1 || AttachmentsViewMode == AttachmentsViewMode.List
            ? "grid-cols-1"
            : "grid-cols-1 xl:grid-cols-2 3xl:grid-cols-3 5xl:grid-cols-4 7xl:grid-cols-5";

    /// <summary>
    /// These values are read from the interaction context on each access, so a settings change
    /// shows up on the next render without extra state here.
    /// </summary>
    private AttachmentsViewMode AttachmentsViewMode => InteractionContext.BrainSettings.AttachmentsViewMode;
    private bool UseCompactLayout => InteractionContext.BrainSettings.CompactAttachments;
    private BrainContext BrainContext => InteractionContext.BrainContext;
    /// <summary>
    /// Handles appear only on Deku macOS or Electron hosts, and only with more than one attachment,
    /// since a single item has nothing to be reordered against.
    /// </summary>
    private bool ShowDragHandles => (BackendPlatformInfo.IsDekuMacOs || BackendPlatformInfo.IsElectron) && _attachments.Count > 1;

    protected override void OnParametersSet()
    {
        // A new list on every parameter set gives a render-time snapshot. Changes the caller makes
        // to its own list afterwards appear only at the next parameter set.
        _attachments = new List<Attachment>(Attachments);
    }

    /// <summary>
    /// Holds file paths the script stored ahead of a file pick. OnFilesSelected sends them with the
    /// files and then resets the field to an empty JSON array.
    /// </summary>
    private string _filePathsJson = "[]";
    /// <summary>
    /// Created once on the first render and shared by every script registration. DisposeAsync
    /// releases it after the script handlers are removed.
    /// </summary>
    private DotNetObjectReference<AttachmentsControl>? _objRef;
    private InputFile? _inputFile;

    /// <summary>
    /// Protected render method
    /// </summary>
    /// <param name="__builder"></param>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        #nullable disable
        // The style block comes before both branches, so the drop-hovered rules cover both the
        // empty zone and the populated section. Script adds and removes drop-hovered; the markup
        // never sets it.
        __builder.AddMarkupContent(0, "<style>\n/* Drag and drop insertion line indicator */\n.attachment-drop-line {\n    position: absolute;\n    background-color: rgb(var(--vusr-accent-primary));\n    border-radius: 2px;\n    z-index: 1000;\n    pointer-events: none;\n}\n\n/* Horizontal line for list mode */\n.attachment-drop-line.horizontal {\n    left: 0;\n    right: 0;\n    height: 2px;\n}\n\n/* Arrow at the left side of horizontal drop line for list mode */\n.attachment-drop-line.horizontal::before {\n    content: '';\n    position: absolute;\n    left: -10px;\n    top: 50%;\n    transform: translateY(-50%);\n    width: 0;\n    height: 0;\n    border-top: 6px solid transparent;\n    border-bottom: 6px solid transparent;\n    border-left: 6px solid rgb(var(--vusr-accent-primary));\n}\n\n/* Vertical line for grid mode */\n.attachment-drop-line.vertical {\n    width: 2px;\n    /* top and height will be set dynamically based on the row */\n}\n\n/* Arrow at the bottom of vertical drop line for grid mode */\n.attachment-drop-line.vertical::after {\n    content: '';\n    position: absolute;\n    bottom: -10px;\n    left: 50%;\n    transform: translateX(-50%);\n    width: 0;\n    height: 0;\n    border-left: 6px solid transparent;\n    border-right: 6px solid transparent;\n    border-bottom: 6px solid rgb(var(--vusr-accent-primary));\n}\n\n/* Make ghost element more transparent when dragging attachments */\n.drag-ghost[data-attachment-id] {\n    opacity: 0.5 !important;\n}\n\n/* Drop feedback controlled by JavaScript-added 'drop-hovered' class */\n.empty-drop-zone {\n    height: 0;\n    outline-color: transparent;\n}\n.empty-drop-zone.drop-hovered {\n    height: 100px;\n    outline-color: rgb(var(--vusr-accent-primary));\n}\n\n.attachments-section {\n    min-height: 0;\n    outline-color: transparent;\n    transition-property: min-height, outline-color;\n}\n.attachments-section:focus,\n.attachments-section:focus-visible {\n    outline-color: transparent;\n}\n.attachments-section div[keyboard-selectable].keyboard-selected {\n    box-shadow: 0 0 0 2px rgb(var(--vusr-accent-primary)) !important;\n    border-radius: 2px;\n}\n.attachments-section.drop-hovered {\n    min-height: 100px;\n    outline-color: rgb(var(--vusr-accent-primary));\n}\n\n#drop-zone-plus-icon {\n    scale: 0;\n}\n.drop-hovered #drop-zone-plus-icon {\n    scale: 1;\n}\n</style>");

        // With no attachments the zone has zero height and a transparent outline, so it takes no
        // space until a hover grows it to 100px and shows the plus icon.
        if (_attachments.Count == 0)
        {
            __builder.OpenElement(1, "div");
            __builder.AddAttribute(2, "id", (string?)_attachmentsSectionId);
            __builder.AddAttribute(3, "class", "empty-drop-zone outline-dashed outline-2 outline-offset-8 transition-all ease-out duration-300 rounded-lg relative");

            // File icon with plus sign, centered, shown when hovering
            __builder.AddMarkupContent(4, "<div id=\"drop-zone-plus-icon\" class=\"absolute inset-0 flex items-center justify-center transition-all ease-out duration-150 pointer-events-none\"><div class=\"w-20 h-20 flex items-center justify-center rounded-2xl bg-vusr-accent-primary/10 backdrop-blur ring-2 transition-all duration-200\" style=\"--tw-ring-color: rgb(var(--vusr-accent-primary) / 0.3);\"><svg class=\"w-16 h-20\" style=\"stroke: rgb(var(--vusr-accent-primary));\" fill=\"none\" stroke-width=\"1\" stroke-linecap=\"round\" stroke-linejoin=\"round\" viewBox=\"0 0 24 24\"><path d=\"M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8l-6-6z\"></path>\n                    <polyline points=\"14 2 14 8 20 8\"></polyline>\n                    <line x1=\"12\" y1=\"10\" x2=\"12\" y2=\"14\" stroke-width=\"1\"></line>\n                    <line x1=\"10\" y1=\"12\" x2=\"14\" y2=\"12\" stroke-width=\"1\"></line></svg></div></div>");
            __builder.CloseElement();
        }
        else
        {
            // The keyboard-selectable-group attribute and tabindex 0 make the section focusable,
            // so the keyboard handler attached after render can receive arrow keys.
            __builder.OpenElement(5, "div");
            __builder.AddAttribute(6, "id", (string?)_attachmentsSectionId);
            __builder.AddAttribute(7, "class", _attachmentsSectionLayoutClasses + " attachments-section");
            __builder.AddAttribute(8, "data-sizing", SizingClasses);
            __builder.AddAttribute(9, "keyboard-selectable-group");
            __builder.AddAttribute(10, "tabindex", "0");
            // Every child gets the same theme, handle visibility, click callback, theme-color flag
            // and truncation. Only the attachment differs.
            foreach (var attachment in _attachments)
            {
                __builder.OpenComponent<AttachmentControl>(11);
                __builder.AddComponentParameter(12, "Attachment", attachment);
                __builder.AddComponentParameter(13, "ContentAreaTheme", InteractionContext.ContentAreaTheme);
                __builder.AddComponentParameter(14, "ShowDragHandle", ShowDragHandles);
                __builder.AddComponentParameter(15, "OnAttachmentClicked", OnAttachmentClicked);
                __builder.AddComponentParameter(16, "UseUserThemeColors", UseUserThemeColors);
                __builder.AddComponentParameter(17, "Truncate", true);
                __builder.CloseComponent();
            }
            // File icon with plus sign, centered, shown when hovering
            __builder.AddMarkupContent(18, "<div id=\"drop-zone-plus-icon\" class=\"absolute inset-0 flex items-center justify-center transition-all ease-out duration-150 pointer-events-none\"><div class=\"w-20 h-20 flex items-center justify-center rounded-2xl bg-vusr-accent-primary/10 backdrop-blur ring-2 transition-all duration-200\" style=\"--tw-ring-color: rgb(var(--vusr-accent-primary) / 0.3);\"><svg class=\"w-16 h-20\" style=\"stroke: rgb(var(--vusr-accent-primary));\" fill=\"none\" stroke-width=\"1\" stroke-linecap=\"round\" stroke-linejoin=\"round\" viewBox=\"0 0 24 24\"><path d=\"M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8l-6-6z\"></path>\n                    <polyline points=\"14 2 14 8 20 8\"></polyline>\n                    <line x1=\"12\" y1=\"10\" x2=\"12\" y2=\"14\" stroke-width=\"1\"></line>\n                    <line x1=\"10\" y1=\"12\" x2=\"14\" y2=\"12\" stroke-width=\"1\"></line></svg></div></div>");
            __builder.CloseElement();
        }

        // Deku hosts get drops through the native handler registered after the first render, so
        // the hidden HTML file input is rendered only elsewhere.
        if (!BackendPlatformInfo.IsDeku)
        {
            __builder.OpenComponent<InputFile>(19);
            __builder.AddComponentParameter(20, "id", InputFileId);
            // Selection changes on the hidden input go to OnFilesSelected, which forwards the
            // files to the drop callback.
            __builder.AddComponentParameter(21, "OnChange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<InputFileChangeEventArgs>((object)this, OnFilesSelected));
            __builder.AddComponentParameter(22, "multiple", true);
#pragma warning disable BL0005
            __builder.AddComponentParameter(23, "style", "display: none;");
#pragma warning restore BL0005
            __builder.AddComponentReferenceCapture(24, __value => _inputFile = (InputFile)__value);
            __builder.CloseComponent();
        }
        #nullable restore
    }

    /// <summary>
    /// The disposed flag is checked before and after awaiting the lock, because DisposeAsync can
    /// set it while this call waits. Without the second check, setup could run against a torn-down
    /// component.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Check if component is disposed
        if (_isDisposed)
        {
            return;
        }

        await _jsInteropLock.WaitAsync();

        try
        {
            // Check again after acquiring the lock
            if (_isDisposed)
            {
                return;
            }

            // Sizing, content-area drag detection and Deku registration run only once, since they
            // are tied to the section and the object reference rather than to individual
            // attachments.
            if (firstRender)
            {
                // Initialize the DotNetObjectReference for calling .NET methods from JavaScript
                _objRef ??= DotNetObjectReference.Create(this);

                // Set up JS interop for dynamic sizing classes on the attachments section
                await VenusJS.VenusUtilsInvokeVoidAsync(
                    "setupDynamicSizingClasses",
                    new object[] { "contentAreaOuter:" + _attachmentsSectionId });

                // Initialize content area drag detection
                await VulcanJS.DragAndDropHelperJSInvokeVoidAsync("initContentAreaDragDetection", new object[] { _objRef, InputFileId });

                // On Deku the native drop handler also gets the object reference, so it can call
                // HandleNativeContentAreaDropAsync.
                if (BackendPlatformInfo.IsDeku)
                {
                    // Register with Deku native drop handler
                    await JSRuntime.InvokeVoidAsync("window.blazorNativeDropHandler.registerAttachmentsControl", _objRef);
                }
            }

            // Skip if disposed or the object reference is missing
            if (_isDisposed || _objRef == null)
                return;

            // Initialize attachment drag and drop when there are attachments
            if (_attachments.Count > 0)
            {
                // Runs after every render that has attachments, because the children may have
                // changed. The view mode name lets the script tell list layout from grid layout.
                await VulcanJS.DragAndDropHelperJSInvokeVoidAsync("initAttachmentDragAndDrop", [_objRef, _attachmentsSectionId, AttachmentsViewMode.ToString()]);

                // Keyboard-selectable markers go on the attachments before the keyboard handler is
                // set up. The handler gets the object reference so it can call the up and down
                // navigation methods.
                await VulcanJS.VulcanUtilsInvokeVoidAsync("addKeyboardSelectableToAttachments", [$"#{_attachmentsSectionId}"]);
                await VulcanJS.VulcanUtilsInvokeVoidAsync("setupAttachmentsSectionKeyboardHandler", [$"#{_attachmentsSectionId}", _objRef]);
            }
        }
        finally
        {
            // Released in finally so a failing script call cannot leave the lock held and block
            // DisposeAsync.
            _jsInteropLock.Release();
        }
    }

    /// <summary>
    /// Called from JavaScript to store file paths that will be sent with the drop event
    /// </summary>
    [JSInvokable, System.Reflection.Obfuscation(Exclude = true)]
    public async Task StoreFilePathsData(string filePathsJson)
    {
        // A null argument becomes an empty JSON array, so the drop callback always receives valid
        // JSON text.
        _filePathsJson = filePathsJson ?? "[]";
    }

    /// <summary>
    /// Called from JavaScript when content area drop is detected with text/HTML
    /// </summary>
    [JSInvokable, System.Reflection.Obfuscation(Exclude = true)]
    public async Task HandleContentAreaDrop(string textData, int fileCount)
    {
        // Only text drops raise the callback here, with no files and empty paths. Empty or
        // whitespace text does nothing, and fileCount is not consulted.
        if (!string.IsNullOrWhiteSpace(textData))
        {
            // Text/link drop - no files or file paths are sent
            await OnFilesOrTextDropped.InvokeAsync(new DropEventData
            {
                Files = Array.Empty<IBrowserFile>(),
                TextData = textData,
                FilePathsJson = "[]"
            });
        }
    }

    /// <summary>
    /// Handles file selection from the HTML input element.
    /// </summary>
    private async Task OnFilesSelected(InputFileChangeEventArgs e)
    {
        // Selections over 10,000 files are rejected in full, not truncated. The error notification
        // shows both counts with group separators, such as 12,345 and 10,000, and closes after
        // 3000 ms.
        if (e.FileCount > 10000)
        {
            VenusNotification notification = new(NotificationType.Error)
            {
                Title = Localizer["PlexDropZone.TooManyFilesTitle"],
                Description = Localizer.Format("PlexDropZone.TooManyFilesDesc", e.FileCount.ToString("N0"), 10000.ToString("N0"))
            };
            // Returning here leaves any stored file paths in place for the next pick.
            await ClientInfo.ShowNotificationAndAutoDismissAsync(notification, 3000);
            return;
        }

        // Get all files
        var files = e.GetMultipleFiles(10000);

        // Invoke the callback with files and stored file paths
        await OnFilesOrTextDropped.InvokeAsync(new DropEventData
        {
            Files = files,
            TextData = "",
            FilePathsJson = _filePathsJson
        });

        // Reset after sending, so paths stored for this pick are not attached to the next one.
        _filePathsJson = "[]";
    }

    /// <summary>
    /// Looks the attachment up in the rendered copy and dispatches by type to a native drag through
    /// the Deku bridge. Unknown ids, non-desktop hosts and unhandled types are logged and ignored.
    /// Exceptions are logged, not rethrown, so the script call always completes.
    /// </summary>
    [JSInvokable, System.Reflection.Obfuscation(Exclude = true)]
    public async Task StartAttachmentDragOperationAsync(Guid attachmentId, double? screenX, double? screenY)
    {
        try
        {
            var attachment = _attachments.FirstOrDefault(a => a.Id == attachmentId);
            if (attachment == null)
            {
                logger.Warn(LogMessage.Create($"Attachment not found for drag operation: {attachmentId}"));
                return;
            }

            if (!BackendPlatformInfo.IsDekuDesktop)
            {
                logger.Debug(LogMessage.Create("Native drag operation not supported on current platform"));
                return;
            }

            // Files, images and videos are dragged as files. Internal directories, subdirectories
            // and folder containers are dragged as folders. External URLs are dragged as links.
            switch (attachment.Type)
            {
                case AttachmentType.InternalFile:
                case AttachmentType.Image:
                case AttachmentType.Video:
                    await StartNativeFileDrag(attachment, screenX, screenY);
                    break;
                case AttachmentType.InternalDirectory:
                case AttachmentType.SubDirectory:
                case AttachmentType.FolderContainer:
                    await StartNativeFolderDrag(attachment, screenX, screenY);
                    break;
                case AttachmentType.ExternalUrl:
                    await StartNativeUrlDrag(attachment, screenX, screenY);
                    break;
                default:
                    logger.Error(LogMessage.Create($"Unhandled attachment type for drag operation: {attachment.Type}"));
                    break;
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create("Failed to start attachment drag operation: " + ex.Message));
        }
    }

    /// <summary>
    /// A resolver is built for each call from the brain's access context to turn the attachment
    /// into a full path on disk. A missing file is logged and no drag starts.
    /// </summary>
    private async Task StartNativeFileDrag(Attachment attachment, double? screenX, double? screenY)
    {
        var filePathResolver = BrainFilePathResolverFactory.CreateWithAccessContext(BrainContext.Brain.AccessContext);
        var filePath = filePathResolver.ResolveFullAttachmentLocation(attachment);

        if (!File.Exists(filePath))
        {
            logger.Warn(LogMessage.Create("Attachment file not found at path: " + filePath));
            return;
        }
        // Missing screen coordinates become 0 before they are passed to the bridge.
        await DekuBridge.StartNativeFileDragAsync(filePath, screenX ?? 0, screenY ?? 0);
    }

    /// <summary>
    /// Mirrors the file case, but checks Directory.Exists, so a path that exists only as a file is
    /// rejected here.
    /// </summary>
    private async Task StartNativeFolderDrag(Attachment attachment, double? screenX, double? screenY)
    {
        var filePathResolver = BrainFilePathResolverFactory.CreateWithAccessContext(BrainContext.Brain.AccessContext);
        var folderPath = filePathResolver.ResolveFullAttachmentLocation(attachment);

        if (!Directory.Exists(folderPath))
        {
            logger.Warn(LogMessage.Create("Attachment directory not found at path: " + folderPath));
            return;
        }
        await DekuBridge.StartNativeFolderDragAsync(folderPath, screenX ?? 0, screenY ?? 0);
    }

    /// <summary>
    /// URL attachments need no path resolution. Location is passed as-is, and a null or empty value
    /// is logged and skipped.
    /// </summary>
    private async Task StartNativeUrlDrag(Attachment attachment, double? screenX, double? screenY)
    {
        if (string.IsNullOrEmpty(attachment.Location))
        {
            logger.Warn(LogMessage.Create($"Attachment URL is empty for attachment: {attachment.Name}"));
            return;
        }

        await DekuBridge.StartNativeUrlDragAsync(attachment.Location, screenX ?? 0, screenY ?? 0);
    }


    /// <summary>
    /// Unknown ids are ignored. newIndex goes to the brain context unchanged, with no range check
    /// here.
    /// </summary>
    [JSInvokable, System.Reflection.Obfuscation(Exclude = true)]
    public async Task HandleAttachmentReorder(Guid draggedAttachmentId, int newIndex)
    {
        var attachmentToMove = _attachments.FirstOrDefault(a => a.Id == draggedAttachmentId);
        if (attachmentToMove == null) return;

        // Handle the reorder locally
        await ChangeAttachmentOrder(attachmentToMove, newIndex);
    }

    /// <summary>
    /// Changes the order of an attachment within the current list.
    /// </summary>
    /// <param name="attachmentToMove">The attachment to move.</param>
    /// <param name="newIndex">The new index for the attachment.</param>
    [JSInvokable, System.Reflection.Obfuscation(Exclude = true)]
    private async Task ChangeAttachmentOrder(Attachment attachmentToMove, int newIndex)
    {
        logger.Debug(LogMessage.Create($"Attachment {attachmentToMove.Name} moved to index {newIndex}"));

        await BrainContext.SetAttachmentIndexAsync(newIndex, new List<Attachment> { attachmentToMove });

        await InvokeAsync(StateHasChanged);
    }

    [JSInvokable, System.Reflection.Obfuscation(Exclude = true)]
    public async Task HandleNativeContentAreaDropAsync(string dropDataJson)
    {
        try
        {
            // Runs only on Deku hosts. Malformed-but-parsable JSON that yields null, or drop data
            // without content, ends the call silently.
            if (!BackendPlatformInfo.IsDeku) return;
            var dropData = JsonConvert.DeserializeObject<NativeDropData>(dropDataJson);
            if (dropData == null || !dropData.HasContent) return;

            // The drop data decides the operation, given the user's default drop operation.
            var dropOperation = dropData.GetOperation(ClientInfo.UserSettings.DefaultDropOperation);
            logger.Debug(LogMessage.Create($"Native content area drop: operation: {dropOperation}, files: {dropData.Files?.Count ?? 0}, folders: {dropData.Folders?.Count ?? 0}, urls: {dropData.Urls?.Count ?? 0}"));

            var accessContext = BrainContext.Brain.AccessContext;
            // Without Pro access a Pro-required message is shown, when a page container is
            // available, and nothing is added.
            if (!accessContext.AllowPro)
            {
                PageContainerLocator?.Current?.ShowProRequiredMessage(ProUpgradeReason.FileAttachments);
                return;
            }

            // URLs, files and folders all count toward the item total used for the count-based
            // fallback progress and the progress text.
            var totalItems = (dropData.Urls?.Count ?? 0) + (dropData.Files?.Count ?? 0) + (dropData.Folders?.Count ?? 0);
            var totalBytes = dropData.TotalBytes;
            var processedItems = 0;
            var processedBytes = 0L;
            var progressStart = DateTime.UtcNow;
            // Passed by ref to CalculateEta so the smoothing state carries over from one item to
            // the next.
            var etaSmoother = 0.0;

            var notification = new VenusNotification(NotificationType.Info)
            {
                Title = Localizer["Commands.Attachment.AddAttachmentStartNotifTitle"],
                Description = ProgressTrackingHelper.FormatProgress(0, totalItems, null),
                IsProgressNotification = true,
            };
            // The progress notification is shown at 0% before the first item is added.
            UpdateProgressBar(notification, 0);
            ClientInfo.AddNotification(notification);

            var successCount = 0;

            // Add URLs first (shortcuts before folders/files)
            if (dropData.Urls != null && dropData.Urls.Count > 0)
            {
                // URLs are added before files and folders. They add no bytes, so with byte totals
                // known the bar stays at 0% through the URLs.
                foreach (var url in dropData.Urls)
                {
                    if (await InteractionContext.AddUrlAttachmentAsync(url, EntityContext.EntityId, EntityContext.EntityType))
                        successCount++;
                    processedItems++;
                    // Progress is based on bytes when a total is known, otherwise on item count.
                    // Example: TotalBytes 1000 with files of 300 and 700 bytes reads 30% then
                    // 100%. With TotalBytes 0 and four items, it reads 25, 50, 75, 100, and no ETA
                    // is shown.
                    var progress = totalBytes > 0 ? processedBytes * 100.0 / totalBytes : processedItems * 100.0 / totalItems;
                    var eta = totalBytes > 0 ? ProgressTrackingHelper.CalculateEta(progressStart, processedBytes, totalBytes, ref etaSmoother) : null;
                    notification.Description = ProgressTrackingHelper.FormatProgress(processedItems, totalItems, eta);
                    UpdateProgressBar(notification, progress);
                    ClientInfo.UpdateNotifications();
                }
            }

            if (dropData.Files != null && dropData.Files.Count > 0)
            {
                foreach (var file in dropData.Files)
                {
                    if (await InteractionContext.AddInternalAttachmentAsync(file, false, EntityContext.EntityId, EntityContext.EntityType, dropOperation))
                        successCount++;
                    processedItems++;
                    // A file missing from FileSizes still counts as processed but adds no bytes,
                    // so byte-based progress can finish below 100%.
                    if (dropData.FileSizes.TryGetValue(file, out var fileSize))
                        processedBytes += fileSize;
                    var progress = totalBytes > 0 ? processedBytes * 100.0 / totalBytes : processedItems * 100.0 / totalItems;
                    var eta = totalBytes > 0 ? ProgressTrackingHelper.CalculateEta(progressStart, processedBytes, totalBytes, ref etaSmoother) : null;
                    notification.Description = ProgressTrackingHelper.FormatProgress(processedItems, totalItems, eta);
                    UpdateProgressBar(notification, progress);
                    ClientInfo.UpdateNotifications();
                }
            }

            if (dropData.Folders != null && dropData.Folders.Count > 0)
            {
                foreach (var folder in dropData.Folders)
                {
                    // The true flag marks the path as a folder. Folder byte sizes come from
                    // FolderSizes in the same way file sizes do.
                    if (await InteractionContext.AddInternalAttachmentAsync(folder, true, EntityContext.EntityId, EntityContext.EntityType, dropOperation))
                        successCount++;
                    processedItems++;
                    if (dropData.FolderSizes.TryGetValue(folder, out var folderSize))
                        processedBytes += folderSize;
                    var progress = totalBytes > 0 ? processedBytes * 100.0 / totalBytes : processedItems * 100.0 / totalItems;
                    var eta = totalBytes > 0 ? ProgressTrackingHelper.CalculateEta(progressStart, processedBytes, totalBytes, ref etaSmoother) : null;
                    notification.Description = ProgressTrackingHelper.FormatProgress(processedItems, totalItems, eta);
                    UpdateProgressBar(notification, progress);
                    ClientInfo.UpdateNotifications();
                }
            }

            // The progress notification is removed whatever the outcome. A success notification
            // appears for 1000 ms only if at least one item was added; failures get no
            // notification here.
            ClientInfo.RemoveNotification(notification.Id);

            if (successCount > 0)
            {
                var successNotification = new VenusNotification(NotificationType.Success)
                {
                    Title = Localizer["Commands.Attachment.AddAttachmentSuccessNotifTitle"],
                };
                await ClientInfo.ShowNotificationAndAutoDismissAsync(successNotification, 1000);
            }

            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            // Errors are logged, not rethrown, so the native handler's call completes.
            logger.Error(LogMessage.Create("Error handling native content area drop: " + ex.Message));
        }
    }

    /// <summary>
    /// Replaces the notification's bottom fragment with one that captures this percentage. The
    /// change becomes visible only when the notification is added or UpdateNotifications is called.
    /// </summary>
    private void UpdateProgressBar(VenusNotification notification, double progressPercent)
    {
        notification.BottomCustomRenderFragment = builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mt-2");
            builder.OpenComponent<LinearProgressBar>(2);
            builder.AddAttribute(3, "Progress", progressPercent);
            builder.AddAttribute(4, "ProgressTrackColors", "bg-[#6a9af7]");
            builder.CloseComponent();
            builder.CloseElement();
        };
    }

    /// <summary>
    /// Invoked from script. It does nothing when the parent supplied no callback.
    /// </summary>
    [JSInvokable, System.Reflection.Obfuscation(Exclude = true)]
    public async Task OnNavigateUpFromAttachments()
    {
        if (OnNavigateUpFromAttachmentsRequested != null)
        {
            await OnNavigateUpFromAttachmentsRequested();
        }
    }

    /// <summary>
    /// The downward counterpart of OnNavigateUpFromAttachments. It also does nothing without a
    /// callback.
    /// </summary>
    [JSInvokable, System.Reflection.Obfuscation(Exclude = true)]
    public async Task OnNavigateDownFromAttachments()
    {
        if (OnNavigateDownFromAttachmentsRequested != null)
        {
            await OnNavigateDownFromAttachmentsRequested();
        }
    }

    private bool _isDisposed = false;

    /// <summary>
    /// The flag is set before waiting on the lock. An after-render call that is waiting, or that
    /// starts later, sees it and skips its script setup. A second DisposeAsync returns at once and
    /// never touches the disposed lock.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;

        await _jsInteropLock.WaitAsync();
        try
        {
            // Clean up attachment drag and drop
            if (_attachments.Count > 0)
            {
                try
                {
                    await VulcanJS.DragAndDropHelperJSInvokeVoidAsync("cleanupAttachmentDragAndDrop", [_attachmentsSectionId]);
                    await VulcanJS.VulcanUtilsInvokeVoidAsync("removeAttachmentsSectionKeyboardHandler", [$"#{_attachmentsSectionId}"]);
                }
                catch (ObjectDisposedException)
                {
                    // JS Runtime object already disposed - this is acceptable
                }
                catch (JSDisconnectedException)
                {
                    // JavaScript module/object is disconnected - this is acceptable
                }
            }

            // Released after the script cleanup calls, so the handlers are removed before the
            // reference they hold becomes invalid.
            _objRef?.Dispose();
            _objRef = null;
        }
        finally
        {
            _jsInteropLock.Release();
            // The lock is released and then disposed in that order.
            _jsInteropLock.Dispose();
        }
    }
}
