/*
 * Builds a Blazor page that shows one set of toolbar commands in several `MenuToolbar` layouts
 * (grouped or not, with or without labels, horizontal or vertical) and reports the last command
 * clicked. `Initialize` first points two thread-static slots at this page, then builds the
 * commands, then builds the `MenuData` objects the render tree passes to each toolbar. Three of
 * those objects are built in code from one shared command dictionary. A fourth comes from an
 * embedded JSON resource through `DemoCommandManager`, which relies on a `DemoInteractionManager`
 * and a `DemoServiceProvider` sharing one `IconProvider`. Clicking any demo command leads back to
 * `ExecuteCommand`, which updates the status text and re-renders.
 */
using Venus;
using Venus.Controls.Menu;
using Venus.CommandManager;
using WelreLio.Sys;
using Venus.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System.Reflection;

namespace Venus.Demo;

public class MenuToolbarDemo : VenusComponentBase
{
    /// <summary>
    /// Status text shown under the first toolbar. It stays "None" until `ExecuteCommand` runs for
    /// the first time, and every toolbar on the page writes to it.
    /// </summary>
    private string _lastAction = "None";
    /// <summary>
    /// Manifest name of the embedded JSON that `DemoCommandManager.Initialize` passes to
    /// `LoadMenuConfigurationFromResource`. It has to match the resource's embedded name exactly.
    /// </summary>
    private const string DemoToolbarResourceName = "Venus.Resources.DemoToolbarMenu.json";

    // Menu data storage
    private MenuData? _toolbarMenuData;
    /// <summary>
    /// Holds File, Edit and View entries whose children come from `SubItems`. Both the menu-only
    /// toolbar and the vertical submenu toolbar render it.
    /// </summary>
    private MenuData? _toolbarMenuDataWithSubmenus;
    /// <summary>
    /// Holds plain buttons mixed with two submenu buttons. Three toolbars render it: the default
    /// one, the ungrouped one and the vertical icon-only one.
    /// </summary>
    private MenuData? _toolbarMenuDataMixed;
    /// <summary>
    /// Comes from `DemoCommandManager.BuildToolbarMenuData` rather than from code in this class.
    /// </summary>
    private MenuData? _toolbarMenuDataFromResource;

    /// <summary>
    /// These three are created together in `InitializeResourceToolbarMenuData`. The same
    /// `IconProvider` instance goes both to the command manager and to the service provider seen by
    /// the interaction manager.
    /// </summary>
    private DemoCommandManager? _demoCommandManager;
    private DemoInteractionManager? _demoInteractionManager;
    private IconProvider? _demoIconProvider;

    // Demo Commands
    private CommandBase? _newCommand;
    private CommandBase? _openCommand;
    private CommandBase? _saveCommand;
    private CommandBase? _saveAsCommand;
    private CommandBase? _undoCommand;
    private CommandBase? _redoCommand;
    private CommandBase? _cutCommand;
    private CommandBase? _copyCommand;
    private CommandBase? _pasteCommand;
    private CommandBase? _findCommand;
    private CommandBase? _replaceCommand;
    private CommandBase? _zoomInCommand;
    private CommandBase? _zoomOutCommand;
    private CommandBase? _fullscreenCommand;

    /// <summary>
    /// All seven injected services are only forwarded to the `DemoInteractionManager` constructor.
    /// `ServiceProvider` is also wrapped first by `DemoServiceProvider`.
    /// </summary>
    [Inject] private CommandStatusHub CommandStatusHub { get; set; } = default!;
    [Inject] private VenusJS VenusJS { get; set; } = default!;
    [Inject] private IServiceProvider ServiceProvider { get; set; } = default!;
    [Inject] private Microsoft.AspNetCore.Components.NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private VenusSession VenusSession { get; set; } = default!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    [Inject] private ILocalizer Localizer { get; set; } = default!;

    /// <summary>
    /// The tight frame differs from `ToolbarFrameClass` only in padding (p-1 versus p-2). The
    /// icon-only horizontal toolbars use the tight frame.
    /// </summary>
    private const string TightToolbarFrameClass = "bg-vapp-surface-2 border border-vapp-border rounded p-1 mb-4";
    private const string ToolbarFrameClass = "bg-vapp-surface-2 border border-vapp-border rounded p-2 mb-4";
    private const string VerticalRowClass = "flex gap-4 mb-4";
    private const string VerticalFrameClass = "bg-vapp-surface-2 border border-vapp-border rounded p-2 w-fit";

