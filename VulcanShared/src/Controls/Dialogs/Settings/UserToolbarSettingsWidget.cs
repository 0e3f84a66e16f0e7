/*
 * Renders an editor for the user's customizable toolbars and saves every edit at once.
 * InitializeAsync orders the toolbar ids, picks a starting toolbar and loads the stored
 * configuration. LoadCurrentToolbarItems then builds the working list for the selected toolbar,
 * from the stored customization merged with the defaults or from the defaults alone, keeping only
 * items IsCommandAllowedOnToolbar accepts. Each edit (add, move, drag, remove, restore) changes
 * _currentItems, _removedItems and _selectedIndex, then calls SaveChangesAsync. That method writes
 * the toolbar's definition into _customConfig and sends the whole config to ClientInfo. Separators
 * and spacers are plain items whose Id is "-----" or "*****".
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Core;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Controls;
using VulcanShared.Commands;
using VulcanShared.Model;
using VulcanShared.Pages;

namespace VulcanShared.Controls.Dialogs.Settings;

/// <summary>
/// The render tree is built by hand: a toolbar selector row, a row of button groups, the item list,
/// then the two dialogs outside the main container.
/// </summary>
public class UserToolbarSettingsWidget : VenusComponentBase
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.UserToolbarSettingsWidget");

    [Inject]
    private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;
    [Inject]
    private VulcanInteractionManager InteractionManager { get; set; } = null!;
    [Inject]
    private VulcanCommandManager VulcanCommandManager { get; set; } = null!;
    [Inject]
    private VenusSession VenusSession { get; set; } = null!;
    [Inject]
    private ILocalizer Localizer { get; set; } = null!;
    [Inject]
    private VulcanClientInfo ClientInfo { get; set; } = null!;

    /// <summary>
    /// Parallel to _toolbarDisplayNames: entry i in one list belongs to entry i in the other, and
    /// OnToolbarChanged relies on this to map a chosen name back to an id.
    /// </summary>
    private List<string> _toolbarIds = new();
    private List<string> _toolbarDisplayNames = new();
    /// <summary>
    /// Stays empty when no customizable toolbar exists, so every later lookup runs with an empty
    /// toolbar id.
    /// </summary>
    private string _selectedToolbarId = "";
    private string _selectedToolbarDisplayName = "";
    
    /// <summary>
    /// Holds the configuration for all toolbars, not just the selected one. It is replaced on load
    /// and reset, and SaveChangesAsync sends the whole object back.
    /// </summary>
    private CustomToolbarConfig _customConfig = new();
    /// <summary>
    /// The working list that is rendered and edited. Its order is the order saved for the selected
    /// toolbar.
    /// </summary>
    private List<CustomMenuItemDefinition> _currentItems = new();
    /// <summary>
    /// Only commands from the selected toolbar's default menu are added here. It is rebuilt
    /// whenever a toolbar is loaded.
    /// </summary>
    private List<string> _removedItems = new(); // Track removed commands that can be restored
    /// <summary>
    /// -1 means nothing is selected. Row clicks, drag starts, inserts and moves set it, and loading
    /// a toolbar clears it.
    /// </summary>
    private int _selectedIndex = -1;
    private int _draggedIndex = -1;  // Index of item being dragged (-1 if not dragging)
    /// <summary>
    /// Can equal _currentItems.Count when the pointer is over the drop zone below the last row.
    /// </summary>
    private int _dropTargetIndex = -1;  // Index where item would be dropped
    private AddToolbarCommandDialog? _addCommandDialog;
    private RestoreToolbarItemsDialog? _restoreDialog;

    // Computed properties for button states
    private bool CanMoveUp => _selectedIndex > 0;
    /// <summary>
    /// With 3 items, index 2 gives 2 &lt; 2, which is false, so the last row cannot move down.
    /// </summary>
    private bool CanMoveDown => _selectedIndex >= 0 && _selectedIndex < _currentItems.Count - 1;
    private bool HasRemovedItems => _removedItems.Count > 0;
    /// <summary>
    /// Asks the stored config, not the working list, so it changes only after a save or a reset.
    /// </summary>
    private bool IsCurrentToolbarCustomized => _customConfig.IsToolbarCustomized(_selectedToolbarId);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col gap-4 h-full");

        // Toolbar selection
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex flex-row gap-4 items-center");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "text-sm font-medium");
        builder.AddContent(6, Localizer["UserToolbarSettingsWidget.SelectToolbar"]);
        builder.CloseElement();
        builder.OpenComponent<BasicSelectControl>(7);
        builder.AddComponentParameter(8, "Options", _toolbarDisplayNames);
        builder.AddComponentParameter(9, "InitialValue", _selectedToolbarDisplayName);
        // The select reports a display name, not an id. OnToolbarChanged maps it back with
        // IndexOf, so if two names were equal, the first toolbar would win.
        builder.AddComponentParameter(10, "OnChange", EventCallback.Factory.Create<string>(this, OnToolbarChanged));
        builder.CloseComponent();
        builder.CloseElement();

        // Action buttons
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "flex flex-row gap-2 flex-wrap");

        builder.OpenComponent<ButtonGroup>(13);
        // Each group's content is its own fragment, so AddButton can reuse sequence numbers 0 to 5
        // for every button.
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(group =>
        {
            AddButton(group, Localizer["UserToolbarSettingsWidget.AddCommand"], "plus",
                EventCallback.Factory.Create(this, ShowAddCommandDialog), showLabel: true);
            AddButton(group, Localizer["UserToolbarSettingsWidget.AddSeparator"], "grip-lines",
                EventCallback.Factory.Create(this, AddSeparator));
            AddButton(group, Localizer["UserToolbarSettingsWidget.AddSpacer"], "arrows-left-right",
                EventCallback.Factory.Create(this, AddSpacer));
        }));
        builder.CloseComponent();

        builder.OpenComponent<ButtonGroup>(15);
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(group =>
        {
            AddButton(group, Localizer["UserToolbarSettingsWidget.MoveUp"], "arrow-up",
                EventCallback.Factory.Create(this, MoveSelectedUp), disabled: !CanMoveUp);
            AddButton(group, Localizer["UserToolbarSettingsWidget.MoveDown"], "arrow-down",
                EventCallback.Factory.Create(this, MoveSelectedDown), disabled: !CanMoveDown);
        }));
        builder.CloseComponent();

        builder.OpenComponent<ButtonGroup>(17);
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(group =>
        {
            // Disabled only when nothing is selected. RemoveSelected still checks the index range
            // itself.
            AddButton(group, Localizer["Button.Remove"], "trash",
                EventCallback.Factory.Create(this, RemoveSelected), disabled: _selectedIndex < 0);
        }));
        builder.CloseComponent();

        builder.OpenComponent<ButtonGroup>(19);
        builder.AddAttribute(20, "ChildContent", (RenderFragment)(group =>
        {
            AddButton(group, Localizer["UserToolbarSettingsWidget.RestoreRemoved"], "trash-arrow-up",
                EventCallback.Factory.Create(this, ShowRestoreDialog), disabled: !HasRemovedItems);
            // Enabled only for a toolbar with a stored customization. The click opens a
            // confirmation instead of resetting right away.
            AddButton(group, Localizer["UserToolbarSettingsWidget.ResetToDefault"], "left-long-to-line",
                EventCallback.Factory.Create(this, ResetToDefaultConfirmation), disabled: !IsCurrentToolbarCustomized);
        }));
        builder.CloseComponent();

        builder.CloseElement();

        // Toolbar items
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "flex-1 min-h-0 overflow-y-auto border rounded border-vapp-border");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "role", "list");
        // An empty list shows the NoItems message, and no trailing drop zone is rendered.
        if (_currentItems != null && _currentItems.Count > 0)
        {
            for (var i = 0; i < _currentItems.Count; i++)
            {
                // The loop variable is shared by every iteration, so each handler captures this
                // copy; capturing i would give Count to every row.
                var index = i;
                var item = _currentItems[i];
                var isSeparator = item.Id == "-----";
                var isSpacer = item.Id == "*****";
                // A highlighted top border on row n means the dragged item will land before row n.
                // The row being dragged never highlights itself.
                var isDropTarget = _dropTargetIndex == index && _draggedIndex != index;

                var padding = isSeparator || isSpacer ? "px-3 py-1" : "px-3 py-2";
                var background = _selectedIndex == index ? "bg-vapp-accent-primary/20" : "hover:bg-vapp-surface-1";
                var border = isDropTarget ? "border-vapp-accent-primary" : "border-transparent";

                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class",
                    $"flex flex-row items-center cursor-grab {padding} {background} border-t-2 {border} transition ease-out duration-150");
                builder.AddAttribute(27, "draggable", "true");
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectItem(index)));
                builder.AddAttribute(29, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => OnDragStart(index)));
                builder.AddAttribute(30, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, () => OnDragEnter(index)));
                // The browser fires drop on an element only if dragover's default is prevented.
                // Without this, OnDrop would never run.
                builder.AddEventPreventDefaultAttribute(31, "ondragover", true);
                builder.AddAttribute(32, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, () => OnDragLeave(index)));
                builder.AddAttribute(33, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => OnDrop(index)));
                builder.AddAttribute(34, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, OnDragEnd));
                // Keys each row by its item, so the diff follows items when the list is reordered
                // instead of reusing rows by position.
                builder.SetKey(item);
                builder.AddMarkupContent(35, "<i class=\"fas fa-grip-vertical mr-2 text-vapp-text-muted text-xs\"></i>");

                if (isSeparator || isSpacer)
                {
                    builder.OpenElement(36, "div");
                    builder.AddAttribute(37, "class", "flex-1 flex items-center mx-1");
                    builder.OpenElement(38, "div");
                    builder.AddAttribute(39, "class", isSeparator
                        ? "flex-1 h-px bg-vapp-border"
                        : "flex-1 h-px border-t border-dashed border-vapp-border");
                    builder.CloseElement();
                    builder.OpenElement(40, "span");
                    builder.AddAttribute(41, "class", "ml-3 text-vapp-text-muted italic");
                    builder.AddContent(42, isSeparator
                        ? Localizer["UserToolbarSettingsWidget.Separator"]
                        : Localizer["UserToolbarSettingsWidget.Spacer"]);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(43, "div");
                    builder.AddAttribute(44, "class", "flex-1 flex items-center gap-3");
                    builder.OpenElement(45, "i");
                    // GetCommandIconClasses returns a question-mark icon when neither a script nor
                    // a command icon can be found.
                    builder.AddAttribute(46, "class", GetCommandIconClasses(item.Id) + " w-4 text-center");
                    builder.CloseElement();
                    builder.OpenElement(47, "span");
                    builder.AddContent(48, GetCommandDisplayName(item.Id));
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            // Drop zone after the last item
            builder.OpenElement(49, "div");
            // Dropping here passes Count as the target, which OnDrop turns into a move to the end
            // of the list.
            builder.AddAttribute(50, "class", "h-4 border-t-2 " + (_dropTargetIndex == _currentItems.Count
                ? "border-vapp-accent-primary bg-vapp-surface-1"
                : "border-transparent"));
            // Count is read when the event fires, not when the row is rendered.
            builder.AddAttribute(51, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, () => OnDragEnter(_currentItems.Count)));
            builder.AddEventPreventDefaultAttribute(52, "ondragover", true);
            builder.AddAttribute(53, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, () => OnDragLeave(_currentItems.Count)));
            builder.AddAttribute(54, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => OnDrop(_currentItems.Count)));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "flex items-center justify-center py-8 text-vapp-text-muted");
            builder.AddContent(57, Localizer["UserToolbarSettingsWidget.NoItems"]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Dialogs
        builder.OpenComponent<AddToolbarCommandDialog>(58);
        builder.AddComponentParameter(59, "OnCommandSelected", EventCallback.Factory.Create<string>(this, OnCommandSelected));
        builder.AddComponentReferenceCapture(60, value => _addCommandDialog = (AddToolbarCommandDialog)value);
        builder.CloseComponent();

        builder.OpenComponent<RestoreToolbarItemsDialog>(61);
        builder.AddComponentParameter(62, "OnItemsRestored", EventCallback.Factory.Create<List<string>>(this, OnItemsRestored));
        builder.AddComponentReferenceCapture(63, value => _restoreDialog = (RestoreToolbarItemsDialog)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// When disabled is null, Disabled is not passed, so CompactButton keeps its own default.
    /// ShowLabel is passed only when it is true.
    /// </summary>
    private static void AddButton(RenderTreeBuilder builder, string label, string faIcon, EventCallback onClick,
        bool? disabled = null, bool showLabel = false)
    {
        builder.OpenComponent<CompactButton>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "FAIcon", faIcon);
        builder.AddComponentParameter(3, "OnClickCallback", onClick);
        if (showLabel)
            builder.AddComponentParameter(4, "ShowLabel", true);
        if (disabled.HasValue)
            builder.AddComponentParameter(5, "Disabled", disabled.Value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Example: if the manager returns [X, ToolPanelToolbar, BrainToolbar], the order becomes
    /// [BrainToolbar, ToolPanelToolbar, X] and BrainToolbar is selected. Without BrainToolbar, the
    /// first id is selected.
    /// </summary>
    protected override async Task InitializeAsync()
    {
        var allToolbarIds = VulcanCommandManager.GetCustomizableToolbarIds();

        // Preferred order: DekuMainToolbar, BrainToolbar, ToolPanelToolbar
        string[] preferredOrder = ["DekuMainToolbar", "BrainToolbar", "ToolPanelToolbar"];
        // Preferred ids the manager does not return are dropped, and the other ids keep the
        // manager's order.
        var orderedIds = preferredOrder.Where(id => allToolbarIds.Contains(id)).ToList();
        var remainingIds = allToolbarIds.Where(id => !preferredOrder.Contains(id)).ToList();

        _toolbarIds = orderedIds.Concat(remainingIds).ToList();
        // Names are built in the same order as the ids, which keeps the two lists parallel.
        _toolbarDisplayNames = _toolbarIds.Select(GetToolbarDisplayName).ToList();
        if (_toolbarIds.Contains("BrainToolbar"))
        {
            _selectedToolbarId = "BrainToolbar";
            _selectedToolbarDisplayName = GetToolbarDisplayName(_selectedToolbarId);
        }
        else if (_toolbarIds.Count > 0)
        {
            _selectedToolbarId = _toolbarIds[0];
            _selectedToolbarDisplayName = _toolbarDisplayNames[0];
        }
        // Runs last because LoadCurrentToolbarItems and IsCommandAllowedOnToolbar read
        // _selectedToolbarId.
        await LoadConfigAsync();
    }

    private async Task LoadConfigAsync()
    {
        // Replaces the whole configuration, so any unsaved in-memory changes are discarded.
        _customConfig = await ClientInfo.GetToolbarConfigAsync();
        LoadCurrentToolbarItems();
    }

    private void LoadCurrentToolbarItems()
    {
        // Indices from the previous list mean nothing in the new one, so the selection is cleared
        // first.
        _selectedIndex = -1;
        
        // Check if there's already a custom version stored
        var customMenu = _customConfig.GetMenuDefinition(_selectedToolbarId);
        if (customMenu != null)
        {
            // Merge stored customization with current defaults to include any new items
            var mergedMenu = VulcanCommandManager.GetMergedCustomMenuDefinition(_selectedToolbarId, customMenu);
            _currentItems = mergedMenu.Items.Where(item => IsCommandAllowedOnToolbar(item.Id)).ToList();
            // A new list is made so later edits change only the widget's copy until
            // SaveChangesAsync stores it.
            _removedItems = new List<string>(customMenu.RemovedItems);
            StateHasChanged();
            return;
        }
        // Otherwise, load the default menu definition
        var defaultMenu = VulcanCommandManager.GetDefaultMenuDefinition(_selectedToolbarId);
        if (defaultMenu != null)
        {
            if (defaultMenu.Items != null)
            {
                _currentItems = defaultMenu.Items
                    .Where(item => IsCommandAllowedOnToolbar(item.Id))
                    .Select(CustomMenuItemDefinition.FromMenuItemDefinition)
                    .ToList();
            }
            else
            {
                _currentItems = new List<CustomMenuItemDefinition>();
            }
        }
        else
        {
            _currentItems = new List<CustomMenuItemDefinition>();
        }
        _removedItems = new List<string>();
        StateHasChanged();
    }

    private string GetToolbarDisplayName(string toolbarId)
    {
        // Display names are localized under the key MenuPrefixId.<toolbar id>.
        return Localizer[$"MenuPrefixId.{toolbarId}"];
    }

    private string GetCommandDisplayName(string commandId)
    {
        // Null or empty ids show as an empty label.
        if (string.IsNullOrEmpty(commandId)) 
            return "";
        // Handle AI scripts - they use a special prefix
        if (AiScript.IsScriptCommandId(commandId))
        {
            // If the id cannot be parsed or no loaded script matches it, the UnknownScript text is
            // shown instead.
            var scriptId = AiScript.ParseScriptId(commandId);
            if (scriptId.HasValue)
            {
                var script = ClientInfo.GetLoadedAiScriptsConfig().GetScript(scriptId.Value);
                if (script != null) 
                    return script.Name;
            }
            return Localizer["UserToolbarSettingsWidget.UnknownScript"];
        }
        // Try to look up localized name from command ID
        // Format: "Category.CommandName" -> "Commands.Category.CommandName"
        var parts = commandId.Split('.', 2);
        if (parts.Length >= 2)
        {
            var localizationKey = $"Commands.{parts[0]}.{string.Join(".", parts.Skip(1))}";
            var localized = Localizer[localizationKey];
            // A name with a placeholder ("Undo {0}") has its plain form under the Alternate key,
            // as the keyboard page shows it.
            if (localized.Contains("{0}"))
                localized = Localizer[localizationKey + "Alternate"];
            // A result that still begins with "Commands." is treated as having no translation, and
            // the raw id is shown.
            if (!string.IsNullOrEmpty(localized) && !localized.StartsWith("Commands."))
                return localized;
        }
        // Fall back to just displaying the command ID
        return commandId;
    }

    /// <summary>
    /// Icons are resolved in order: the AI script's icon, then the command's FAIcon, then a
    /// question-mark icon when neither can be found.
    /// </summary>
    private string GetCommandIconClasses(string commandId)
    {
        if (AiScript.IsScriptCommandId(commandId))
        {
            var scriptId = AiScript.ParseScriptId(commandId);
            if (scriptId.HasValue)
            {
                var script = ClientInfo.GetLoadedAiScriptsConfig().GetScript(scriptId.Value);
                if (script != null) return Venus.Model.FontAwesomeHelper.GetFAIconClasses(script.Icon);
            }
            return "fas fa-question";
        }

        // Any exception from the command lookup is swallowed, and the row gets the fallback icon.
        try
        {
            var command = VulcanCommandManager.GetCommandById(InteractionManager, commandId);
            var faIcon = command?.FAIcon();
            if (!string.IsNullOrEmpty(faIcon)) return Venus.Model.FontAwesomeHelper.GetFAIconClasses(faIcon);
        }
        catch
        {
            // Fall through to default
        }
        return "fas fa-question";
    }

    /// <summary>
    /// Checks if a command is allowed on the currently selected toolbar.
    /// </summary>
    private bool IsCommandAllowedOnToolbar(string? commandId)
    {
        if (string.IsNullOrEmpty(commandId) || commandId == "-----" || commandId == "*****")
            return true; // Separators and spacers are always allowed
        // AI scripts: can always be added
        if (AiScript.IsScriptCommandId(commandId)) return true;
        // Search toggle: only allowed on Brain Toolbar
        if (commandId == "View.ShowSearch" && _selectedToolbarId != "BrainToolbar")
            return false;
        // Use the command's IsAllowedOnToolbar property
        try
        {
            var command = VulcanCommandManager.GetCommandById(InteractionManager, commandId);
            return command?.IsAllowedOnToolbar ?? false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A name that is not in the list is ignored, so the current toolbar and its items stay as they
    /// are.
    /// </summary>
    private void OnToolbarChanged(string displayName)
    {
        var index = _toolbarDisplayNames.IndexOf(displayName);
        if (index >= 0 && index < _toolbarIds.Count)
        {
            _selectedToolbarId = _toolbarIds[index];
            _selectedToolbarDisplayName = displayName;
            LoadCurrentToolbarItems();
        }
    }

    /// <summary>
    /// Only changes the highlight and button states. Nothing is saved.
    /// </summary>
    private void SelectItem(int index)
    {
        _selectedIndex = index;
        StateHasChanged();
    }

    #region Drag and Drop
    
    /// <summary>
    /// Dragging also selects the row, so the move buttons act on the dragged item afterwards.
    /// </summary>
    private void OnDragStart(int index)
    {
        _draggedIndex = index;
        _selectedIndex = index;
    }

    private void OnDragEnter(int index)
    {
        // Updates only while a drag is in progress, never for the dragged row itself, and only
        // when the target changes, which saves renders as the pointer moves.
        if (_draggedIndex >= 0 && _draggedIndex != index && _dropTargetIndex != index)
        {
            _dropTargetIndex = index;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Left empty on purpose, as the comment says; _dropTargetIndex keeps the last entered row
    /// until another enter, a drop or drag end changes it.
    /// </summary>
    private void OnDragLeave(int index)
    {
        // Don't reset target on leave - causes flickering with zero-height indicators
        // Target will be updated by OnDragEnter when moving to next item
    }

    /// <summary>
    /// Example with [A,B,C,D]: dragging A (0) onto C (2) gives target 1 and the list [B,A,C,D].
    /// Dragging A onto the end zone (4) gives [B,C,D,A]. Dragging D (3) onto B (1) gives [A,D,B,C].
    /// Dragging B (1) onto C (2) gives target 1, which is a no-op.
    /// </summary>
    private async Task OnDrop(int targetIndex)
    {
        if (_draggedIndex < 0 || _draggedIndex == targetIndex)
        {
            // No-op: either no drag in progress or dropped on same position
            ResetDragState();
            return;
        }

        // Adjust target index if moving from earlier position (accounting for removal)
        var adjustedTarget = targetIndex;
        if (_draggedIndex < targetIndex)
        {
            // When moving down, the item will be inserted before the target
            // but after removing from source, target shifts down by 1
            adjustedTarget = targetIndex - 1;
        }

        // If adjusted target equals drag index, it's a no-op
        if (adjustedTarget == _draggedIndex)
        {
            ResetDragState();
            return;
        }

        // Perform single atomic move
        var item = _currentItems[_draggedIndex];
        _currentItems.RemoveAt(_draggedIndex);
        _currentItems.Insert(adjustedTarget, item);
        _selectedIndex = adjustedTarget;
        
        ResetDragState();
        // Every completed drop is saved at once, and the moved item stays selected.
        await SaveChangesAsync();
    }

    /// <summary>
    /// Fires on the dragged row whether or not a drop happened, so a cancelled drag also clears the
    /// highlight.
    /// </summary>
    private void OnDragEnd()
    {
        ResetDragState();
        StateHasChanged();
    }

    private void ResetDragState()
    {
        _draggedIndex = -1;
        _dropTargetIndex = -1;
    }
    
    #endregion

    #region Item Management

    /// <summary>
    /// Ids already on the toolbar, without separators and spacers, are passed along with the
    /// toolbar id, for the dialog to use.
    /// </summary>
    private void ShowAddCommandDialog()
    {
        // Get all commands currently on the toolbar (exclude separators)
        var currentCommands = new HashSet<string>(
            _currentItems.Where(i => i.Id != "-----" && i.Id != "*****").Select(i => i.Id));
        
        // Show the dialog, passing the toolbar ID
        _addCommandDialog?.Show(currentCommands, _selectedToolbarId);
    }

    /// <summary>
    /// Example: with item 2 selected, the new command goes to index 3 and becomes the selection.
    /// With no selection, it is appended and selected.
    /// </summary>
    private async Task OnCommandSelected(string commandId)
    {
        if (string.IsNullOrEmpty(commandId)) return;
        
        var newItem = new CustomMenuItemDefinition { Id = commandId };
        if (_selectedIndex >= 0 && _selectedIndex < _currentItems.Count)
        {
            // Insert after selected item
            _currentItems.Insert(_selectedIndex + 1, newItem);
            _selectedIndex++;
        }
        else
        {
            // Append to end
            _currentItems.Add(newItem);
            _selectedIndex = _currentItems.Count - 1;
        }

        // Remove from removed items list if it was there
        _removedItems.Remove(commandId);
        await SaveChangesAsync();
    }
    

    /// <summary>
    /// Uses the same insertion rule as OnCommandSelected. Any number of separators may be added.
    /// </summary>
    private async Task AddSeparator()
    {
        var separator = new CustomMenuItemDefinition { Id = "-----" };
        if (_selectedIndex >= 0 && _selectedIndex < _currentItems.Count)
        {
            _currentItems.Insert(_selectedIndex + 1, separator);
            _selectedIndex++;
        }
        else
        {
            _currentItems.Add(separator);
            _selectedIndex = _currentItems.Count - 1;
        }
        await SaveChangesAsync();
    }

    /// <summary>
    /// Uses the same insertion rule as AddSeparator, with the spacer Id "*****".
    /// </summary>
    private async Task AddSpacer()
    {
        var spacer = new CustomMenuItemDefinition { Id = "*****" };
        if (_selectedIndex >= 0 && _selectedIndex < _currentItems.Count)
        {
            _currentItems.Insert(_selectedIndex + 1, spacer);
            _selectedIndex++;
        }
        else
        {
            _currentItems.Add(spacer);
            _selectedIndex = _currentItems.Count - 1;
        }
        await SaveChangesAsync();
    }

    /// <summary>
    /// Example: moving index 2 up puts the item at index 1 and moves the selection with it.
    /// </summary>
    private async Task MoveSelectedUp()
    {
        if (!CanMoveUp) return;
        var item = _currentItems[_selectedIndex];
        _currentItems.RemoveAt(_selectedIndex);
        _currentItems.Insert(_selectedIndex - 1, item);
        _selectedIndex--;
        await SaveChangesAsync();
    }

    /// <summary>
    /// The guard stops the last item from moving, so Insert at _selectedIndex + 1 stays within the
    /// shortened list.
    /// </summary>
    private async Task MoveSelectedDown()
    {
        if (!CanMoveDown) return;
        var item = _currentItems[_selectedIndex];
        _currentItems.RemoveAt(_selectedIndex);
        _currentItems.Insert(_selectedIndex + 1, item);
        _selectedIndex++;
        await SaveChangesAsync();
    }

    /// <summary>
    /// The search toggle on BrainToolbar and the main menu toggle on DekuMainToolbar are refused
    /// with an alert and stay in place.
    /// </summary>
    private async Task RemoveSelected()
    {
        if (_selectedIndex < 0 || _selectedIndex >= _currentItems.Count) return;
        var item = _currentItems[_selectedIndex];
        
        // Cannot remove Search on Brain Toolbar
        if (item.Id == "View.ShowSearch" && _selectedToolbarId == "BrainToolbar")
        {
            VenusSession.DisplayAlert(Localizer["UserToolbarSettingsWidget.CannotRemoveSearch"],
                null, [Localizer["Button.OK"]], null, false, false);
            return;
        }

        // Cannot remove Main Menu toggle on Deku Main Toolbar
        if (item.Id == "View.ShowMainMenu" && _selectedToolbarId == "DekuMainToolbar")
        {
            VenusSession.DisplayAlert(Localizer["UserToolbarSettingsWidget.CannotRemoveMainMenu"],
                null, [Localizer["Button.OK"]], null, false, false);
            return;
        }

        // Track removal if it's a real command (not separator or spacer)
        if (item.Id != "-----" && item.Id != "*****")
        {
            var defaultMenu = VulcanCommandManager.GetDefaultMenuDefinition(_selectedToolbarId);
            if (defaultMenu != null && defaultMenu.Items != null)
            {
                // Commands that are not in the default menu are not tracked, so they come back
                // through the add dialog, not the restore dialog.
                bool isDefaultItem = defaultMenu.Items.Any(i => i.Id == item.Id);
                if (isDefaultItem && !_removedItems.Contains(item.Id))
                {
                    _removedItems.Add(item.Id);
                }
            }
        }
        // Example: removing index 2 from [A,B,C] leaves two items, so the selection moves to 1.
        // Removing the only item leaves the selection at -1.
        _currentItems.RemoveAt(_selectedIndex);
        if (_selectedIndex >= _currentItems.Count)
            _selectedIndex = _currentItems.Count - 1;
        await SaveChangesAsync();
    }

    /// <summary>
    /// Each removed id is paired with its display name for the dialog's list.
    /// </summary>
    private void ShowRestoreDialog()
    {
        if (!HasRemovedItems) return;
        
        var removedItemsWithNames = _removedItems
            .Select(id => new KeyValuePair<string, string>(id, GetCommandDisplayName(id)))
            .ToList();
        
        _restoreDialog?.Show(removedItemsWithNames);
    }

    /// <summary>
    /// Restored commands are appended at the end, not put back in their old places.
    /// </summary>
    private async Task OnItemsRestored(List<string> itemsToRestore)
    {
        foreach (var cmdId in itemsToRestore)
        {
            _removedItems.Remove(cmdId);
            _currentItems.Add(new CustomMenuItemDefinition { Id = cmdId });
        }
        await SaveChangesAsync();
    }

    /// <summary>
    /// The answers map one to one onto the actions: Yes runs ResetToDefaultAsync and No does
    /// nothing.
    /// </summary>
    private void ResetToDefaultConfirmation()
    {
        VenusSession.DisplayAlert(
            Localizer["UserToolbarSettingsWidget.ResetConfirmation"],
            null,
            [Localizer["Button.Yes"], Localizer["Button.No"]],
            [ResetToDefaultAsync, null],
            false, false);
    }

    /// <summary>
    /// The reset happens in ClientInfo, so the config is read again before the list is rebuilt. The
    /// toolbar then shows its defaults, and its removed list is empty.
    /// </summary>
    private async Task ResetToDefaultAsync()
    {
        await ClientInfo.ResetToolbarToDefaultAsync(_selectedToolbarId);
        _customConfig = await ClientInfo.GetToolbarConfigAsync();
        LoadCurrentToolbarItems();
    }

    #endregion

    /// <summary>Saves the current customization for the selected toolbar.</summary>
    private async Task SaveChangesAsync()
    {
        // Create a custom menu definition from the current items
        var menuDef = new CustomMenuDefinition
        {
            MenuPrefixId = _selectedToolbarId,
            Items = new List<CustomMenuItemDefinition>(_currentItems),
            RemovedItems = new List<string>(_removedItems)
        };

        // Update the client-side config
        _customConfig.SetMenuDefinition(menuDef);

        // Save the updated config
        await ClientInfo.UpdateToolbarConfigAsync(_customConfig);
        
        // Renders only after the whole config has been sent. The list copies made above keep later
        // edits out of the stored definition until the next save.
        StateHasChanged();
    }
}
