/*
 * Shows an entity's attachments and lets the user drill into its internal folders, wrapping
 * AttachmentsControl with an optional toolbar that holds a view-options menu button and a
 * breadcrumb trail. What is shown lives in _attachments; _currentFolderPath is null at the top
 * level and otherwise holds the open folder's Location; _breadcrumbs holds a root entry plus one
 * entry per opened folder. Parameter changes, folder and breadcrumb clicks, and the interaction
 * context's CascadingStateChange and DataEvicted events update these fields, mostly through
 * NavigateToFolder, NavigateToRoot and RefreshCurrentFolder. Initialize subscribes to the two
 * events, and Dispose unsubscribes and disposes the command and menu data.
 */
using System.ComponentModel;
using System.Linq;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;

using VulcanShared.Commands;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;

using Venus;
using Venus.Controls;

namespace VulcanShared.Controls;

public class EntityContextAttachmentsControl : VenusComponentBase, IDisposable
{
    //---------------------------------------------------------------------------------
    [Inject] private VulcanCommandManager CommandManager { get; set; }
    [Inject] private VulcanInteractionManager InteractionManager { get; set; }
    
    //---------------------------------------------------------------------------------
    [CascadingParameter] public IInteractionContext InteractionContext { get; set; }
    /// <summary>
    /// Supplies the entity id, type, display name, source and top-level attachments; a change of
    /// EntityId discards the folder trail in OnParametersSetAsync.
    /// </summary>
    [Parameter, EditorRequired] public ContentEntityContext EntityContext { get; set; }
    /// <summary>
    /// Only a StartingFolder whose Type is InternalDirectory or SubDirectory is opened; any other
    /// value leaves the top-level list showing. Changes are detected by comparing Id.
    /// </summary>
    [Parameter] public Attachment StartingFolder { get; set; }
    [Parameter] public bool ShowToolbar { get; set; }
    /// <summary>
    /// When set, folder clicks go to the parent and this component does not navigate on its own.
    /// </summary>
    [Parameter] public Func<Attachment, Task> OnFolderClicked { get; set; }
    /// <summary>
    /// Forwarded to AttachmentsControl wrapped in a callback bound to this component.
    /// </summary>
    [Parameter] public EventCallback<DropEventData> OnFilesOrTextDropped { get; set; }
    
    [Parameter]
    public bool UseUserThemeColors { get; set; }
    
    /// <summary>
    /// Raised when cursor-up is pressed at the first position of the first attachment row.
    /// The parent forwards this so focus can return to a related control elsewhere on screen.
    /// </summary>
    [Parameter]
    public Func<Task> OnNavigateUpFromAttachmentsRequested { get; set; }

    /// <summary>
    /// Raised when cursor-down is pressed at the last position of the last attachment row.
    /// The parent forwards this so focus can move to a related control elsewhere on screen.
    /// </summary>
    [Parameter]
    public Func<Task> OnNavigateDownFromAttachmentsRequested { get; set; }

    //---------------------------------------------------------------------------------
    private BrainContext BrainContext => InteractionContext.BrainContext;
    
    //---------------------------------------------------------------------------------
    private List<Attachment> _attachments = new ();
    /// <summary>
    /// Index 0 is the root entry with a null Folder; each later entry is an opened folder with its
    /// loaded children, so the last entry is always the folder on screen. Empty while the top level
    /// is shown.
    /// </summary>
    private List<BreadcrumbItem> _breadcrumbs = new();

    /// <summary>
    /// Null means the top-level list is shown, so parameter and event updates copy
    /// EntityContext.Attachments straight into _attachments; otherwise they reload this folder.
    /// </summary>
    private string _currentFolderPath;
    /// <summary>
    /// Copy of the list shown when the first folder was opened; reset together with the
    /// breadcrumbs.
    /// </summary>
    private List<Attachment> _rootAttachments;
    private bool _initialized = false;
    
    /// <summary>
    /// Previous values for change detection in OnParametersSetAsync; comparing Ids with
    /// null-conditional access makes a null folder followed by another null count as unchanged.
    /// </summary>
    private Guid _previousEntityId = Guid.Empty;
    private Attachment _previousStartingFolder;