    /// <summary>
    /// The markup is built by hand rather than from a template. It is a flat run of sections, each
    /// a heading, a framed `MenuToolbar` and sometimes a caption. Sequence numbers are fixed
    /// literals that rise in source order. Blazor uses them to match frames between renders, so
    /// inserting a section means renumbering everything after it rather than reusing a number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"h2 py-6\">MenuToolbar</div>\n\n");

        // Default toolbar
        builder.AddMarkupContent(1, "<div class=\"h4 pb-2\">Default Toolbar (Icons Only, Grouped)</div>\n\n");
        // The first toolbar passes only `MenuData`, so grouping, label and orientation behaviour
        // all come from `MenuToolbar`'s own defaults.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", TightToolbarFrameClass);
        builder.OpenComponent<MenuToolbar>(4);
        builder.AddComponentParameter(5, "MenuData", _toolbarMenuDataMixed);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n\n");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "text-sm text-vapp-text-secondary mb-6");
        builder.AddMarkupContent(9, "\n    Last action: ");
        // Re-evaluated on each render, so the `StateHasChanged` call in `ExecuteCommand` is what
        // makes a new click appear here.
        builder.AddContent(10, _lastAction);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n\n");

        // Without grouping
        builder.AddMarkupContent(12, "<div class=\"h4 pb-2\">Toolbar with Groups Disabled</div>\n\n");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", TightToolbarFrameClass);
        builder.OpenComponent<MenuToolbar>(15);
        builder.AddComponentParameter(16, "MenuData", _toolbarMenuDataMixed);
        // Same data object as the first toolbar. Only `GroupButtons` differs, so the two sections
        // can be compared directly.
        builder.AddComponentParameter(17, "GroupButtons", false);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n");
        builder.AddMarkupContent(19, "<div class=\"text-sm text-vapp-text-secondary mb-6\">\n    Same toolbar without visual grouping\n</div>\n\n");

        // With labels
        builder.AddMarkupContent(20, "<div class=\"h4 pb-2\">Toolbar with Labels</div>\n\n");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", ToolbarFrameClass);
        builder.OpenComponent<MenuToolbar>(23);
        // This section uses `_toolbarMenuData`, the flat list without submenu entries.
        builder.AddComponentParameter(24, "MenuData", _toolbarMenuData);
        builder.AddComponentParameter(25, "ShowLabels", true);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n\n");

        // Responsive labels
        builder.AddMarkupContent(27, "<div class=\"h4 pb-2\">Toolbar with Responsive Labels</div>\n\n");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", ToolbarFrameClass);
        builder.OpenComponent<MenuToolbar>(30);
        builder.AddComponentParameter(31, "MenuData", _toolbarMenuData);
        builder.AddComponentParameter(32, "ShowLabels", true);
        // Passes the size token "lg" through to `MenuToolbar` alongside `ShowLabels`. The caption
        // below tells the viewer to resize the window to see the effect.
        builder.AddComponentParameter(33, "HideLabelsAtSize", "lg");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n");
        builder.AddMarkupContent(35, "<div class=\"text-sm text-vapp-text-secondary mb-6\">\n    Resize window to see labels hide on smaller screens\n</div>\n\n");

        // Menu buttons only
        builder.AddMarkupContent(36, "<div class=\"h4 pb-2\">Menu-Only Toolbar</div>\n\n");
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", ToolbarFrameClass);
        builder.OpenComponent<MenuToolbar>(39);
        builder.AddComponentParameter(40, "MenuData", _toolbarMenuDataWithSubmenus);
        builder.AddComponentParameter(41, "ShowLabels", true);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(42, "\n");
        builder.AddMarkupContent(43, "<div class=\"text-sm text-vapp-text-secondary mb-6\">\n    Toolbar containing only menu buttons with submenus\n</div>\n\n");

