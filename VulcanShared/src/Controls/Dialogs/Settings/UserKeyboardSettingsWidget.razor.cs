/*
 * Renders a searchable, collapsible list of keyboard-bindable commands grouped by category, plus a
 * separate AI scripts group, and lets the user add, replace, remove, import, export or reset their
 * keyboard shortcuts. On initialization it loads the command list from the command manager, and
 * the shortcut dictionary and script list from ClientInfo. Rendering reads these through the
 * FilteredCommandsByCategory and FilteredScripts views, which apply the search query and the
 * only-assigned filter. Clicking a row opens the shared EditCommandShortcutDialog, whose submit
 * callback edits the in-memory _commandShortcuts dictionary. Each single-shortcut edit ends in
 * SaveChangesAsync, which writes the whole dictionary back to ClientInfo, raises
 * OnShortcutsChanged and re-renders. Import and reset instead go through ClientInfo first and then
 * reload the dictionary from it.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Controls;
using Venus.Model;
using VulcanShared.Commands;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Controls.Dialogs.Settings;

/// <summary>
/// Component that handles keyboard shortcut settings and actions
/// </summary>
public class UserKeyboardSettingsWidget : VenusComponentBase
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.UserKeyboardSettingsWidget");

    /// <summary>
    /// Injected services: the command manager resolves commands and converts bindings to and from
    /// strings, ClientInfo holds and persists the user's bindings and scripts, and the file,
    /// platform and configuration services are used only by import and export.
    /// </summary>
    [Inject] private IFileOpener FileOpener { get; set; }
    [Inject] private FileDownloadManager FileDownloadManager { get; set; }
    [Inject] private IDependencyResolver DependencyResolver { get; set; }
    [Inject] private CoreFilePathResolver CoreFilePathResolver { get; set; }
    [Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; }
    [Inject] private VulcanConfiguration VulcanConfiguration { get; set; }
    [Inject] private VulcanInteractionManager InteractionManager { get; set; }
    [Inject] private VulcanCommandManager VulcanCommandManager { get; set; }
    [Inject] private VenusSession VenusSession { get; set; }
    [Inject] private ILocalizer Localizer { get; set; }
    [Inject] private VulcanClientInfo ClientInfo { get; set; }

    // Dictionary to store commands grouped by category
    private Dictionary<string, List<CommandBase>> _commandsByCategory = new();
    /// <summary>
    /// Built in LoadKeyboardBindableCommands as a deferred OrderBy over _commandsByCategory, so
    /// each enumeration re-sorts the current dictionary contents by category name. It stays null
    /// until initialization runs, and several render and filter paths check for that.
    /// </summary>
    private IOrderedEnumerable<KeyValuePair<string, List<CommandBase>>> _orderedCommandsByCategory;
    /// <summary>
    /// Holds the names of the expanded command categories. The AI scripts group is tracked
    /// separately in _isAiScriptsCategoryExpanded, and HasAnyExpandedCategories combines the two.
    /// </summary>
    private HashSet<string> _expandedCategories = [];

    // Store command shortcuts - maps command ID to a list of input bindings
    private Dictionary<string, List<KeyboardInputBinding>> _commandShortcuts = new();
    /// <summary>
    /// At most one of _selectedCommand and _selectedScript is set at a time: each click handler
    /// clears the other. HandleUpdateCommandShortcut uses whichever one is set as the target of a
    /// submitted key combination.
    /// </summary>
    private CommandBase _selectedCommand = null;

    // Command search fields
    private string _commandSearchQuery = "";

    // AI Scripts category
    private List<AiScript> _availableScripts = [];
    /// <summary>
    /// Queries shorter than this after trimming do not filter. For example, " a " trims to length
    /// 1, so the list stays unfiltered and the minimum-length hint is shown; "ab" activates the
    /// search.
    /// </summary>
    private const int CommandSearchMinLength = 2;
    /// <summary>
    /// When true and no search is active, only commands and scripts with at least one binding are
    /// listed. An active search overrides this filter in both filtered views.
    /// </summary>
    private bool _showOnlyAssigned = false;
    private bool _isAiScriptsCategoryExpanded = false;
    private AiScript _selectedScript = null;

    /// <summary>
    /// Captured by reference in BuildRenderTree, so it is null until the first render completes.
    /// HandleActionItemClickedAsync and ImportShortcutsAsync use it to show and hide the dialog.
    /// </summary>
    private AttachmentUploadDialog _importDialog;

    [CascadingParameter] public IInteractionContext InteractionContext { get; set; }
    /// <summary>
    /// Invoked after every persisted change, once ClientInfo has been updated, so a parent can
    /// react to the new shortcuts.
    /// </summary>
    [Parameter] public EventCallback OnShortcutsChanged { get; set; }
    /// <summary>
    /// Captured during render and used by both click handlers. The dialog receives this widget as a
    /// parameter, which gives it access to the public lookup methods at the end of the class.
    /// </summary>
    private EditCommandShortcutDialog _editCommandShortcutDialog = null;

    private string ImportShortcutsAction => Localizer["SettingsDialog.ImportShortcuts"];
    private string ExportShortcutsAction => Localizer["SettingsDialog.ExportShortcuts"];
    private string ResetShortcutsToDefaultAction => Localizer["SettingsDialog.ResetShortcutsToDefault"];
    /// <summary>
    /// HandleActionItemClickedAsync matches clicked items by comparing these localized strings, so
    /// the "-----" entry matches no action and clicking it does nothing.
    /// </summary>
    private List<string> ActionMenuItems => [ImportShortcutsAction, ExportShortcutsAction, "-----", ResetShortcutsToDefaultAction];

    private static string[] ImportFileExtensions => [".txt"];
    /// <summary>
    /// The file picker needs a type identifier in each platform's own scheme: a file extension on
    /// Windows, a MIME type on Android and a uniform type identifier on the Apple platforms, all
    /// naming plain text.
    /// </summary>
    private static PickOptions ImportFilePickOptions => new()
    {
        FileTypes = new FilePickerFileType(
            new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.WinUI, [".txt"] },
                { DevicePlatform.Android, ["text/plain"] },
                { DevicePlatform.iOS, ["public.plain-text"] },
                { DevicePlatform.macOS, ["public.plain-text"] },
                { DevicePlatform.MacCatalyst, ["public.plain-text"] }
            })
    };

    /// <summary>
    /// Sequence numbers are literal constants so that Blazor's diffing can match elements between
    /// renders. Elements emitted inside loops reuse the same numbers on every iteration, so keep
    /// them hard-coded and unique within the method when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col gap-4 h-full");

        // Search box
        builder.OpenElement(2, "div");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "relative");
        builder.OpenElement(5, "input");
        // The spellcheck attribute follows the user's setting and is written as the string "true"
        // or "false".
        builder.AddAttribute(6, "spellcheck", ClientInfo.UserSettings.EnableSpellcheck ? "true" : "false");
        builder.AddAttribute(7, "type", "text");
        builder.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnCommandSearchKeyDown));
        builder.AddAttribute(9, "placeholder", Localizer["SettingsDialog.CommandSearchPlaceholder"]);
        builder.AddAttribute(10, "class", "text-input w-full pr-8");
        builder.AddAttribute(11, "value", BindConverter.FormatValue(_commandSearchQuery));
        // The binder updates _commandSearchQuery on every keystroke, not only on change, so the
        // filtered views and the highlight are recomputed as the user types.
        builder.AddAttribute(12, "oninput", EventCallback.Factory.CreateBinder(this, new Action<string>(value => _commandSearchQuery = value), _commandSearchQuery));
        // Tells the renderer that this binder writes the input's value attribute, so the typed
        // value is not overwritten by a stale rendered value during diffing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(_commandSearchQuery))
        {
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearCommandSearch));
            builder.AddAttribute(16, "class", "absolute right-2 top-1/2 transform -translate-y-1/2 text-vapp-text-muted hover:text-vapp-text-primary text-sm");
            builder.AddMarkupContent(17, "<i class=\"fas fa-times\"></i>");
            builder.CloseElement();
        }
        builder.CloseElement();

        // The hint appears only for a non-blank query that is still too short to activate the
        // search; the toolbar and list then behave as if no query were entered.
        if (!string.IsNullOrWhiteSpace(_commandSearchQuery) && _commandSearchQuery.Trim().Length < CommandSearchMinLength)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "pt-2 text-xs text-vapp-text-muted");
            builder.AddContent(20, Localizer.Format("SettingsDialog.MinimumCharsToSearch", CommandSearchMinLength));
            builder.CloseElement();
        }
        builder.CloseElement();

        // Toolbar with filter, expand/collapse and actions
        if (!IsCommandSearchActive && FilteredCommandsByCategory != null && FilteredCommandsByCategory.Any())
        {
            // The toolbar is shown only while no search is active and at least one category would
            // be listed. The null check covers the period before initialization, when
            // FilteredCommandsByCategory returns the still-null ordered list.
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "pt-2");
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "flex justify-between items-center");
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "flex items-center gap-4");

            builder.OpenElement(27, "label");
            builder.AddAttribute(28, "class", "flex items-center text-sm");
            builder.OpenElement(29, "input");
            builder.AddAttribute(30, "type", "checkbox");
            builder.AddAttribute(31, "class", "mr-2 cursor-pointer");
            builder.AddAttribute(32, "checked", BindConverter.FormatValue(_showOnlyAssigned));
            // The checkbox binder sets the flag first and then awaits OnShowOnlyAssignedChanged,
            // which relies on the new value to decide which categories to expand.
            builder.AddAttribute(33, "oninput", EventCallback.Factory.CreateBinder(this, new Func<bool, Task>(async value =>
            {
                _showOnlyAssigned = value;
                await OnShowOnlyAssignedChanged();
            }), _showOnlyAssigned));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(34, " ");
            builder.AddContent(35, Localizer["SettingsDialog.OnlyShowAssigned"]);
            builder.CloseElement();

            builder.AddMarkupContent(36, " ");
            builder.OpenElement(37, "div");
            // The label and icon both come from HasAnyExpandedCategories: if anything, including
            // the AI scripts group, is open, the button collapses everything; otherwise it expands
            // everything.
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAllCategories));
            builder.AddAttribute(39, "class", "btn-quiet w-fit");
            builder.OpenElement(40, "i");
            builder.AddAttribute(41, "class", "fas " + (HasAnyExpandedCategories() ? "fa-chevron-right" : "fa-chevron-down") + " mr-1");
            builder.CloseElement();
            builder.AddMarkupContent(42, " ");
            builder.AddContent(43, HasAnyExpandedCategories() ? Localizer["SettingsDialog.CollapseAll"] : Localizer["SettingsDialog.ExpandAll"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(44, " ");
            builder.OpenComponent<SelectDropDownControl>(45);
            builder.AddComponentParameter(46, "Class", "w-2");
            builder.AddComponentParameter(47, "FAIcon", "ellipsis");
            builder.AddComponentParameter(48, "MinWidth", "12rem");
            builder.AddComponentParameter(49, "Items", ActionMenuItems);
            builder.AddComponentParameter(50, "HideChevron", true);
            // Menu clicks are routed by the item's text to import, export or reset.
            builder.AddComponentParameter(51, "OnItemClickedAsync", new Func<string, Task>(HandleActionItemClickedAsync));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Command list
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "flex-1 min-h-0 w-full overflow-x-hidden overflow-y-auto border rounded border-vapp-border");
        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "role", "none");

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "grid grid-cols-2 p-1 text-sm border-b border-vapp-border");
        builder.AddAttribute(58, "tabindex", "-1");
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "w-full text-center");
        builder.AddContent(61, Localizer["UserKeyboardSettingsWidget.Commands"]);
        builder.CloseElement();
        builder.AddMarkupContent(62, " ");
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "w-full text-center");
        builder.AddContent(65, Localizer["UserKeyboardSettingsWidget.Shortcuts"]);
        builder.CloseElement();
        builder.CloseElement();

        // The list body is skipped until the commands have been loaded; only the column headers
        // render before then.
        if (_orderedCommandsByCategory != null)
        {
            // The empty-state message replaces the list only while a search or the assigned filter
            // narrows it. With neither active, an empty command list simply renders no rows.
            if ((IsCommandSearchActive || _showOnlyAssigned) && !FilteredCommandsByCategory.Any() && !FilteredScripts.Any())
            {
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "flex items-center justify-center py-8");
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "text-center text-vapp-text-muted");
                // With only the assigned filter on, the "no assigned shortcuts" message is shown.
                // Any active search takes precedence and yields "no matching commands", even when
                // the filter is also checked.
                builder.AddContent(70, _showOnlyAssigned && !IsCommandSearchActive
                    ? Localizer["SettingsDialog.NoAssignedShortcuts"]
                    : Localizer["SettingsDialog.NoMatchingCommands"]);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // Categories come from the filtered view, so both the count and the rows below
                // reflect the current search and filter.
                foreach (var category in FilteredCommandsByCategory)
                {
                    builder.OpenElement(71, "div");
                    builder.AddAttribute(72, "class", "border-b border-vapp-border");

                    // Category header
                    builder.OpenElement(73, "div");
                    builder.AddAttribute(74, "class", "grid grid-cols-2 p-2 cursor-pointer hover:bg-vapp-surface-3");
                    // Each iteration's lambda captures its own category variable, so each header
                    // toggles the category it belongs to.
                    builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleCategoryExpansion(category.Key)));
                    builder.OpenElement(76, "div");
                    builder.AddAttribute(77, "class", "flex items-center font-semibold");
                    builder.AddAttribute(78, "style", "white-space: pre-wrap;");
                    builder.OpenElement(79, "i");
                    builder.AddAttribute(80, "class", "mr-2 fas " + (IsCategoryExpanded(category.Key) ? "fa-chevron-down" : "fa-chevron-right") + " text-xs");
                    builder.CloseElement();
                    if (IsCommandSearchActive)
                    {
                        builder.AddContent(81, HighlightSearchInText(category.Key, _commandSearchQuery));
                    }
                    else
                    {
                        builder.AddContent(82, category.Key);
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(83, " ");
                    builder.OpenElement(84, "div");
                    builder.AddAttribute(85, "class", "text-center text-vapp-text-muted");
                    // This is the number of commands left after filtering, not the category's full
                    // size.
                    builder.AddContent(86, category.Value.Count);
                    builder.AddMarkupContent(87, " commands");
                    builder.CloseElement();
                    builder.CloseElement();

                    // An active search forces every listed category open, regardless of
                    // _expandedCategories.
                    if (IsCategoryExpanded(category.Key) || IsCommandSearchActive)
                    {
                        foreach (var command in category.Value)
                        {
                            builder.OpenElement(88, "div");
                            // Rows for commands that are not reconfigurable are dimmed and show a
                            // not-allowed cursor. The selected row is found by reference identity
                            // and takes the highlight class in place of the hover class.
                            builder.AddAttribute(89, "class", "grid grid-cols-2 p-2 pl-8 text-sm "
                                + (command.IsReconfigurable ? "cursor-pointer" : "cursor-not-allowed opacity-60") + " "
                                + (ReferenceEquals(command, _selectedCommand) ? "bg-vapp-surface-3" : command.IsReconfigurable ? "hover:bg-vapp-surface-1" : ""));
                            // The click handler ignores commands that are not reconfigurable, so
                            // these rows never open the editor.
                            builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCommandClicked(command)));

                            builder.OpenElement(91, "div");
                            builder.AddAttribute(92, "class", "whitespace-pre-wrap");
                            var displayName = GetCommandDisplayName(command.LocalizationIdForKeyboardMap);
                            if (IsCommandSearchActive)
                            {
                                builder.AddContent(93, HighlightSearchInText(displayName, _commandSearchQuery));
                            }
                            else
                            {
                                builder.AddContent(94, displayName);
                            }
                            builder.CloseElement();
                            builder.AddMarkupContent(95, " ");

                            builder.OpenElement(96, "div");
                            builder.AddAttribute(97, "class", "flex justify-center items-center text-center font-mono text-xs");
                            // A command with no entry in the dictionary is treated as having an
                            // empty list, so it shows the no-shortcut placeholder.
                            var shortcuts = _commandShortcuts.TryGetValue(command.Id, out var bindings) ? bindings : new List<KeyboardInputBinding>();
                            var hasShortcuts = shortcuts.Count > 0;
                            if (hasShortcuts)
                            {
                                builder.OpenElement(98, "div");
                                builder.AddAttribute(99, "class", "flex flex-wrap gap-1 mx-auto justify-center");
                                foreach (var binding in shortcuts)
                                {
                                    var shortcutString = VulcanCommandManager.GetDisplayStringFromInputBinding(binding);
                                    // Bindings whose display string is null or empty are not
                                    // drawn. A command whose bindings all produce empty strings
                                    // therefore shows an empty badge area rather than the
                                    // placeholder.
                                    if (string.IsNullOrEmpty(shortcutString))
                                    {
                                        continue;
                                    }

                                    builder.OpenComponent<HoverIconOverlay>(100);
                                    builder.AddComponentParameter(101, "FAIcon", "xmark");
                                    // The remove overlay is disabled for system shortcuts and for
                                    // commands that are not reconfigurable.
                                    // RemoveCommandShortcutAsync also refuses system shortcuts on
                                    // its own.
                                    builder.AddComponentParameter(102, "IsDisabled", !command.IsReconfigurable || VulcanCommandManager.IsSystemShortcut(binding));
                                    builder.AddComponentParameter(103, "BackgroundColorClass", "bg-[#ff0000]");
                                    builder.AddComponentParameter(104, "IconColorClass", "text-[#ffffff]");
                                    // The lambda captures this iteration's binding and command ID,
                                    // so each badge removes exactly its own binding.
                                    builder.AddComponentParameter(105, "OnClick", EventCallback.Factory.Create(this, () => RemoveCommandShortcutAsync(command.Id, binding)));
                                    builder.AddAttribute(106, "ChildContent", (RenderFragment)(content =>
                                    {
                                        content.OpenElement(107, "div");
                                        content.AddAttribute(108, "class", "flex flex-row " + (VulcanCommandManager.IsSystemShortcut(binding) ? "opacity-60 cursor-default" : "cursor-pointer"));
                                        content.OpenElement(109, "span");
                                        content.AddAttribute(110, "class", "bg-vapp-surface-3 px-2 py-1 rounded");
                                        content.AddContent(111, shortcutString);
                                        content.CloseElement();
                                        content.CloseElement();
                                    }));
                                    builder.CloseComponent();
                                }
                                builder.CloseElement();
                            }
                            else
                            {
                                builder.OpenElement(112, "span");
                                builder.AddAttribute(113, "class", "mx-auto text-vapp-text-muted italic");
                                builder.AddContent(114, Localizer["UserKeyboardSettingsWidget.NoShortcut"]);
                                builder.CloseElement();
                            }

                            builder.OpenElement(115, "div");
                            builder.AddAttribute(116, "class", "w-[15%]");
                            builder.OpenComponent<HintDecorator>(117);
                            builder.AddComponentParameter(118, "Text", Localizer["Button.Remove"]);
                            builder.AddAttribute(119, "ChildContent", (RenderFragment)(content =>
                            {
                                content.OpenElement(120, "div");
                                // The trash icon is hidden when there are no shortcuts. It looks
                                // enabled only when CanClearCommandShortcuts finds a non-system
                                // binding, because system bindings survive a clear.
                                content.AddAttribute(121, "class", "flex-shrink-0 text-vapp-text-muted hover:text-vapp-text-secondary transition ease-out duration-150 "
                                    + (!hasShortcuts ? "hidden" : "") + " "
                                    + (hasShortcuts && CanClearCommandShortcuts(command) ? "cursor-pointer" : "cursor-not-allowed opacity-60"));
                                // Clicking asks for confirmation first.
                                // ClearCommandShortcutsAsyncConfirmation repeats the CanClear
                                // check, so clicks on a dimmed icon do nothing.
                                content.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClearCommandShortcutsAsyncConfirmation(command)));
                                // Stopping propagation keeps this click from reaching the row's
                                // onclick, which would otherwise also open the edit dialog.
                                content.AddEventStopPropagationAttribute(123, "onclick", true);
                                content.AddMarkupContent(124, "<i class=\"fas fa-trash\"></i>");
                                content.CloseElement();
                            }));
                            builder.CloseComponent();
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();
                }

                // AI Scripts category
                if (FilteredScripts.Any())
                {
                    // The AI scripts group is rendered after the sorted categories rather than
                    // among them, using its own expansion flag and its own filtered list.
                    builder.OpenElement(125, "div");
                    builder.AddAttribute(126, "class", "border-b border-vapp-border");

                    builder.OpenElement(127, "div");
                    builder.AddAttribute(128, "class", "grid grid-cols-2 p-2 cursor-pointer hover:bg-vapp-surface-3");
                    builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAiScriptsCategory));
                    builder.OpenElement(130, "div");
                    builder.AddAttribute(131, "class", "flex items-center font-semibold");
                    builder.AddAttribute(132, "style", "white-space: pre-wrap;");
                    builder.OpenElement(133, "i");
                    builder.AddAttribute(134, "class", "mr-2 fas " + (_isAiScriptsCategoryExpanded ? "fa-chevron-down" : "fa-chevron-right") + " text-xs");
                    builder.CloseElement();
                    if (IsCommandSearchActive)
                    {
                        builder.AddContent(135, HighlightSearchInText(Localizer["UserKeyboardSettingsWidget.AiScripts"], _commandSearchQuery));
                    }
                    else
                    {
                        builder.AddContent(136, Localizer["UserKeyboardSettingsWidget.AiScripts"]);
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(137, " ");
                    builder.OpenElement(138, "div");
                    builder.AddAttribute(139, "class", "text-center text-vapp-text-muted");
                    // FilteredScripts is a lazily evaluated query, so this count and each other
                    // use below re-run the filter and sort.
                    builder.AddContent(140, FilteredScripts.Count());
                    builder.AddMarkupContent(141, " scripts");
                    builder.CloseElement();
                    builder.CloseElement();

                    if (_isAiScriptsCategoryExpanded || IsCommandSearchActive)
                    {
                        foreach (var script in FilteredScripts)
                        {
                            builder.OpenElement(142, "div");
                            // Unlike command rows, script rows are always clickable, and selection
                            // is compared with the equality operator rather than ReferenceEquals.
                            builder.AddAttribute(143, "class", "grid grid-cols-2 p-2 pl-8 text-sm cursor-pointer " + (script == _selectedScript ? "bg-vapp-surface-3" : "hover:bg-vapp-surface-1"));
                            builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnScriptClicked(script)));

                            builder.OpenElement(145, "div");
                            builder.AddAttribute(146, "class", "whitespace-pre-wrap");
                            if (IsCommandSearchActive)
                            {
                                builder.AddContent(147, HighlightSearchInText(script.Name, _commandSearchQuery));
                            }
                            else
                            {
                                builder.AddContent(148, script.Name);
                            }
                            builder.CloseElement();
                            builder.AddMarkupContent(149, " ");

                            builder.OpenElement(150, "div");
                            builder.AddAttribute(151, "class", "flex justify-center items-center text-center font-mono text-xs");
                            // Script shortcuts are looked up by the script's CommandId in the same
                            // dictionary as command shortcuts.
                            var scriptShortcuts = _commandShortcuts.TryGetValue(script.CommandId, out var scriptBindings) ? scriptBindings : new List<KeyboardInputBinding>();
                            var hasScriptShortcuts = scriptShortcuts.Count > 0;
                            if (hasScriptShortcuts)
                            {
                                builder.OpenElement(152, "div");
                                builder.AddAttribute(153, "class", "flex flex-wrap gap-1 mx-auto justify-center");
                                foreach (var binding in scriptShortcuts)
                                {
                                    var shortcutString = VulcanCommandManager.GetDisplayStringFromInputBinding(binding);
                                    if (string.IsNullOrEmpty(shortcutString))
                                    {
                                        continue;
                                    }

                                    builder.OpenComponent<HoverIconOverlay>(154);
                                    builder.AddComponentParameter(155, "FAIcon", "xmark");
                                    // For scripts, only system shortcuts disable the remove
                                    // overlay, since scripts have no reconfigurable flag.
                                    builder.AddComponentParameter(156, "IsDisabled", VulcanCommandManager.IsSystemShortcut(binding));
                                    builder.AddComponentParameter(157, "BackgroundColorClass", "bg-[#ff0000]");
                                    builder.AddComponentParameter(158, "IconColorClass", "text-[#ffffff]");
                                    builder.AddComponentParameter(159, "OnClick", EventCallback.Factory.Create(this, () => RemoveCommandShortcutAsync(script.CommandId, binding)));
                                    builder.AddAttribute(160, "ChildContent", (RenderFragment)(content =>
                                    {
                                        content.OpenElement(161, "div");
                                        content.AddAttribute(162, "class", "flex flex-row " + (VulcanCommandManager.IsSystemShortcut(binding) ? "opacity-60 cursor-default" : "cursor-pointer"));
                                        content.OpenElement(163, "span");
                                        content.AddAttribute(164, "class", "bg-vapp-surface-3 px-2 py-1 rounded");
                                        content.AddContent(165, shortcutString);
                                        content.CloseElement();
                                        content.CloseElement();
                                    }));
                                    builder.CloseComponent();
                                }
                                builder.CloseElement();
                            }
                            else
                            {
                                builder.OpenElement(166, "span");
                                builder.AddAttribute(167, "class", "mx-auto text-vapp-text-muted italic");
                                builder.AddContent(168, Localizer["UserKeyboardSettingsWidget.NoShortcut"]);
                                builder.CloseElement();
                            }

                            builder.OpenElement(169, "div");
                            builder.AddAttribute(170, "class", "w-[15%]");
                            builder.OpenComponent<HintDecorator>(171);
                            builder.AddComponentParameter(172, "Text", Localizer["Button.Remove"]);
                            builder.AddAttribute(173, "ChildContent", (RenderFragment)(content =>
                            {
                                content.OpenElement(174, "div");
                                // The script trash icon is hidden when no shortcut exists and
                                // otherwise always looks clickable.
                                content.AddAttribute(175, "class", "flex-shrink-0 text-vapp-text-muted hover:text-vapp-text-secondary transition ease-out duration-150 " + (!hasScriptShortcuts ? "hidden" : "cursor-pointer"));
                                // Clears without asking for confirmation.
                                // ClearScriptShortcutsAsync removes the script's whole entry,
                                // system bindings included.
                                content.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClearScriptShortcutsAsync(script.CommandId)));
                                content.AddEventStopPropagationAttribute(177, "onclick", true);
                                content.AddMarkupContent(178, "<i class=\"fas fa-trash\"></i>");
                                content.CloseElement();
                            }));
                            builder.CloseComponent();
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();
                }
            }
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The edit dialog is rendered once and reused for every row. Its submit callback receives
        // the new key combination and the ID of any command that already owns it.
        builder.OpenComponent<EditCommandShortcutDialog>(180);
        builder.AddComponentParameter(181, "KeyboardSettingsWidget", this);
        builder.AddComponentParameter(182, "OnSubmitAsync", new Func<string, string, Task>(HandleUpdateCommandShortcut));
        // The reference capture fills _editCommandShortcutDialog after render, so the click
        // handlers can call Show and ShowForScript.
        builder.AddComponentReferenceCapture(183, component => _editCommandShortcutDialog = (EditCommandShortcutDialog)component);
        builder.CloseComponent();

        // Uploaded files are written to the configured temp directory. Completion calls
        // ImportShortcutsAsync with the stored paths, and the picker is limited to .txt files.
        builder.OpenComponent<AttachmentUploadDialog>(185);
        builder.AddComponentParameter(186, "UploadPath", VulcanConfiguration.UploadTempDirectory);
        builder.AddComponentParameter(187, "TitleOverride", Localizer["SettingsDialog.ImportShortcuts"]);
        builder.AddComponentParameter(188, "OnUploadsCompletedAsync", new Func<List<string>, bool, Task>(ImportShortcutsAsync));
        builder.AddComponentParameter(189, "FilePickOptions", ImportFilePickOptions);
        builder.AddComponentParameter(190, "FileTypeLimits", ImportFileExtensions);
        builder.AddComponentReferenceCapture(191, component => _importDialog = (AttachmentUploadDialog)component);
        builder.CloseComponent();
    }

    /// <summary>
    /// The order matters. The ordered command list must exist before rendering lists categories,
    /// and the shortcut dictionary must exist before rows look up their bindings.
    /// </summary>
    protected override async Task InitializeAsync()
    {
        // Load keyboard bindable commands from the interaction manager
        await LoadKeyboardBindableCommands();

        // Load command shortcuts from client settings
        await LoadCommandShortcuts();

        // Load AI scripts
        LoadScripts();
    }

    /// <summary>
    /// Rebuilds the category grouping from scratch, keeping only keyboard-bindable commands. Within
    /// each category, commands keep the order in which the command manager returned them.
    /// </summary>
    private async Task LoadKeyboardBindableCommands()
    {
        _commandsByCategory.Clear();

        // Get all commands from the interaction manager
        var allCommands = VulcanCommandManager.GetAllCommands(InteractionManager);

        // Filter for keyboard bindable commands and group them by section
        foreach (var command in allCommands)
        {
            // Only include commands that are keyboard bindable
            if (command.IsKeyboardBindable)
            {
                // Determine which section/category this command belongs to
                string section = GetCommandSection(command);

                // The first command of a new section creates that section's list; later commands
                // append to it.
                if (!_commandsByCategory.ContainsKey(section))
                {
                    _commandsByCategory[section] = [command];
                }
                else
                {
                    _commandsByCategory[section].Add(command);
                }
            }
        }

        // Only categories are sorted here; the commands inside each category are not reordered.
        _orderedCommandsByCategory = _commandsByCategory.OrderBy(c => c.Key);
    }

    /// <summary>
    /// Replaces the dictionary reference rather than merging into it, so any previously returned
    /// GetCommandShortcuts result no longer reflects this widget's state.
    /// </summary>
    private async Task LoadCommandShortcuts()
    {
        // Get the user's current command shortcuts
        _commandShortcuts = await ClientInfo.GetInputBindingsAsync();
    }

    private void LoadScripts()
    {
        // Copies the configured scripts into a new list, so later changes to this list do not
        // touch the config's collection.
        var config = ClientInfo.GetLoadedAiScriptsConfig();
        _availableScripts = [.. config.Scripts];
    }

    // Determines which section a command belongs to based on its properties
    private static string GetCommandSection(CommandBase command)
    {
        // The category name is also searchable: CommandMatchesSearch tests the query against it.
        return CommandCategoryList.GetCommandCategory(command);
    }

    /// <summary>
    /// Adds the category if it is collapsed and removes it if it is open, then re-renders because
    /// this runs from a click handler.
    /// </summary>
    private void ToggleCategoryExpansion(string category)
    {
        if (_expandedCategories.Contains(category))
        {
            _expandedCategories.Remove(category);
        }
        else
        {
            _expandedCategories.Add(category);
        }

        StateHasChanged();
    }

    private bool IsCategoryExpanded(string category)
    {
        return _expandedCategories.Contains(category);
    }

    /// <summary>
    /// Expand-all opens every loaded category, not just the filtered ones, and opens the AI scripts
    /// group only when scripts exist. Collapse-all also closes the scripts group.
    /// </summary>
    private void ToggleAllCategories()
    {
        if (HasAnyExpandedCategories())
        {
            _expandedCategories.Clear();
            _isAiScriptsCategoryExpanded = false;
        }
        else
        {
            if (_orderedCommandsByCategory is not null)
            {
                foreach (var category in _orderedCommandsByCategory)
                {
                    _expandedCategories.Add(category.Key);
                }
            }
            if (_availableScripts.Any())
            {
                _isAiScriptsCategoryExpanded = true;
            }
        }

        StateHasChanged();
    }

    /// <summary>
    /// Used for the toolbar label, so an open AI scripts group alone is enough to switch the button
    /// to collapse-all.
    /// </summary>
    private bool HasAnyExpandedCategories()
    {
        return _expandedCategories.Any() || _isAiScriptsCategoryExpanded;
    }

    private void ToggleAiScriptsCategory()
    {
        _isAiScriptsCategoryExpanded = !_isAiScriptsCategoryExpanded;
        StateHasChanged();
    }

    /// <summary>
    /// Selecting a command clears any selected script. The dialog receives the command's category
    /// name for display.
    /// </summary>
    private void OnCommandClicked(CommandBase command)
    {
        // Do not allow selection of inherited commands
        if (!command.IsReconfigurable)
        {
            return;
        }

        _selectedCommand = command;
        _selectedScript = null;
        _editCommandShortcutDialog.Show(_selectedCommand, GetCommandSection(_selectedCommand));
        StateHasChanged();
    }

    /// <summary>
    /// Scripts are shown in the dialog under the localized AI scripts group name rather than a
    /// command category.
    /// </summary>
    private void OnScriptClicked(AiScript script)
    {
        _selectedScript = script;
        _selectedCommand = null;

        _editCommandShortcutDialog.ShowForScript(script, Localizer["UserKeyboardSettingsWidget.AiScripts"]);
        StateHasChanged();
    }

    /// <summary>
    /// Invoked when the edit dialog submits. keyCombo is parsed into a keyboard binding. When
    /// existingCommandId names the binding's current owner, the binding is moved from that owner to
    /// the target; otherwise it is only added to the target.
    /// </summary>
    private async Task HandleUpdateCommandShortcut(string keyCombo, string existingCommandId)
    {
        // The target is the selected command's ID, or else the selected script's CommandId. If
        // neither is set, the submission is dropped.
        var targetCommandId = _selectedCommand?.Id ?? _selectedScript?.CommandId;
        if (string.IsNullOrEmpty(targetCommandId)) { return; }

        // The null-forgiving operator only silences the compiler; a null result from parsing is
        // passed on unchanged.
        var inputBinding = VulcanCommandManager.GetInputBindingFromString(keyCombo, InputBindingType.Keyboard)!;

        // If there is a command already associated with this key combination, replace it
        if (!string.IsNullOrEmpty(existingCommandId))
        {
            await ReplaceShortcut(inputBinding, existingCommandId, targetCommandId);
        }
        // Otherwise just add/swap the input binding to the currrent commands
        else
        {
            await UpdateTargetShortcut(inputBinding, targetCommandId);
        }
    }

    /// <summary>
    /// The binding is removed from the previous owner before it is added to the target, so a key
    /// combination ends up owned by one command. Only one save happens, inside
    /// UpdateTargetShortcut.
    /// </summary>
    private async Task ReplaceShortcut(KeyboardInputBinding inputBinding, string existingCommandId, string targetId)
    {
        // Remove it from the existing command(s)
        if (_commandShortcuts.ContainsKey(existingCommandId))
        {
            // Removal uses the list's equality check on the binding, so it removes the entry that
            // equals the parsed binding.
            _commandShortcuts[existingCommandId].Remove(inputBinding);

            // If no shortcuts remain for this command, remove the entry
            if (_commandShortcuts[existingCommandId].Count == 0)
            {
                _commandShortcuts.Remove(existingCommandId);
            }
        }

        // Add it to the new command
        await UpdateTargetShortcut(inputBinding, targetId);
    }

    /// <summary>
    /// Creates the target's list on first use and skips a binding the target already has, so
    /// submitting the same combination twice adds no duplicate. It still saves in either case.
    /// </summary>
    private async Task UpdateTargetShortcut(KeyboardInputBinding inputBinding, string targetId)
    {
        if (string.IsNullOrEmpty(targetId)) { return; }

        // Add the input binding to the new command's shortcuts
        if (!_commandShortcuts.ContainsKey(targetId))
        {
            _commandShortcuts[targetId] = [];
        }

        if (!_commandShortcuts[targetId].Contains(inputBinding))
        {
            _commandShortcuts[targetId].Add(inputBinding);
        }

        // Save the changes to user settings
        await SaveChangesAsync();
    }

    // Determines if a command can have its shortcuts cleared
    private bool CanClearCommandShortcuts(CommandBase command)
    {
        // Clearing is refused for null commands, commands without an ID, commands that are not
        // reconfigurable and commands with no dictionary entry.
        if (command is null || string.IsNullOrEmpty(command.Id) || !command.IsReconfigurable || !_commandShortcuts.ContainsKey(command.Id))
        {
            return false;
        }

        // Commands can be cleared if they have any non-system shortcuts
        return _commandShortcuts[command.Id].Any(binding => !VulcanCommandManager.IsSystemShortcut(binding));
    }

    /// <summary>
    /// Shows a yes/no alert. Only the Yes button carries a callback, which clears the command's
    /// shortcuts; No does nothing.
    /// </summary>
    private void ClearCommandShortcutsAsyncConfirmation(CommandBase command)
    {
        if (!CanClearCommandShortcuts(command))
        {
            return;
        }

        async Task OnYes()
        {
            await ClearCommandShortcutsAsync(command.Id);
        }

        VenusSession.DisplayAlert(
            Localizer["SettingsDialog.RemoveShortcutConfirmation"],
            null,
            [Localizer["Button.Yes"], Localizer["Button.No"]],
            [OnYes, null],
            false, false);
    }

    // Removes all shortcuts from a command
    private async Task ClearCommandShortcutsAsync(string commandId)
    {
        // Example: bindings [system binding A, user binding B] become [A]. With no system
        // bindings, the entry remains as an empty list, which the filters treat as unassigned
        // because they test with Any().
        if (string.IsNullOrEmpty(commandId) || !_commandShortcuts.ContainsKey(commandId))
        {
            return;
        }

        // Only clear non-system shortcuts
        _commandShortcuts[commandId] = [.. _commandShortcuts[commandId].Where(binding => VulcanCommandManager.IsSystemShortcut(binding))];

        await SaveChangesAsync();
    }

    // Clear shortcuts assigned to a script
    private async Task ClearScriptShortcutsAsync(string scriptCommandId)
    {
        // Scripts drop their entry from the dictionary entirely instead of keeping system
        // bindings.
        if (string.IsNullOrEmpty(scriptCommandId) || !_commandShortcuts.ContainsKey(scriptCommandId))
        {
            return;
        }

        _commandShortcuts.Remove(scriptCommandId);

        await SaveChangesAsync();
    }

    // Removes a specific key combination from a command
    private async Task RemoveCommandShortcutAsync(string commandId, KeyboardInputBinding inputBinding)
    {
        // The request is ignored when the command has no entry, the binding is not in its list, or
        // the binding is a system shortcut. Otherwise the binding is removed, and an empty list is
        // left in place.
        if (string.IsNullOrEmpty(commandId) ||
            !_commandShortcuts.ContainsKey(commandId) ||
            !_commandShortcuts[commandId].Contains(inputBinding) ||
            inputBinding is null ||
            VulcanCommandManager.IsSystemShortcut(inputBinding))
        {
            return;
        }

        _commandShortcuts[commandId].Remove(inputBinding);

        // Save the changes to user settings
        await SaveChangesAsync();
    }

    // Saves the current keyboard bindings by updating the client info
    private async Task SaveChangesAsync()
    {
        // The whole dictionary is sent on each save, not just the change.
        await ClientInfo.UpdateKeyboardShortcutsAsync(_commandShortcuts);
        await OnShortcutsChanged.InvokeAsync();
        // InvokeAsync runs the re-render on the component's dispatcher, since this method can
        // continue after awaits started from dialog or alert callbacks.
        await InvokeAsync(StateHasChanged);
    }

    // Imports keyboard bindings from an uploaded file
    private async Task ImportShortcutsAsync(List<string> paths, bool isFolderUpload)
    {
        // Stays false on every failure path, so the final notification reports an error unless
        // bindings were actually applied.
        bool didImport = false;

        // Only the first uploaded path is imported.
        var path = paths[0];

        // An empty path or a missing file returns before the notification and before the import
        // dialog is hidden.
        if (path.Length == 0)
        {
            return;
        }

        if (!File.Exists(path))
        {
            logger.Error(LogMessage.Create($"File does not exist: {path}"));
            return;
        }

        try
        {
            var newCommandShortcuts = new Dictionary<string, List<KeyboardInputBinding>>();
            var keyboardSettingsStream = File.OpenRead(path);

            // A parse exception is held until the await using block has disposed the stream, then
            // rethrown outside it, so the file handle is released before the outer catch logs the
            // failure.
            Exception exOnDispose = null;
            await using (keyboardSettingsStream)
            {
                try
                {
                    // The true argument is passed through to the parser unchanged.
                    newCommandShortcuts = VulcanCommandManager.GetInputBindingsFromConfig(keyboardSettingsStream, true);
                }
                catch (Exception e)
                {
                    exOnDispose = e;
                }
            }

            if (exOnDispose is not null)
            {
                throw exOnDispose;
            }

            // Check if there's any input bindings to apply
            if (newCommandShortcuts is not null && newCommandShortcuts.Any())
            {
                // A file that parses to no bindings applies nothing and produces the failure
                // notification. A non-empty result is handed to ClientInfo and then reloaded from
                // it, so the list shows what ClientInfo holds after the update rather than the
                // parsed dictionary.
                await ClientInfo.UpdateKeyboardShortcutsAsync(newCommandShortcuts);
                didImport = true;
                await LoadCommandShortcuts();
                await OnShortcutsChanged.InvokeAsync();
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (Exception exception)
        {
            logger.Error(LogMessage.Create($"Failed to import shortcuts from {path}: {exception.Message}"));
        }

        // A fresh GUID is created for each notification. The notification's type and title follow
        // didImport.
        var notification = new VenusNotification(
            didImport
                ? NotificationType.Info
                : NotificationType.Error,
            Guid.NewGuid())
        {
            Title = didImport
                ? Localizer["SettingsDialog.ImportShortcutsSuccess"]
                : Localizer["SettingsDialog.ImportShortcutsFailed"]
        };

        ClientInfo.AddNotification(notification);
        // Hidden after the notification is queued, on both success and caught failures.
        _importDialog.Hide();
    }

    /// <summary>
    /// The reset happens in ClientInfo. The local dictionary is then replaced by reloading, not
    /// edited directly, and the parent is notified afterwards.
    /// </summary>
    private async Task ResetToDefaultAsync()
    {
        // Reset client bindings to default
        await ClientInfo.ResetInputBindingsToDefaultAsync();

        // Reload the binding UI
        await LoadCommandShortcuts();
        await OnShortcutsChanged.InvokeAsync();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Same yes/no alert pattern as clearing a command: only Yes triggers the reset.
    /// </summary>
    private void ResetToDefaultConfirmation()
    {
        async Task OnYes()
        {
            await ResetToDefaultAsync();
        }

        VenusSession.DisplayAlert(
            Localizer["SettingsDialog.ResetToDefaultConfirmation"],
            null,
            [Localizer["Button.Yes"], Localizer["Button.No"]],
            [OnYes, null],
            false, false);
    }

    /// <summary>
    /// With no search and no filter this returns the shared ordered view, which is null before
    /// initialization. Otherwise it builds a new sorted sequence on every access, so each render
    /// and key handler recomputes it.
    /// </summary>
    private IEnumerable<KeyValuePair<string, List<CommandBase>>> FilteredCommandsByCategory
    {
        get
        {
            // If no filtering or search query - just return ordered dictionary
            if (!IsCommandSearchActive && !_showOnlyAssigned)
            {
                // Returning the shared ordered view avoids building a new dictionary for the
                // common unfiltered case.
                return _orderedCommandsByCategory;
            }

            // Otherwise, apply filtering and search
            var filteredByCategory = new Dictionary<string, List<CommandBase>>();

            // Get the search query (if any)
            var query = IsCommandSearchActive ? _commandSearchQuery.Trim().ToLowerInvariant() : string.Empty;

            // Filtering needs _orderedCommandsByCategory to be loaded; callers reach this branch
            // only after initialization, when a query or the filter is set.
            foreach (var category in _orderedCommandsByCategory)
            {
                // A command stays when it matches the query. Without a search, it also needs a
                // non-empty binding list if the assigned filter is on. With a search active, the
                // assigned filter is ignored: a matching command with no shortcut is still listed.
                var filteredCommands = category.Value.Where(cmd =>
                {
                    // Check if the command matches the search (if search is active)
                    var matchesSearch = !IsCommandSearchActive || CommandMatchesSearch(cmd, query);

                    // Check if the command has a shortcut assigned (if filter is active)
                    var hasShortcut = _commandShortcuts.ContainsKey(cmd.Id) && _commandShortcuts[cmd.Id].Any();

                    // Include if it matches search and (doesn't need filtering or has a shortcut)
                    return matchesSearch && (IsCommandSearchActive || !_showOnlyAssigned || hasShortcut);
                }).ToList();

                // Only include categories that have matching commands
                if (filteredCommands.Any())
                {
                    filteredByCategory[category.Key] = filteredCommands;
                }
            }

            // Categories with no remaining commands are dropped, and the rest are re-sorted by
            // name because a plain dictionary has no defined order.
            return filteredByCategory.OrderBy(kvp => kvp.Key);
        }
    }

    // Check if command search is active
    private bool IsCommandSearchActive => !string.IsNullOrWhiteSpace(_commandSearchQuery) && _commandSearchQuery.Trim().Length >= CommandSearchMinLength;

    // Check if a command matches the search criteria
    private bool CommandMatchesSearch(CommandBase command, string query)
    {
        // A null command or empty query counts as a match, so callers that pass an empty query
        // keep everything.
        if (command is null || string.IsNullOrEmpty(query)) { return true; }

        // Search in command name
        var commandName = Localizer[command.LocalizationIdForKeyboardMap];

        // Example: query "sav" matches a command whose localized name is "Save File"; matching
        // ignores case.
        if (commandName.Contains(query, StringComparison.InvariantCultureIgnoreCase)) { return true; }

        // Search in command category
        var commandSection = GetCommandSection(command);

        // Matching on the category means a query equal to a category name lists every command in
        // that category.
        if (commandSection.Contains(query, StringComparison.InvariantCultureIgnoreCase)) { return true; }

        // Search in shortcuts
        if (_commandShortcuts.TryGetValue(command.Id, out var shortcuts))
        {
            foreach (var shortcut in shortcuts)
            {
                var shortcutString = VulcanCommandManager.GetDisplayStringFromInputBinding(shortcut);
                if (!string.IsNullOrEmpty(shortcutString) && shortcutString.Contains(query, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    // Filtered scripts based on search query
    private IEnumerable<AiScript> FilteredScripts
    {
        get
        {
            // Returns a shared empty sequence when there are no scripts, which hides the AI
            // scripts group.
            if (!_availableScripts.Any())
            {
                return Enumerable.Empty<AiScript>();
            }

            IEnumerable<AiScript> scripts = _availableScripts.AsEnumerable();

            // Apply "only show assigned" filter
            if (_showOnlyAssigned && !IsCommandSearchActive)
            {
                // As with commands, the assigned filter applies only while no search is active.
                scripts = scripts.Where(s => _commandShortcuts.ContainsKey(s.CommandId) && _commandShortcuts[s.CommandId].Count > 0);
            }

            // Apply search filter
            if (IsCommandSearchActive)
            {
                var query = _commandSearchQuery.Trim().ToLowerInvariant();
                scripts = scripts.Where(s => ScriptMatchesSearch(s, query));
            }

            // Scripts are sorted by name on each evaluation, independently of the command
            // categories.
            return scripts.OrderBy(s => s.Name);
        }
    }

    // Check if a script matches the search criteria
    private bool ScriptMatchesSearch(AiScript script, string query)
    {
        // Mirrors CommandMatchesSearch, except that the group name it tests is the fixed AI
        // scripts label. A query matching that label therefore lists every script.
        if (script is null || string.IsNullOrEmpty(query)) { return true; }

        // Search in script name
        if (script.Name.Contains(query, StringComparison.InvariantCultureIgnoreCase)) { return true; }

        // Search in AI Scripts category name
        if (Localizer["UserKeyboardSettingsWidget.AiScripts"].Contains(query, StringComparison.InvariantCultureIgnoreCase)) { return true; }

        // Search in shortcuts
        if (_commandShortcuts.TryGetValue(script.CommandId, out var shortcuts))
        {
            foreach (var shortcut in shortcuts)
            {
                var shortcutString = VulcanCommandManager.GetDisplayStringFromInputBinding(shortcut);
                if (!string.IsNullOrEmpty(shortcutString) && shortcutString.Contains(query, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Clearing the query turns the search off, which restores the toolbar, the manual expansion
    /// state and the assigned filter.
    /// </summary>
    private void ClearCommandSearch()
    {
        _commandSearchQuery = "";
        StateHasChanged();
    }

    /// <summary>
    /// Escape clears the search. Enter opens the edit dialog for the first command of the first
    /// listed category, and only when a search is active. Scripts are never chosen this way.
    /// </summary>
    private void OnCommandSearchKeyDown(KeyboardEventArgs args)
    {
        if (args.Key == "Escape")
        {
            ClearCommandSearch();
        }
        else if (args.Key == "Enter" && IsCommandSearchActive)
        {
            // Open the top result
            var topCommand = FilteredCommandsByCategory.FirstOrDefault().Value?.FirstOrDefault();
            if (topCommand is not null && topCommand.IsReconfigurable)
            {
                OnCommandClicked(topCommand);
            }
        }
    }

    // Auto-select and auto-expand the top result when searching
    protected override void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);

        // Runs after each render while a search is active, adjusting expansion and selection and
        // then requesting one more render when something changed.
        if (IsCommandSearchActive)
        {
            // Re-rendering only when something changed stops the render and after-render cycle
            // once every matching category is expanded and a selection is set.
            var needsStateChange = false;

            // Auto-expand all matching categories
            foreach (var kvp in FilteredCommandsByCategory)
            {
                // Categories opened here stay in _expandedCategories after the search is cleared,
                // so they remain expanded afterwards.
                if (!_expandedCategories.Contains(kvp.Key))
                {
                    _expandedCategories.Add(kvp.Key);
                    needsStateChange = true;
                }
            }

            // Auto-select the top result if nothing is currently selected or if selection doesn't match search
            if (_selectedScript == null && (_selectedCommand == null || !CommandMatchesSearch(_selectedCommand, _commandSearchQuery.Trim().ToLowerInvariant())))
            {
                // The selection moves to the top result only when no script is selected and the
                // current command is missing or no longer matches. A non-reconfigurable top result
                // leaves the selection unchanged.
                var topCommand = FilteredCommandsByCategory.FirstOrDefault().Value?.FirstOrDefault();
                if (topCommand != null && topCommand.IsReconfigurable)
                {
                    _selectedCommand = topCommand;
                    needsStateChange = true;
                }
            }

            if (needsStateChange)
            {
                // Called without awaiting; InvokeAsync queues the re-render on the component's
                // dispatcher.
                InvokeAsync(StateHasChanged);
            }
        }
    }

    // Helper method to highlight search text in a string
    private MarkupString HighlightSearchInText(string text, string searchQuery)
    {
        // The text is encoded before highlighting, so characters such as < in names render as
        // text, and only the inserted mark tags are markup.
        var encodedText = WebUtility.HtmlEncode(text);

        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(searchQuery))
        {
            return new MarkupString(encodedText);
        }

        // The query is HTML-encoded before escaping because it is matched against already-encoded
        // text; a query like "a&b" must match "a&amp;b", not the raw ampersand.
        var escapedQuery = Regex.Escape(WebUtility.HtmlEncode(searchQuery));
        // Regex.Escape makes query characters match literally; for example, "c++" matches the text
        // "c++" instead of being read as a quantifier.
        var pattern = $"({escapedQuery})";
        // $1 reinserts the matched text itself, so the original casing is kept inside the mark
        // tag.
        var replacement = "<mark class=\"bg-vapp-accent-warning\">$1</mark>";

        try
        {
            // The match runs on the encoded text, so a query can also hit inside an entity:
            // searching "amp" in "a&b" wraps part of "&amp;" and splits the entity.
            var highlightedText = Regex.Replace(encodedText, pattern, replacement, RegexOptions.IgnoreCase);
            return new MarkupString(highlightedText);
        }
        catch
        {
            // If regex fails, return the original text
            return new MarkupString(encodedText);
        }
    }

    // Helper method to get display name for commands with fallback to alternate naming
    private string GetCommandDisplayName(string commandLocalizationId)
    {
        // A command without a localization ID is shown with the localized unknown-command label.
        if (string.IsNullOrEmpty(commandLocalizationId))
        {
            return Localizer["UserKeyboardSettingsWidget.UnknownCommand"];
        }

        // Get the main name first
        var name = Localizer[commandLocalizationId];

        // If the name contains {0}, there's another naming format available
        if (name.Contains("{0}"))
        {
            // Example: if the localized name is "Open {0}", the entry whose key is the ID with
            // "Alternate" appended is used, so no raw placeholder appears in the list.
            name = Localizer[commandLocalizationId + "Alternate"];
        }

        // If localization yields an empty name, the raw localization ID is shown instead.
        return !string.IsNullOrEmpty(name) ? name : commandLocalizationId;
    }

    // UTILITY

    // Gets the command shortcuts with input bindings
    public Dictionary<string, List<KeyboardInputBinding>> GetCommandShortcuts()
    {
        // Returns the live dictionary, not a copy, so changes a caller makes to it alter this
        // widget's state without persisting anything.
        return _commandShortcuts;
    }

    // Gets a command by its ID
    public CommandBase GetCommand(string commandId)
    {
        if (string.IsNullOrEmpty(commandId))
        {
            return null;
        }

        // Searches all loaded categories in turn and returns the first command with an equal ID,
        // or null when none matches.
        return _commandsByCategory.Values
            .SelectMany(commands => commands)
            .FirstOrDefault(cmd => cmd.Id == commandId);
    }

    // Gets either a command's display name or a script's name by ID
    public string GetCommandOrScriptName(string commandId)
    {
        // An empty ID gives an empty string. A script ID that cannot be parsed or resolved gives
        // the unknown-script label. An unknown command ID is returned as it stands.
        if (string.IsNullOrEmpty(commandId))
        {
            return "";
        }

        // Check if it's a script command ID
        if (AiScript.IsScriptCommandId(commandId))
        {
            // Script command IDs carry a script ID, which is parsed and looked up among the
            // scripts loaded at initialization.
            var scriptId = AiScript.ParseScriptId(commandId);
            if (scriptId.HasValue)
            {
                var script = _availableScripts.FirstOrDefault(s => s.Id == scriptId.Value);
                if (script != null)
                {
                    return script.Name;
                }
            }
            return Localizer["UserKeyboardSettingsWidget.UnknownScript"];
        }

        // Otherwise, treat it as a regular command
        var command = GetCommand(commandId);
        // Known commands use the same display-name rules as the list, including the alternate-name
        // fallback.
        return command is not null ? GetCommandDisplayName(command.LocalizationIdForKeyboardMap) : commandId;
    }

    private async Task HandleActionItemClickedAsync(string item)
    {
        if (item == ImportShortcutsAction)
        {
            _importDialog.Show();
        }
        else if (item == ExportShortcutsAction)
        {
            await ExportShortcutsAsync();
        }
        else if (item == ResetShortcutsToDefaultAction)
        {
            ResetToDefaultConfirmation();
        }
    }

    /// <summary>
    /// Turning the filter on expands exactly the categories that still have assigned commands, and
    /// opens the scripts group only if an assigned script exists. Turning it off leaves the
    /// expansion state as it was.
    /// </summary>
    private async Task OnShowOnlyAssignedChanged()
    {
        if (_showOnlyAssigned)
        {
            _expandedCategories.Clear();
            if (_orderedCommandsByCategory is not null)
            {
                foreach (var category in FilteredCommandsByCategory)
                {
                    _expandedCategories.Add(category.Key);
                }
            }
            _isAiScriptsCategoryExpanded = FilteredScripts.Any();
        }

        await InvokeAsync(StateHasChanged);
    }

    // Exports the current keyboard shortcuts to a file
    // The file is saved in the user's export folder and a notification is shown with download info
    private async Task ExportShortcutsAsync()
    {
        // Remains false if writing throws, which switches the notification to the failure text.
        bool didExport = false;

        string exportPath;
        // When IsDeku is true, the user picks a folder, starting from a browser temp location or
        // from the Documents folder. Otherwise the export goes to the configured archive directory
        // without a prompt.
        if (BackendPlatformInfo.IsDeku)
        {
            var defaultPath = BackendPlatformInfo.OsType == OsType.Browser
                ? Path.Combine(CoreFilePathResolver.ResolveTempRoot(), "BrainArchives")
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            exportPath = await FileOpener.PickFolderAsync(defaultPath);
        }
        else
        {
            exportPath = VulcanConfiguration.BrainArchiveDirectory;
        }

        // If the user canceled the folder picker, return
        if (string.IsNullOrEmpty(exportPath))
        {
            // A cancelled picker or an empty configured directory logs a warning and returns
            // without any notification.
            logger.Warn(LogMessage.Create("Unable to export. No export path selected."));
            return;
        }

        try
        {
            // The name embeds the local time as yyyy-MM-dd_HH-mm-ss, so exports made in different
            // seconds do not overwrite each other.
            var fileName = $"Keyboard Shortcuts {DateTime.Now:yyyy-MM-dd_HH-mm-ss}" + ".txt";

            exportPath = Path.Combine(exportPath, fileName);

            // If a folder wasn't chosen, don't do anything
            if (string.IsNullOrEmpty(exportPath))
            {
                return;
            }

            // ClientInfo writes the file; this widget only supplies the full path.
            await ClientInfo.WriteCustomInputBindingsToFileAsync(exportPath);

            didExport = true;
        }
        catch (Exception exception)
        {
            logger.Error(LogMessage.Create($"Failed to export shortcuts: {exception.Message}"));
        }

        var notification = new VenusNotification(
            didExport
                ? NotificationType.Info
                : NotificationType.Error,
            Guid.NewGuid())
        {
            Title = didExport
                ? Localizer["Export.Complete"]
                : Localizer["Export.Failed"],
        };

        if (didExport)
        {
            // The description either invites the user to open the export location or names the
            // downloadable file, depending on IsDeku.
            notification.Description = BackendPlatformInfo.IsDeku
                ? Localizer["Export.OpenExportLocation"]
                : Localizer.Format("Export.Download", Path.GetFileName(exportPath));
            // This holds the local file path at first. The non-Deku branch overwrites it with a
            // download URL after registering that path.
            notification.Url = exportPath;

            // For Deku (local) clients, handle the link differently by opening
            // the containing folder of the export via our internal file opener
            if (BackendPlatformInfo.IsDeku)
            {
                notification.CustomLinkOpenActionAsync = async (link) =>
                {
                    // The link action opens the folder that contains the exported file, not the
                    // file itself, and only logs a warning if the folder is missing.
                    var folder = Path.GetDirectoryName(link);
                    if (Directory.Exists(folder))
                    {
                        await DependencyResolver.Resolve<IFileOpener>().OpenFileAsync(folder);
                    }
                    else
                    {
                        logger.Warn(LogMessage.Create($"Export file not found at path: {link}"));
                    }
                };
            }
            else
            {
                // For cloud/multitenant clients, register the export file so the client can download it
                // using the stable file-download URL.
                var fileGuid = FileDownloadManager.RegisterFileForDownload(notification.Url, ClientInfo.UserId);
                // The download URL is built from the resource prefix and the GUID returned when
                // the file was registered for this user ID.
                notification.Url = $"{VulcanConfiguration.ResourcePrefix}/stable-file-download/{fileGuid}";
            }
        }

        // Added on both success and failure, so the user always sees the outcome of a completed
        // export attempt.
        ClientInfo.AddNotification(notification);
    }
}