    /// <summary>
    /// Incremented for each subfolder refresh started by CascadingStateChangeHandler. For example,
    /// refreshes capturing 1 and 2 overlap; when the first finishes the counter is 2, so it skips
    /// its render and only the second renders.
    /// </summary>
    private long _folderRefreshVersion;
    
    //---------------------------------------------------------------------------------
    private CommandBase _viewOptionsCommand;
    private MenuData _viewOptionsMenuData;
    /// <summary>
    /// Filled by AddComponentReferenceCapture when the button renders.
    /// </summary>
    private CommandButton _viewOptionsCommandButton;

    //---------------------------------------------------------------------------------
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The toolbar is optional, but the attachments list below it is always rendered.
        if (ShowToolbar)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "bg-vapp-surface-2 border-b border-vapp-border p-1");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "flex items-center gap-2 text-sm flex-wrap px-1 h-8");

            // The menu button appears only after InitializeViewOptionsMenu has produced both the
            // command and the menu data, so the first render has a toolbar without it.
            if (_viewOptionsCommand != null && _viewOptionsMenuData != null)
            {
                builder.OpenComponent<ButtonGroup>(4);
                builder.AddAttribute(5, "ChildContent", (RenderFragment)(groupBuilder =>
                {
                    groupBuilder.OpenComponent<CommandButton>(6);
                    groupBuilder.AddComponentParameter(7, "Command", _viewOptionsCommand);
                    groupBuilder.AddComponentParameter(8, "MenuData", _viewOptionsMenuData);
                    groupBuilder.AddComponentParameter(9, "SubmenuDefinition", _viewOptionsMenuData.MenuItems);
                    groupBuilder.AddComponentParameter(10, "OnMenuItemClickedAsync", (Func<string, Task>)OnMenuItemClickedAsync);
                    groupBuilder.AddComponentParameter(11, "ShowLabel", false);
                    groupBuilder.AddComponentParameter(12, "ShowOutline", false);
                    groupBuilder.AddComponentParameter(13, "HideMenuOnClick", true);
                    groupBuilder.AddComponentReferenceCapture(14, value => _viewOptionsCommandButton = (CommandButton)value);
                    groupBuilder.CloseComponent();
                }));
                builder.CloseComponent();
            }

            // The root breadcrumb is skipped; the remaining ones keep their position in the trail
            foreach (var (breadcrumb, position) in _breadcrumbs.Skip(1).Select((item, i) => (item, i + 1)))
            {
                // Positions start at 1 for the first visible crumb. With breadcrumbs [root, A, B],
                // A is at position 1 with no chevron and is a button because 1 < 2, while B gets a
                // chevron and is a plain span because it is the open folder.
                if (position > 1)
                {
                    builder.AddMarkupContent(15, "<i class=\"fa-solid fa-chevron-right text-vapp-text-muted text-xs\"></i>");
                }

                if (position < _breadcrumbs.Count - 1)
                {
                    builder.OpenElement(16, "button");
                    builder.AddAttribute(17, "class", "text-link hover:underline flex items-center");
                    // The lambda captures this iteration's breadcrumb, so each button navigates to
                    // its own entry.
                    builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToBreadcrumb(breadcrumb)));
                    builder.AddContent(19, breadcrumb.Name);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(20, "span");
                    builder.AddAttribute(21, "class", "text-vapp-text-primary font-medium flex items-center");
                    builder.AddContent(22, breadcrumb.Name);
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", ShowToolbar ? "p-4" : "");
        builder.OpenComponent<AttachmentsControl>(25);
        builder.AddComponentParameter(26, "Attachments", _attachments);
        builder.AddComponentParameter(27, "EntityContext", EntityContext);
        builder.AddComponentParameter(28, "OnFilesOrTextDropped", EventCallback.Factory.Create<DropEventData>(this, OnFilesOrTextDropped));
        // Returns true when the click was a folder and was consumed here; false leaves the click
        // to AttachmentsControl.
        builder.AddComponentParameter(29, "OnAttachmentClicked", (Func<Attachment, bool, bool, Task<bool>>)HandleAttachmentClicked);
        builder.AddComponentParameter(30, "UseUserThemeColors", UseUserThemeColors);
        builder.AddComponentParameter(31, "OnNavigateUpFromAttachmentsRequested", OnNavigateUpFromAttachmentsRequested);
        builder.AddComponentParameter(32, "OnNavigateDownFromAttachmentsRequested", OnNavigateDownFromAttachmentsRequested);
        builder.CloseComponent();
        builder.CloseElement();
    }

    //---------------------------------------------------------------------------------
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Builds the menu on the first render and tries again on any later render while
        // GetCommandById has returned null.
        if (firstRender || _viewOptionsCommand is null)
        {
            InitializeViewOptionsMenu();
        }
    }

    //---------------------------------------------------------------------------------
    protected override async Task OnParametersSetAsync()
    {
        // A new entity or starting folder means the current trail and folder path belong to
        // something else.
        var entityChanged = _previousEntityId != EntityContext.EntityId;
        var startingFolderChanged = _previousStartingFolder?.Id != StartingFolder?.Id;
        if (!_initialized || entityChanged || startingFolderChanged)
        {
            // On first initialisation there is nothing to reset, so only the flag and the stored
            // previous values are set.
            if (entityChanged || startingFolderChanged)
            {
                // Reset state for new entity/starting folder
                _initialized = false;
                _breadcrumbs.Clear();
                _rootAttachments = null;
                _currentFolderPath = null;
            }
            // Stored before the await in NavigateToFolder, so a parameter pass that arrives while
            // the folder loads sees no change and does not start another load.
            _initialized = true;
            _previousEntityId = EntityContext.EntityId;
            _previousStartingFolder = StartingFolder;
            
            // Check if we need to start at a specific folder
            if (StartingFolder != null && 
                (StartingFolder.Type == AttachmentType.InternalDirectory || StartingFolder.Type == AttachmentType.SubDirectory))
            {
                // Navigate to the starting folder first
                await NavigateToFolder(StartingFolder);
            }
            else
            {
                // Default: show entity's root attachments
                _attachments = new List<Attachment>(EntityContext.Attachments);
            }
        }
        else if (_currentFolderPath == null)
        {
            // Just update attachments if we're at root level
            _attachments = new List<Attachment>(EntityContext.Attachments);
        }
    }
    
    //---------------------------------------------------------------------------------
    protected override void Initialize()
    {
        // Subscribes to the context's events; Dispose removes the same handlers.
        this.InteractionContext.CascadingStateChange += CascadingStateChangeHandler;
        this.InteractionContext.DataEvicted += DataEvictedHandlerAsync;
    }
    
    //---------------------------------------------------------------------------------
    private void InitializeViewOptionsMenu()
    {
        // The interaction manager is set up with the current context, source and starting folder
        // before the command and menu are resolved from it.
        InteractionManager.Initialize(
            InteractionContext,
            EntityContext.Source,
            attachment: StartingFolder);

        // This runs again on every cascading state change, so the previous command and menu data
        // are disposed before being replaced.
        if (_viewOptionsCommand is IDisposable disposableViewOptionsCommand)
        {
            disposableViewOptionsCommand.Dispose();
        }

        _viewOptionsCommand = CommandManager.GetCommandById(InteractionManager, "Attachment.ViewOptions");
        _viewOptionsMenuData?.Dispose();
        _viewOptionsMenuData = CommandManager.GetMenuData("AttachmentsViewOptionsMenu", InteractionManager);

        // Called from render callbacks and from event handlers that may run outside the renderer's
        // context, so the render is dispatched through InvokeAsync without awaiting it.
        _ = InvokeAsync(StateHasChanged);
    }
    
    //---------------------------------------------------------------------------------
    private Task OnMenuItemClickedAsync(string commandId)
    {
        // Re-renders after a menu item runs, so a changed view option shows at once.
        StateHasChanged();
        return Task.CompletedTask;
    }

    //---------------------------------------------------------------------------------
    private async Task DataEvictedHandlerAsync(object sender, DataChangedEventArgs e)
    {
        // A fresh copy, so later edits to _attachments never touch EntityContext.Attachments.
        var rootAttachments = new List<Attachment>(EntityContext.Attachments);

        // At the top level the new list replaces what is shown and any trail is dropped.
        if (_currentFolderPath == null)
        {
            _attachments = rootAttachments;
            _breadcrumbs.Clear();
            _rootAttachments = null;
            return;
        }

        // If the current folder no longer exists in the refreshed attachment list, reset to root
        // (the folder was deleted or is otherwise missing after the rowset change).
        if (FindFolderInAttachments(rootAttachments, _currentFolderPath) is null)
        {
            // NavigateToRoot triggers its own render, so it runs in the renderer's context.
            await InvokeAsync(NavigateToRoot);
            return;
        }

        // The folder still exists, so its children are reloaded and the last breadcrumb's cached
        // list is replaced before the render.
        await RefreshCurrentFolder();
        await InvokeAsync(StateHasChanged);
    }
    
    //---------------------------------------------------------------------------------
    private void CascadingStateChangeHandler(object sender, EventArgs e)
    {
        // The menu is rebuilt on every cascading state change, so the command reflects the new
        // context state.
        InitializeViewOptionsMenu();

        var currentAttachments = new List<Attachment>(EntityContext.Attachments);

        if (_currentFolderPath == null)
        {
            // We're at the root level, show the current attachments
            _attachments = currentAttachments;
            _breadcrumbs.Clear();
            _rootAttachments = null;
            // This handler is synchronous, so the top-level case renders directly.
            StateHasChanged();
            return;
        }

        // If the current folder no longer exists in the updated attachment list
        // (e.g. it was deleted externally), reset to root rather than attempting
        // to walk the breadcrumb trail against attachments that may no longer exist.
        if (FindFolderInAttachments(currentAttachments, _currentFolderPath) is null)
        {
            // NavigateToRoot reloads from EntityContext, clears the trail and renders.
            NavigateToRoot();
            return;
        }

        // We're in a subfolder, refresh its contents
        var capturedVersion = ++_folderRefreshVersion;
        // The reload is asynchronous, so it is queued on the renderer and the handler returns at
        // once.
        _ = InvokeAsync(async () =>
        {
            await RefreshCurrentFolder();
            // If a newer refresh was requested, skip this stale StateHasChanged
            if (_folderRefreshVersion != capturedVersion) return;
            StateHasChanged();
        });
    }

    //---------------------------------------------------------------------------------
    private async Task<bool> HandleAttachmentClicked(Attachment attachment, bool ctrlPressed, bool shiftPressed)
    {
        // Only directory attachments are intercepted; files fall through to AttachmentsControl.
        if (attachment.Type == AttachmentType.InternalDirectory || attachment.Type == AttachmentType.SubDirectory)
        {
            if (OnFolderClicked is not null)
            {
                await OnFolderClicked.Invoke(attachment);
                return true; // Navigation handled by parent
            }
            else
            {
                await NavigateToFolder(attachment);
                return true; // Navigation handled internally
            }
        }

        return false; // Let base component handle normal attachment clicks
    }

    //---------------------------------------------------------------------------------
    private async Task NavigateToFolder(Attachment folderAttachment)
    {
        // Build the initial root breadcrumb if not already there
        // (e.g. when StartingFolder is set and the root wasn't added via a prior navigate-up)
        if (_breadcrumbs.Count == 0)
        {
            // The root entry takes a copy of whatever _attachments holds now. Going back to the
            // root goes through NavigateToRoot, which reloads from EntityContext, so this copy is
            // not what gets shown.
            _rootAttachments = new List<Attachment>(_attachments);
            _breadcrumbs.Add(new BreadcrumbItem
            {
                Name = EntityContext.DisplayName,
                Folder = null,
                Attachments = _rootAttachments
            });
        }

        // Set before the await, so an event handler running during the load already treats this
        // folder as current.
        _currentFolderPath = folderAttachment.Location;

        // The service can return deeper descendants, so only direct children are kept: a child's
        // directory must equal the folder's Location after separator normalization. For folder
        // docs, docs/a.txt is kept, while docs/sub/b.txt has directory docs/sub and is dropped.
        var subAttachments = (await BrainContext.GetSubAttachmentsInInternalDirectoryAsync(EntityContext.EntityId,
            (Attachment.EntityType)EntityContext.EntityType,
            folderAttachment.Location)).Where(subAttachment =>
            Path.GetDirectoryName(subAttachment.Location) ==
            WelreLio.Sys.Utils.NormalizeDirectorySeparators(folderAttachment.Location)).ToList();

        _attachments = subAttachments;

        // Each opened folder adds one entry, so the trail grows by one level per navigation and
        // its last entry matches _currentFolderPath.
        _breadcrumbs.Add(new BreadcrumbItem
        {
            Name = folderAttachment.Name,
            Folder = folderAttachment,
            Attachments = subAttachments
        });

        StateHasChanged();
    }
    
    //---------------------------------------------------------------------------------
    private async Task NavigateToBreadcrumb(BreadcrumbItem breadcrumb)
    {
        // BreadcrumbItem does not override Equals, so this is a reference match; -1 means the
        // trail was rebuilt after the clicked button rendered, and the click is ignored.
        var index = _breadcrumbs.IndexOf(breadcrumb);
        if (index == -1) return;

        // Remove breadcrumbs after this point
        _breadcrumbs.RemoveRange(index + 1, _breadcrumbs.Count - index - 1);

        // The root entry rebuilds from current entity data instead of using a cached list.
        if (breadcrumb.Folder == null)
        {
            // Navigate to root
            NavigateToRoot();
        }
        else
        {
            // Navigate to specific folder
            _currentFolderPath = breadcrumb.Folder.Location;
            // A folder crumb shows the list cached when that folder was opened or last refreshed,
            // without going back to the service.
            _attachments = breadcrumb.Attachments;
            StateHasChanged();
        }
    }

    //---------------------------------------------------------------------------------
    private void NavigateToRoot()
    {
        // Always sync to latest EntityContext attachments to prevent stale data after folder expansion settles
        _attachments = new List<Attachment>(EntityContext.Attachments);
        // Clearing the path and the trail together keeps the null-path-means-top-level rule.
        _rootAttachments = null;
        _currentFolderPath = null;
        _breadcrumbs.Clear();
        StateHasChanged();
    }

    //---------------------------------------------------------------------------------
    private Attachment FindFolderInAttachments(List<Attachment> attachments, string folderPath)
    {
        // Searches only the list it is given. Callers pass the entity's top-level attachments, so
        // a folder opened deeper is found through the top-level folder its '/'-separated Location
        // lies under.
        return attachments.FirstOrDefault(a =>
            (a.Type == AttachmentType.InternalDirectory || a.Type == AttachmentType.SubDirectory) &&
            (a.Location == folderPath || folderPath.StartsWith(a.Location + "/", StringComparison.Ordinal)));
    }
    
    //---------------------------------------------------------------------------------
    private async Task RefreshCurrentFolder()
    {
        // Does nothing at the top level; callers render afterwards.
        if (_currentFolderPath != null)
        {
            var subAttachments = await BrainContext.GetSubAttachmentsInInternalDirectoryAsync(EntityContext.EntityId,
                (Attachment.EntityType)EntityContext.EntityType,
                _currentFolderPath);

            _attachments = subAttachments.Where(subAttachment =>
                Path.GetDirectoryName(subAttachment.Location) ==
                WelreLio.Sys.Utils.NormalizeDirectorySeparators(_currentFolderPath)).ToList();

            // Update the breadcrumb for current folder
            if (_breadcrumbs.Count > 0)
            {
                // The last crumb is the open folder, so its cached list is kept in step with what
                // is shown for later breadcrumb navigation.
                _breadcrumbs[^1].Attachments = _attachments;
            }
        }
    }

    //---------------------------------------------------------------------------------
    public void Dispose()
    {
        // Removes the handlers so the context no longer calls into a disposed component.
        this.InteractionContext.CascadingStateChange -= CascadingStateChangeHandler;
        this.InteractionContext.DataEvicted -= DataEvictedHandlerAsync;
        
        if (_viewOptionsCommand is IDisposable disposableViewOptionsCommand)
        {
            disposableViewOptionsCommand.Dispose();
        }

        _viewOptionsMenuData?.Dispose();
    }

    //---------------------------------------------------------------------------------
    private class BreadcrumbItem
    {
        public string Name { get; set; }
        public Attachment Folder { get; set; } // null for root
        /// <summary>
        /// Shown again when a folder crumb is clicked; the root entry's list is not used for
        /// display.
        /// </summary>
        public List<Attachment> Attachments { get; set; }
    }
}