        // Loaded from the embedded resource
        builder.AddMarkupContent(44, "<div class=\"h4 pb-2\">Toolbar From JSON Resource</div>\n\n");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", ToolbarFrameClass);
        builder.OpenComponent<MenuToolbar>(47);
        // `ShowLabels` is set to false explicitly here, although other sections get the same
        // result by omitting it.
        builder.AddComponentParameter(48, "MenuData", _toolbarMenuDataFromResource);
        builder.AddComponentParameter(49, "ShowLabels", false);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n");
        builder.AddMarkupContent(51, "<div class=\"text-sm text-vapp-text-secondary mb-6\">\n    Configuration loaded at runtime from embedded resource via <code>LoadMenuConfigurationFromResource</code>.\n</div>\n\n");

        // Vertical, icons only
        builder.AddMarkupContent(52, "<div class=\"h4 pb-2\">Vertical Toolbar</div>\n\n");
        // Vertical sections nest two divs. The outer one is a flex row; the inner one, sized
        // `w-fit`, holds the toolbar, and a caption fills the rest of the row.
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", VerticalRowClass);
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", VerticalFrameClass);
        builder.OpenComponent<MenuToolbar>(57);
        builder.AddComponentParameter(58, "MenuData", _toolbarMenuDataMixed);
        // Uses the same mixed data as the first toolbar; only `Vertical` is added.
        builder.AddComponentParameter(59, "Vertical", true);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(60, "\n    ");
        builder.AddMarkupContent(61, "<div class=\"flex-1 text-sm text-vapp-text-secondary\">\n        Vertical toolbar with icon-only buttons and submenus. Good for sidebars and panels.\n    </div>");
        builder.CloseElement();
        builder.AddMarkupContent(62, "\n\n");

        // Vertical with labels
        builder.AddMarkupContent(63, "<div class=\"h4 pb-2\">Vertical Toolbar with Labels</div>\n\n");
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", VerticalRowClass);
        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", VerticalFrameClass);
        builder.OpenComponent<MenuToolbar>(68);
        builder.AddComponentParameter(69, "MenuData", _toolbarMenuDataMixed);
        builder.AddComponentParameter(70, "Vertical", true);
        builder.AddComponentParameter(71, "ShowLabels", true);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(72, "\n    ");
        builder.AddMarkupContent(73, "<div class=\"flex-1 text-sm text-vapp-text-secondary\">\n        Vertical toolbar with labels and submenus for better navigation clarity.\n    </div>");
        builder.CloseElement();
        builder.AddMarkupContent(74, "\n\n");

        // Vertical with submenus
        builder.AddMarkupContent(75, "<div class=\"h4 pb-2\">Vertical Toolbar with Submenus</div>\n\n");
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", VerticalRowClass);
        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", VerticalFrameClass);
        builder.OpenComponent<MenuToolbar>(80);
        // Same submenu data as the menu-only toolbar, shown vertically with labels.
        builder.AddComponentParameter(81, "MenuData", _toolbarMenuDataWithSubmenus);
        builder.AddComponentParameter(82, "Vertical", true);
        builder.AddComponentParameter(83, "ShowLabels", true);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n    ");
        builder.AddMarkupContent(85, "<div class=\"flex-1 text-sm text-vapp-text-secondary\">\n        Vertical toolbar with submenus that appear as horizontal toolbars on click.\n    </div>");
        builder.CloseElement();
    }

    protected override void Initialize()
    {
        // Both command families reach the page through a static field, so this must run before any
        // button can be clicked. Until it runs, Execute does nothing. Each command keeps the page
        // instance set on its thread when it was constructed, so clicks reach the page that built it.
        SimpleDemoCommand.SetDemoInstance(this);
        // `DemoResourceCommand` keeps its own thread-static slot, separate from
        // `SimpleDemoCommand`'s, so both must be set.
        DemoResourceCommand.SetDemoInstance(this);

        // Initialize demo commands
        InitializeDemoCommands();

        // Initialize different toolbar configurations
        InitializeToolbarMenuData();
        // Depends on the injected services, which are only read here, inside the resource step.
        // The in-code steps above do not touch them.
        InitializeResourceToolbarMenuData();
    }

    /// <summary>
    /// Fills the command fields that `InitializeToolbarMenuData` later reads with `!`. If this runs
    /// after that method, or is skipped, null entries go into the dictionary. Each constructor also
    /// captures the page instance set by `SetDemoInstance`, so this must come after those calls.
    /// </summary>
    private void InitializeDemoCommands()
    {
        _newCommand = new NewCommand();
        _openCommand = new OpenCommand();
        _saveCommand = new SaveCommand();
        _saveAsCommand = new SaveAsCommand();
        _undoCommand = new UndoCommand();
        _redoCommand = new RedoCommand();
        _cutCommand = new CutCommand();
        _copyCommand = new CopyCommand();
        _pasteCommand = new PasteCommand();
        _findCommand = new FindCommand();
        _replaceCommand = new ReplaceCommand();
        _zoomInCommand = new ZoomInCommand();
        _zoomOutCommand = new ZoomOutCommand();
        _fullscreenCommand = new FullscreenCommand();
    }

    /// <summary>
    /// Builds three `MenuData` objects over one dictionary of commands. Items refer to commands by
    /// `Id`, so every `Id` in the item lists needs a matching key in `commands`; separators are the
    /// only exception.
    /// </summary>
    private void InitializeToolbarMenuData()
    {
        // Toolbar with default grouping - icons only by default
        var toolbarMenuItems = new List<MenuItemDefinition>
        {
            new() { Id = "new" },
            new() { Id = "open" },
            new() { Id = "save" },
            new() { Id = "-----" }, // Separator
            new() { Id = "undo" },
            new() { Id = "redo" },
            new() { Id = "-----" }, // Separator
            new() { Id = "cut" },
            new() { Id = "copy" },
            new() { Id = "paste" }
        };

        // Keys repeat the ids each command class registers in its static constructor, such as
        // "saveAs" for `SaveAsCommand`. Renaming one side without the other breaks the link
        // between item and command.
        var commands = new Dictionary<string, CommandBase>
        {
            ["new"] = _newCommand!,
            ["open"] = _openCommand!,
            ["save"] = _saveCommand!,
            ["saveAs"] = _saveAsCommand!,
            ["undo"] = _undoCommand!,
            ["redo"] = _redoCommand!,
            ["cut"] = _cutCommand!,
            ["copy"] = _copyCommand!,
            ["paste"] = _pasteCommand!,
            ["find"] = _findCommand!,
            ["replace"] = _replaceCommand!,
            ["zoomIn"] = _zoomInCommand!,
            ["zoomOut"] = _zoomOutCommand!,
            ["fullscreen"] = _fullscreenCommand!
        };

        // This object uses the dictionary before "file", "edit" and "view" are added to it below.
        _toolbarMenuData = new MenuData
        {
            MenuItems = toolbarMenuItems,
            Commands = commands
        };

        // Toolbar with submenus
        var fileSubItems = new[]
        {
            new MenuItemDefinition { Id = "new" },
            new MenuItemDefinition { Id = "open" },
            new MenuItemDefinition { Id = "-----" },
            new MenuItemDefinition { Id = "save" },
            new MenuItemDefinition { Id = "saveAs" }
        };

        // This array and `viewSubItems` are reused as-is by the mixed toolbar, so the same item
        // objects appear in two `MenuData` objects.
        var editSubItems = new[]
        {
            new MenuItemDefinition { Id = "undo" },
            new MenuItemDefinition { Id = "redo" },
            new MenuItemDefinition { Id = "-----" },
            new MenuItemDefinition { Id = "cut" },
            new MenuItemDefinition { Id = "copy" },
            new MenuItemDefinition { Id = "paste" }
        };

        var viewSubItems = new[]
        {
            new MenuItemDefinition { Id = "zoomIn" },
            new MenuItemDefinition { Id = "zoomOut" },
            new MenuItemDefinition { Id = "-----" },
            new MenuItemDefinition { Id = "fullscreen" }
        };

        // Top-level entries carry their child items in `SubItems`. Their own commands are the menu
        // commands added next.
        var toolbarWithSubmenusItems = new List<MenuItemDefinition>
        {
            new() { Id = "file", SubItems = fileSubItems },
            new() { Id = "edit", SubItems = editSubItems },
            new() { Id = "view", SubItems = viewSubItems }
        };

        // Added to the same dictionary instance rather than a new one, so the submenu and mixed
        // toolbars below can resolve "file", "edit" and "view".
        commands["file"] = new FileMenuCommand();
        commands["edit"] = new EditMenuCommand();
        commands["view"] = new ViewMenuCommand();

        // Shares both `commands` and the sub-item arrays with the other objects built here.
        _toolbarMenuDataWithSubmenus = new MenuData
        {
            MenuItems = toolbarWithSubmenusItems,
            Commands = commands
        };

        // Mixed toolbar with both regular buttons and menu buttons
        var mixedToolbarItems = new List<MenuItemDefinition>
        {
            new() { Id = "new" },
            new() { Id = "open" },
            new() { Id = "save" },
            new() { Id = "-----" },
            new() { Id = "edit", SubItems = editSubItems },  // Menu button
            new() { Id = "-----" },
            new() { Id = "find" },
            new() { Id = "view", SubItems = viewSubItems }   // Menu button
        };

        // Places "edit" and "view" next to plain buttons, so one toolbar holds both ordinary
        // buttons and buttons that open submenus.
        _toolbarMenuDataMixed = new MenuData
        {
            MenuItems = mixedToolbarItems,
            Commands = commands
        };
    }

    /// <summary>
    /// Builds the JSON-driven toolbar. The order matters: the icon provider comes first, then the
    /// interaction manager, then the command manager, which is initialized before it is asked for
    /// menu data.
    /// </summary>
    private void InitializeResourceToolbarMenuData()
    {
        // One instance is handed to both `DemoServiceProvider` and `DemoCommandManager`, so
        // anything resolving `IconProvider` through either path gets this object.
        _demoIconProvider = new IconProvider();
        // If the injected provider is null, `EmptyServiceProvider` takes its place and answers
        // null for every type except `IconProvider`.
        var demoServiceProvider = new DemoServiceProvider(
            ServiceProvider ?? new EmptyServiceProvider(),
            _demoIconProvider);

        _demoInteractionManager = new DemoInteractionManager(
            Localizer,
            JSRuntime,
            VenusSession,
            NavigationManager,
            demoServiceProvider,
            VenusJS,
            CommandStatusHub);

        _demoCommandManager = new DemoCommandManager(_demoIconProvider);
        // Must run before `BuildToolbarMenuData`. It loads the resource and registers and
        // initializes the JSON command classes.
        _demoCommandManager.Initialize();

        // The interaction manager passed here is the one the resource commands receive through
        // their `DemoInteractionManager` constructor parameter.
        _toolbarMenuDataFromResource = _demoCommandManager.BuildToolbarMenuData(_demoInteractionManager);
    }

    /// <summary>
    /// The only path back from any command to the page. For example, `SaveCommand` passes "Save",
    /// and a click at 14:05:09 on the local clock sets the text to "Save executed at 14:05:09".
    /// </summary>
    private void ExecuteCommand(string commandName)
    {
        _lastAction = $"{commandName} executed at {DateTime.Now:HH:mm:ss}";
        // Forces a re-render so the "Last action" line picks up the new text.
        StateHasChanged();
    }

    // Simple demo command classes
    private class SimpleDemoCommand : CommandBase
    {
        /// <summary>
        /// Each thread has its own copy, so `SetDemoInstance` only affects commands constructed
        /// later on the same thread.
        /// </summary>
        [ThreadStatic]
        private static MenuToolbarDemo? _demoInstance;
        /// <summary>
        /// Instance field initializers run before the constructor body and the base constructor
        /// call. This captures whatever page is in the slot at construction time, and later changes
        /// to the slot do not affect existing commands.
        /// </summary>
        private readonly MenuToolbarDemo? _owner = _demoInstance;
        private readonly string _commandName;
        private readonly string _title;
        private readonly string _icon;

        /// <summary>
        /// Passes null as the base constructor argument, so these commands get no interaction
        /// manager, unlike the resource commands.
        /// </summary>
        public SimpleDemoCommand(string commandName, string title, string icon) : base(null)
        {
            _commandName = commandName;
            _title = title;
            _icon = icon;
        }

        public static void SetDemoInstance(MenuToolbarDemo instance)
        {
            _demoInstance = instance;
        }

        /// <summary>
        /// The null-conditional makes a click a silent no-op when no page was in the slot at
        /// construction.
        /// </summary>
        protected override void Execute() => _owner?.ExecuteCommand(_commandName);
        public override string Title() => _title;
        public override string FAIcon() => _icon;
        /// <summary>
        /// Always executable, so the toolbars never show these commands as disabled on that basis.
        /// </summary>
        public override bool CanExecute() => true;
    }

    // Demo commands
    private class NewCommand : SimpleDemoCommand
    {
        /// <summary>
        /// Each subclass registers its id in `Ids` from a static constructor. That runs once per
        /// type before the first instance is created, so the mapping exists by the time
        /// `InitializeDemoCommands` returns.
        /// </summary>
        static NewCommand() => Ids[typeof(NewCommand)] = "new";
        /// <summary>
        /// The arguments are name, title and icon, in that order. The name feeds the status text;
        /// the title and icon are returned by `Title` and `FAIcon`.
        /// </summary>
        public NewCommand() : base("New", "New", "file-plus") { }
    }

    private class OpenCommand : SimpleDemoCommand
    {
        static OpenCommand() => Ids[typeof(OpenCommand)] = "open";
        public OpenCommand() : base("Open", "Open", "folder-open") { }
    }

    private class SaveCommand : SimpleDemoCommand
    {
        static SaveCommand() => Ids[typeof(SaveCommand)] = "save";
        public SaveCommand() : base("Save", "Save", "floppy-disk") { }
    }

    private class SaveAsCommand : SimpleDemoCommand
    {
        static SaveAsCommand() => Ids[typeof(SaveAsCommand)] = "saveAs";
        /// <summary>
        /// The name and title can differ: the status text reads "Save As executed at …" while the
        /// title shows "Save As...". Both Save commands share the "floppy-disk" icon.
        /// </summary>
        public SaveAsCommand() : base("Save As", "Save As...", "floppy-disk") { }
    }

    private class UndoCommand : SimpleDemoCommand
    {
        static UndoCommand() => Ids[typeof(UndoCommand)] = "undo";
        public UndoCommand() : base("Undo", "Undo", "rotate-left") { }
    }

    private class RedoCommand : SimpleDemoCommand
    {
        static RedoCommand() => Ids[typeof(RedoCommand)] = "redo";
        public RedoCommand() : base("Redo", "Redo", "rotate-right") { }
    }

    private class CutCommand : SimpleDemoCommand
    {
        static CutCommand() => Ids[typeof(CutCommand)] = "cut";
        public CutCommand() : base("Cut", "Cut", "scissors") { }

        // This command is intentionally hidden to demo IsVisible functionality
        public override bool IsVisible() => false;
    }

    private class CopyCommand : SimpleDemoCommand
    {
        static CopyCommand() => Ids[typeof(CopyCommand)] = "copy";
        public CopyCommand() : base("Copy", "Copy", "copy") { }
    }

    private class PasteCommand : SimpleDemoCommand
    {
        static PasteCommand() => Ids[typeof(PasteCommand)] = "paste";
        public PasteCommand() : base("Paste", "Paste", "paste") { }
    }

    private class FindCommand : SimpleDemoCommand
    {
        static FindCommand() => Ids[typeof(FindCommand)] = "find";
        public FindCommand() : base("Find", "Find", "magnifying-glass") { }
    }

    private class ReplaceCommand : SimpleDemoCommand
    {
        static ReplaceCommand() => Ids[typeof(ReplaceCommand)] = "replace";
        public ReplaceCommand() : base("Replace", "Replace", "right-left") { }
    }

    // Commands for submenu toolbar
    private class FileMenuCommand : SimpleDemoCommand
    {
        static FileMenuCommand() => Ids[typeof(FileMenuCommand)] = "file";
        /// <summary>
        /// The command name is empty because `Execute` is overridden, so `ExecuteCommand` is never
        /// reached with it.
        /// </summary>
        public FileMenuCommand() : base("", "File", "folder") { }
        protected override void Execute() { } // Menu commands don't execute
    }

    private class EditMenuCommand : SimpleDemoCommand
    {
        static EditMenuCommand() => Ids[typeof(EditMenuCommand)] = "edit";
        public EditMenuCommand() : base("", "Edit", "pen-to-square") { }
        protected override void Execute() { } // Menu commands don't execute
    }

    private class ViewMenuCommand : SimpleDemoCommand
    {
        static ViewMenuCommand() => Ids[typeof(ViewMenuCommand)] = "view";
        public ViewMenuCommand() : base("", "View", "eye") { }
        protected override void Execute() { } // Menu commands don't execute
    }

    private class ZoomInCommand : SimpleDemoCommand
    {
        static ZoomInCommand() => Ids[typeof(ZoomInCommand)] = "zoomIn";
        public ZoomInCommand() : base("Zoom In", "Zoom In", "magnifying-glass-plus") { }
    }

    private class ZoomOutCommand : SimpleDemoCommand
    {
        static ZoomOutCommand() => Ids[typeof(ZoomOutCommand)] = "zoomOut";
        public ZoomOutCommand() : base("Zoom Out", "Zoom Out", "magnifying-glass-minus") { }
    }

    private class FullscreenCommand : SimpleDemoCommand
    {
        static FullscreenCommand() => Ids[typeof(FullscreenCommand)] = "fullscreen";
        public FullscreenCommand() : base("Fullscreen", "Fullscreen", "expand") { }
    }

    /// <summary>
    /// Adds nothing to `InteractionManager`. It exists to give `VenusCommandManagerBase` and the
    /// resource command constructors a concrete type argument.
    /// </summary>
    private class DemoInteractionManager : InteractionManager
    {
        public DemoInteractionManager(
            ILocalizer localizer,
            IJSRuntime jsRuntime,
            VenusSession venusSession,
            Microsoft.AspNetCore.Components.NavigationManager navigationManager,
            IServiceProvider serviceProvider,
            VenusJS venusJs,
            CommandStatusHub commandStatusHub)
            : base(localizer, jsRuntime, venusSession, navigationManager, serviceProvider, venusJs, commandStatusHub)
        {
        }
    }

    /// <summary>
    /// Loads commands and menu layout from the embedded resource instead of building them in code
    /// like the rest of this page.
    /// </summary>
    private class DemoCommandManager : VenusCommandManagerBase<DemoInteractionManager>
    {
        public DemoCommandManager(IconProvider iconProvider) : base(iconProvider)
        {
        }

        public void Initialize()
        {
            // The resource is looked up in the assembly that defines this page, the same assembly
            // that holds `DemoToolbarResourceName`.
            var assembly = typeof(MenuToolbarDemo).Assembly;
            LoadMenuConfigurationFromResource(assembly, DemoToolbarResourceName);
            // Passes `typeof(DemoResourceCommand)`, which lives in this page's assembly along with
            // the `Json*` command classes.
            RegisterCommandAssemblies(typeof(DemoResourceCommand));
            InitializeAllCommands();
        }

        public MenuData BuildToolbarMenuData(DemoInteractionManager interactionManager)
        {
            // "DemoJsonToolbar" is a name looked up in the configuration loaded by `Initialize`,
            // so it must match a name defined in the JSON resource.
            return BuildMenuData("DemoJsonToolbar", interactionManager);
        }
    }

    /// <summary>
    /// Base for commands created by `DemoCommandManager`. It keeps its own thread-static page slot,
    /// captures it at construction, and reports a fixed status message instead of a command name.
    /// </summary>
    private abstract class DemoResourceCommand : CommandBase
    {
        [ThreadStatic]
        private static MenuToolbarDemo? _demoInstance;
        private readonly MenuToolbarDemo? _owner = _demoInstance;
        private readonly string _statusMessage;
        private readonly string _title;

        /// <summary>
        /// Receives the interaction manager, which is passed on to `CommandBase`. It also takes a
        /// title for display and the status message used by `Execute`.
        /// </summary>
        protected DemoResourceCommand(DemoInteractionManager interactionManager, string title, string statusMessage)
            : base(interactionManager)
        {
            _title = title;
            _statusMessage = statusMessage;
        }

        public static void SetDemoInstance(MenuToolbarDemo instance)
        {
            _demoInstance = instance;
        }

        /// <summary>
        /// For example, `JsonSaveCommand` produces "JSON Toolbar: Save executed at …" through
        /// `ExecuteCommand`.
        /// </summary>
        protected override void Execute() => _owner?.ExecuteCommand(_statusMessage);
        public override string Title() => _title;
        public override bool CanExecute() => true;
    }

    private class JsonNewCommand : DemoResourceCommand
    {
        /// <summary>
        /// These ids are what the JSON resource refers to, and they are separate from the in-code
        /// ids such as "new" and "save".
        /// </summary>
        static JsonNewCommand() => Ids[typeof(JsonNewCommand)] = "jsonNew";
        public JsonNewCommand(DemoInteractionManager interactionManager)
            : base(interactionManager, "New", "JSON Toolbar: New") { }
    }

    private class JsonOpenCommand : DemoResourceCommand
    {
        static JsonOpenCommand() => Ids[typeof(JsonOpenCommand)] = "jsonOpen";
        public JsonOpenCommand(DemoInteractionManager interactionManager)
            : base(interactionManager, "Open", "JSON Toolbar: Open") { }
    }

    private class JsonSaveCommand : DemoResourceCommand
    {
        static JsonSaveCommand() => Ids[typeof(JsonSaveCommand)] = "jsonSave";
        public JsonSaveCommand(DemoInteractionManager interactionManager)
            : base(interactionManager, "Save", "JSON Toolbar: Save") { }
    }

    private class JsonCutCommand : DemoResourceCommand
    {
        static JsonCutCommand() => Ids[typeof(JsonCutCommand)] = "jsonCut";
        public JsonCutCommand(DemoInteractionManager interactionManager)
            : base(interactionManager, "Cut", "JSON Toolbar: Cut") { }
    }

    private class JsonCopyCommand : DemoResourceCommand
    {
        static JsonCopyCommand() => Ids[typeof(JsonCopyCommand)] = "jsonCopy";
        public JsonCopyCommand(DemoInteractionManager interactionManager)
            : base(interactionManager, "Copy", "JSON Toolbar: Copy") { }
    }

    private class JsonPasteCommand : DemoResourceCommand
    {
        static JsonPasteCommand() => Ids[typeof(JsonPasteCommand)] = "jsonPaste";
        public JsonPasteCommand(DemoInteractionManager interactionManager)
            : base(interactionManager, "Paste", "JSON Toolbar: Paste") { }
    }

    private class JsonPublishCommand : DemoResourceCommand
    {
        static JsonPublishCommand() => Ids[typeof(JsonPublishCommand)] = "jsonPublish";
        public JsonPublishCommand(DemoInteractionManager interactionManager)
            : base(interactionManager, "Publish", "JSON Toolbar: Publish") { }
    }

    private class JsonEditCommand : DemoResourceCommand
    {
        static JsonEditCommand() => Ids[typeof(JsonEditCommand)] = "jsonEdit";
        public JsonEditCommand(DemoInteractionManager interactionManager)
            : base(interactionManager, "Edit", "JSON Toolbar: Edit") { }
        /// <summary>
        /// Overridden to do nothing, so clicking this entry leaves the "Last action" text
        /// unchanged.
        /// </summary>
        protected override void Execute() { }
    }

    /// <summary>
    /// Wraps another service provider and answers requests for `IconProvider` itself, returning the
    /// shared demo instance. All other types are forwarded to the wrapped provider.
    /// </summary>
    private class DemoServiceProvider : IServiceProvider
    {
        private readonly IServiceProvider _inner;
        private readonly IconProvider _iconProvider;

        public DemoServiceProvider(IServiceProvider inner, IconProvider iconProvider)
        {
            _inner = inner;
            _iconProvider = iconProvider;
        }

        public object? GetService(Type serviceType)
        {
            // Checked first, so the demo's `IconProvider` takes priority over any the wrapped
            // provider would return.
            if (serviceType == typeof(IconProvider))
            {
                return _iconProvider;
            }

            // Returns null when there is no wrapped provider instead of calling through it. The
            // constructor accepts a null `inner` without checking.
            if (_inner == null)
            {
                return null;
            }

            return _inner.GetService(serviceType);
        }
    }

    /// <summary>
    /// Fallback used only when the injected `ServiceProvider` is null. It resolves nothing.
    /// </summary>
    private class EmptyServiceProvider : IServiceProvider
    {
        public object? GetService(Type serviceType) => null;
    }
}
