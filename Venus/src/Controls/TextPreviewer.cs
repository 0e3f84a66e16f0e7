/*
 * Shows a TextViewer with a toolbar above it and a right-click context menu around it, both built
 * from menu data whose item ids map to command objects nested in this class. Initialize copies the
 * Initial* parameters into private fields, and the commands then change those fields and call
 * StateHasChanged to re-render. OnParametersSet resets the saved baseline whenever Content changes
 * and rebuilds the menus when IsEditable flips, because the Save and Discard items are added only
 * in editable mode. Edits come back through HandleContentChanged; saving passes the edited text to
 * OnSave and makes it the new baseline, while discarding asks for confirmation and then re-creates
 * the viewer with the baseline text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus.Controls.Menu;

namespace Venus.Controls;

/// <summary>
/// Text previewer with custom menu controls for font size, word wrap, and line numbers toggle
/// Supports editable text files with save and discard functionality
/// </summary>
public class TextPreviewer : VenusComponentBase
{
    /// <summary>
    /// Used only to show the confirmation alert before changes are discarded.
    /// </summary>
    [Inject]
    private VenusSession VenusSession { get; set; }

    /// <summary>
    /// Supplies the discard dialog strings here and the menu titles through the nested commands'
    /// Localizer property.
    /// </summary>
    [Inject]
    private WelreLio.Sys.ILocalizer Localizer { get; set; }

    /// <summary>
    /// URL of the text file to display
    /// </summary>
    [Parameter]
    public string Url { get; set; }

    /// <summary>
    /// Initial font size (default: 14px)
    /// </summary>
    [Parameter]
    public int InitialFontSize { get; set; } = 14;

    /// <summary>
    /// Initial word wrap state (default: true)
    /// </summary>
    [Parameter]
    public bool InitialWordWrap { get; set; } = true;

    /// <summary>
    /// Initial line number visibility state (default: false)
    /// </summary>
    [Parameter]
    public bool InitialShowLineNumbers { get; set; }

    /// <summary>
    /// Callback invoked when line number visibility changes.
    /// </summary>
    [Parameter]
    public EventCallback<bool> OnShowLineNumbersChanged { get; set; }

    /// <summary>
    /// CSS classes for the text viewer
    /// </summary>
    [Parameter]
    public string ViewerClass { get; set; } = "w-full h-full";

    /// <summary>
    /// Inline styles for the text viewer
    /// </summary>
    [Parameter]
    public string ViewerStyle { get; set; }

    /// <summary>
    /// CSS classes applied to text content inside the viewer
    /// </summary>
    [Parameter]
    public string TextClass { get; set; } = "";

    /// <summary>
    /// Inline styles applied to text content inside the viewer
    /// </summary>
    [Parameter]
    public string TextStyle { get; set; }

    /// <summary>
    /// Use smaller toolbar buttons
    /// </summary>
    [Parameter]
    public bool UseSmallButtons { get; set; }

    /// <summary>
    /// Text content to display and edit
    /// </summary>
    [Parameter]
    public string Content { get; set; }

    /// <summary>
    /// Enable or disable text editing (shows Save and Discard buttons when true)
    /// </summary>
    [Parameter]
    public bool IsEditable { get; set; }

    /// <summary>
    /// Callback invoked when content is saved (only used when IsEditable is true)
    /// </summary>
    [Parameter]
    public EventCallback<string> OnSave { get; set; }

    /// <summary>
    /// Gets the current edited content
    /// </summary>
    public string EditedContent => _editedContent;

    /// <summary>
    /// Determines if there are unsaved changes
    /// </summary>
    private bool IsDirty => _editedContent != null && _editedContent != _originalContent;

    /// <summary>
    /// Set by the reference capture in BuildRenderTree, so it is null until the first render;
    /// OnMenuItemClickedAsync calls it with a null-conditional for that reason.
    /// </summary>
    private MenuToolbar _menuToolbar;
    /// <summary>
    /// Set by the popover's reference capture in BuildRenderTree, so it is null before the first
    /// render.
    /// </summary>
    private ContextPopover _textContextPopover;

    /// <summary>
    /// Both menu data objects get the same commands dictionary from InitializeMenus, so the toolbar
    /// and the context menu act on the same command instances.
    /// </summary>
    private MenuData _toolbarMenuData;
    private MenuData _contextMenuData;

    /// <summary>
    /// Working copies of the view settings. Initialize overwrites them with the Initial*
    /// parameters, and later changes to those parameters do not reach them.
    /// </summary>
    private int _fontSize = 14;
    private bool _wordWrap = true;
    private bool _showLineNumbers = false;
    private string _currentUrl;
    /// <summary>
    /// Null means no edit has arrived since the last Content change, and IsDirty treats null as
    /// clean.
    /// </summary>
    private string _editedContent;
    /// <summary>
    /// Baseline for the dirty check and for discard; it is set from Content and replaced by the
    /// saved text after each save.
    /// </summary>
    private string _originalContent;
    /// <summary>
    /// Text handed to the TextViewer. Typing updates only _editedContent, so this value changes
    /// only on a new Content or a confirmed discard.
    /// </summary>
    private string _displayContent;
    /// <summary>
    /// Last Content value seen, so OnParametersSet can tell a real Content change from a re-render
    /// that passes the same value.
    /// </summary>
    private string _lastSetContent;
    /// <summary>
    /// Used as the TextViewer key; incrementing it makes Blazor discard the old viewer and create a
    /// new one, which reloads _displayContent even when that text is unchanged.
    /// </summary>
    private int _textViewerKey;
    /// <summary>
    /// Bounds for the font size; each step of 2 is clamped to them, so 47 increases to 48 and 9
    /// decreases to 8.
    /// </summary>
    private const int MinFontSize = 8;
    private const int MaxFontSize = 48;

    /// <summary>
    /// Last IsEditable value seen by OnParametersSet. It starts false, so the first time IsEditable
    /// is true the menus are rebuilt with the editing items.
    /// </summary>
    private bool _wasEditable;

    /// <summary>
    /// Id of a toolbar item that has no command; GetCustomRenderFragment renders it as a label
    /// showing the current font size.
    /// </summary>
    private const string FontSizeStatusMenuItemId = "CustomRenderFragment.TextFontSize";

    /// <summary>
    /// Sets up view state from the parameters before building the menus, since the menu commands
    /// read that state for checked and enabled states.
    /// </summary>
    protected override void Initialize()
    {
        this._fontSize = this.InitialFontSize;
        this._wordWrap = this.InitialWordWrap;
        this._showLineNumbers = this.InitialShowLineNumbers;

        this.InitializeMenus();
    }

    /// <summary>
    /// Builds the component's render tree, including the toolbar menu and the text content area with its context menu.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Vertical layout: a fixed toolbar strip on top and the viewer area taking the remaining
        // height.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "flex flex-col w-full h-full");

        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "bg-vapp-surface-2 border-b border-vapp-border p-0.5");
        __builder.OpenComponent<MenuToolbar>(4);
        __builder.AddComponentParameter(5, "MenuData", this._toolbarMenuData);
        __builder.AddComponentParameter(6, "GetCustomRenderFragmentFunc", new Func<string, RenderFragment>(this.GetCustomRenderFragment));
        // This handler only closes open menus; the actions live in the command objects inside
        // MenuData.
        __builder.AddComponentParameter(7, "OnMenuItemClickedAsync", new Func<string, Task>(this.OnMenuItemClickedAsync));
        __builder.AddComponentParameter(8, "UseSmallButtons", this.UseSmallButtons);
        // Keeps a reference so OnMenuItemClickedAsync can close the toolbar's menus.
        __builder.AddComponentReferenceCapture(9, value => this._menuToolbar = (MenuToolbar)value);
        __builder.CloseComponent();
        __builder.CloseElement();

        __builder.AddMarkupContent(10, "\n\t");

        __builder.OpenElement(11, "div");
        // min-h-0 lets this flex child shrink below its content height, so the viewer fills the
        // leftover space instead of pushing the layout taller.
        __builder.AddAttribute(12, "class", "flex-grow min-h-0");
        __builder.OpenComponent<ContextPopover>(13);
        __builder.AddComponentParameter(14, "Class", "w-full h-full");
        // ChildContent is the area the popover is attached to; PopoverContent below is the menu
        // that appears over it.
        __builder.AddAttribute(15, "ChildContent", (RenderFragment)(contentBuilder =>
        {
            contentBuilder.OpenElement(16, "div");
            contentBuilder.AddAttribute(17, "class", "w-full h-full");
            contentBuilder.OpenComponent<TextViewer>(18);
            contentBuilder.AddComponentParameter(19, "Url", this.Url);
            // Passes _displayContent rather than Content or _editedContent, so a re-render caused
            // by an edit hands the viewer the same text it already had.
            contentBuilder.AddComponentParameter(20, "Content", this._displayContent);
            contentBuilder.AddComponentParameter(21, "IsEditable", this.IsEditable);
            // Routes every edit from the viewer into HandleContentChanged, which updates the dirty
            // state.
            contentBuilder.AddComponentParameter(22, "OnContentChanged", EventCallback.Factory.Create<string>(this, this.HandleContentChanged));
            contentBuilder.AddComponentParameter(23, "FontSize", this._fontSize);
            contentBuilder.AddComponentParameter(24, "WordWrap", this._wordWrap);
            contentBuilder.AddComponentParameter(25, "ShowLineNumbers", this._showLineNumbers);
            contentBuilder.AddComponentParameter(26, "Class", this.ViewerClass);
            contentBuilder.AddComponentParameter(27, "Style", this.ViewerStyle);
            contentBuilder.AddComponentParameter(28, "TextClass", this.TextClass);
            contentBuilder.AddComponentParameter(29, "TextStyle", this.TextStyle);
            // Ties the viewer's identity to _textViewerKey; ConfirmDiscard changes the key to
            // force a fresh viewer.
            contentBuilder.SetKey(this._textViewerKey);
            contentBuilder.CloseComponent();
            contentBuilder.CloseElement();
        }));
        __builder.AddAttribute(30, "PopoverContent", (RenderFragment)(popoverBuilder =>
        {
            // The context menu shares the toolbar's custom fragment provider and click handler but
            // uses its own item list.
            popoverBuilder.OpenComponent<MenuListControl>(31);
            popoverBuilder.AddComponentParameter(32, "MenuData", this._contextMenuData);
            popoverBuilder.AddComponentParameter(33, "GetCustomRenderFragmentFunc", new Func<string, RenderFragment>(this.GetCustomRenderFragment));
            popoverBuilder.AddComponentParameter(34, "OnMenuItemClickedAsync", new Func<string, Task>(this.OnMenuItemClickedAsync));
            popoverBuilder.CloseComponent();
        }));
        // Keeps a reference so OnMenuItemClickedAsync can close the popover.
        __builder.AddComponentReferenceCapture(35, value => this._textContextPopover = (ContextPopover)value);
        __builder.CloseComponent();
        __builder.CloseElement();

        __builder.CloseElement();
    }

    /// <summary>
    /// Runs on each parameter update and keeps derived state in step with Content and IsEditable.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Track the current URL
        if (this.Url != this._currentUrl)
        {
            this._currentUrl = this.Url;
        }

        // Set content when it's provided (allows updating content after component initialization)
        // Detect when Content parameter changes and update display
        if (this.Content != this._lastSetContent)
        {
            // Any change to Content, including to null, replaces the baseline and drops pending
            // edits. Example: Content "a", user types "ab", parent then passes "c": the baseline
            // becomes "c", _editedContent becomes null, and IsDirty is false.
            this._lastSetContent = this.Content;
            this._originalContent = this.Content; // Save original content for discard functionality
            this._displayContent = this.Content;
            this._editedContent = null; // Reset edited content to prevent new files from appearing dirty
        }

        // Reinitialize menus if editable state changed
        if (this.IsEditable != this._wasEditable)
        {
            this._wasEditable = this.IsEditable;
            // The toolbar item list depends on IsEditable, so the menus are rebuilt to add or
            // remove Save and Discard.
            this.InitializeMenus();
        }
    }

    /// <summary>
    /// Creates new command instances and new MenuData objects on each call, which gives the toolbar
    /// and popover new parameter values so they re-render.
    /// </summary>
    private void InitializeMenus()
    {
        // Keys come from each command's GetStaticId, so a menu item id matches its command only if
        // it was built from the same GetStaticId call.
        Dictionary<string, CommandBase> commands = new Dictionary<string, CommandBase>
        {
            [FontSizeMenuCommand.GetStaticId()] = new FontSizeMenuCommand(this),
            [IncreaseFontSizeCommand.GetStaticId()] = new IncreaseFontSizeCommand(this),
            [DecreaseFontSizeCommand.GetStaticId()] = new DecreaseFontSizeCommand(this),
            [ResetFontSizeCommand.GetStaticId()] = new ResetFontSizeCommand(this),
            [ToggleWordWrapCommand.GetStaticId()] = new ToggleWordWrapCommand(this),
            [ToggleLineNumbersCommand.GetStaticId()] = new ToggleLineNumbersCommand(this),
            [DiscardChangesCommand.GetStaticId()] = new DiscardChangesCommand(this),
            [SaveCommand.GetStaticId()] = new SaveCommand(this)
        };

        // Toolbar menu: font size stepping with a live size label, word wrap, and the editing
        // items when editable.
        this._toolbarMenuData = new MenuData
        {
            MenuItems = this.BuildToolbarMenuItems(),
            Commands = commands
        };

        // Context menu: adds reset and line numbers, which the toolbar lacks, and omits the
        // editing items.
        this._contextMenuData = new MenuData
        {
            MenuItems = this.BuildContextMenuItems(),
            Commands = commands
        };
    }

    /// <summary>
    /// The order here is the display order: decrease, size label, increase, a marker id, then word
    /// wrap.
    /// </summary>
    private List<MenuItemDefinition> BuildToolbarMenuItems()
    {
        List<MenuItemDefinition> menuItems = new List<MenuItemDefinition>
        {
        new MenuItemDefinition { Id = DecreaseFontSizeCommand.GetStaticId() },
			new MenuItemDefinition { Id = FontSizeStatusMenuItemId },
			new MenuItemDefinition { Id = IncreaseFontSizeCommand.GetStaticId() },
			new MenuItemDefinition { Id = "-----" },
			new MenuItemDefinition { Id = ToggleWordWrapCommand.GetStaticId() }
	};

        if (this.IsEditable)
        {
            // A second marker id, distinct from "-----", comes before the editing items; neither
            // marker has an entry in the commands dictionary.
            menuItems.Add(new MenuItemDefinition { Id = "*****" });
            menuItems.Add(new MenuItemDefinition { Id = DiscardChangesCommand.GetStaticId() });
            menuItems.Add(new MenuItemDefinition { Id = SaveCommand.GetStaticId() });
        }

        return menuItems;
    }

    /// <summary>
    /// Built once per InitializeMenus call; unlike the toolbar list, it does not depend on
    /// IsEditable.
    /// </summary>
    private List<MenuItemDefinition> BuildContextMenuItems()
    {
        return new List<MenuItemDefinition>
        {
        new MenuItemDefinition { Id = IncreaseFontSizeCommand.GetStaticId() },
			new MenuItemDefinition { Id = DecreaseFontSizeCommand.GetStaticId() },
			new MenuItemDefinition { Id = ResetFontSizeCommand.GetStaticId() },
			new MenuItemDefinition { Id = "-----" },
			new MenuItemDefinition { Id = ToggleWordWrapCommand.GetStaticId() },
			new MenuItemDefinition { Id = ToggleLineNumbersCommand.GetStaticId() }
	};
    }

	/// <summary>
	/// Ignores commandId and closes both menus, so after a click in either one, neither is left
	/// open.
	/// </summary>
	private Task OnMenuItemClickedAsync(string commandId)
	{
		this._menuToolbar?.HideMenus();
		this._textContextPopover?.HidePopover();
		return Task.CompletedTask;
	}

	/// <summary>
	/// Called by both menus for each item id; only the font size status id gets real content.
	/// </summary>
	private RenderFragment GetCustomRenderFragment(string id)
	{
		if (id == FontSizeStatusMenuItemId)
		{
			// The fragment reads _fontSize when it renders, not when it is created, so the label
			// tracks every change after StateHasChanged.
			return __builder2 =>
			{
				__builder2.OpenElement(36, "div");
				__builder2.AddAttribute(37, "class", "min-w-[52px] h-full px-2 flex items-center justify-center rounded bg-transparent text-vapp-text-primary text-sm select-none");
				__builder2.AddContent(38, this._fontSize + "px");
				__builder2.CloseElement();
			};
		}

		// An empty fragment for every other id.
		return builder => { };
	}

    /// <summary>
    /// Steps up by 2 and clamps at MaxFontSize; from 47 the next size would be 49, so it becomes
    /// 48.
    /// </summary>
    private void IncreaseFontSize()
    {
        int nextSize = this._fontSize + 2;
        if (nextSize > MaxFontSize)
            nextSize = MaxFontSize;

        this._fontSize = nextSize;
        this.StateHasChanged();
    }

    /// <summary>
    /// Steps down by 2 and clamps at MinFontSize; from 9 the next size would be 7, so it becomes 8.
    /// </summary>
    private void DecreaseFontSize()
    {
        int nextSize = this._fontSize - 2;
        if (nextSize < MinFontSize)
            nextSize = MinFontSize;

        this._fontSize = nextSize;
        this.StateHasChanged();
    }

    /// <summary>
    /// Returns to the current InitialFontSize value, which can differ from the value Initialize
    /// used if the parameter changed later.
    /// </summary>
    private void ResetFontSize()
    {
        this._fontSize = this.InitialFontSize;
        this.StateHasChanged();
    }

    private void ToggleWordWrap()
    {
        this._wordWrap = !this._wordWrap;
        this.StateHasChanged();
    }

    /// <summary>
    /// Flips the flag first so IsChecked already reflects it, notifies the parent if a handler is
    /// set, then re-renders.
    /// </summary>
    private async void ToggleLineNumbers()
    {
        this._showLineNumbers = !this._showLineNumbers;
        if (this.OnShowLineNumbersChanged.HasDelegate)
            await this.OnShowLineNumbersChanged.InvokeAsync(this._showLineNumbers);

        this.StateHasChanged();
    }

    /// <summary>
    /// Read by IncreaseFontSizeCommand.CanExecute to disable the item at the upper bound.
    /// </summary>
    private bool CanIncreaseFontSize()
    {
        return this._fontSize < MaxFontSize;
    }

    /// <summary>
    /// Read by DecreaseFontSizeCommand.CanExecute to disable the item at the lower bound.
    /// </summary>
    private bool CanDecreaseFontSize()
    {
        return this._fontSize > MinFontSize;
    }

    /// <summary>
    /// Handle content changes from the inline editor
    /// </summary>
    private void HandleContentChanged(string content)
    {
        // Captured before the assignment so the dirty state before and after the edit can be
        // compared.
        bool wasDirty = this.IsDirty;
        this._editedContent = content;

        // If dirty state changed, force a re-render to update Save menu item visibility
        if (this.IsDirty != wasDirty)
        {
            this.StateHasChanged();
        }
    }

    /// <summary>
    /// Save the edited content
    /// </summary>
    private async void SaveContent()
    {
        // Needs both a save handler and unsaved edits. The text is copied before the await, so the
        // baseline becomes exactly what was handed to OnSave. Example: baseline "a", edited "ab":
        // after the save the baseline is "ab" and IsDirty is false.
        if (this.OnSave.HasDelegate && this.IsDirty)
        {
            string savedContent = this._editedContent;
            await this.OnSave.InvokeAsync(savedContent);
            this._originalContent = savedContent;
            this.StateHasChanged();
        }
    }

    /// <summary>
    /// Saves dirty content without requiring the toolbar save command.
    /// </summary>
    public async Task SaveIfDirtyAsync()
    {
        // Returns at once when nothing is wired or nothing changed, without touching the
        // dispatcher.
        if (!this.OnSave.HasDelegate || !this.IsDirty)
        {
            return;
        }

        // Runs the save through the component's dispatcher, so callers outside the render context
        // can use it. Unlike SaveContent, it does not call StateHasChanged afterward.
        await this.InvokeAsync(async () =>
        {
            string savedContent = this._editedContent;
            await this.OnSave.InvokeAsync(savedContent);
            this._originalContent = savedContent;
        });
    }

	/// <summary>
	/// Discard changes and revert to original content
	/// </summary>
	private void DiscardChanges()
	{
		// The label and action arrays pair up by position: the cancel label has a null action and
		// the discard label runs ConfirmDiscard.
		this.VenusSession.DisplayAlert(
			this.Localizer["VenusTextPreviewer.DiscardChangesMessage"],
			this.Localizer["VenusTextPreviewer.DiscardChangesTitle"],
			[this.Localizer["VenusTextPreviewer.Cancel"], this.Localizer["VenusTextPreviewer.DiscardChanges"]],
			[null, this.ConfirmDiscard]
		);
	}

	/// <summary>
	/// Sets _editedContent to the baseline rather than to null, which still makes IsDirty false
	/// because the two are equal. The key change makes the viewer reload the original text.
	/// </summary>
	private Task ConfirmDiscard()
	{
		this._displayContent = this._originalContent;
		this._editedContent = this._originalContent;
		this._textViewerKey++;
		this.StateHasChanged();
		return Task.CompletedTask;
	}

    #region Base class for text previewer commands
    /// <summary>
    /// Shared base for the commands. It holds the owning previewer and resolves the title, tooltip
    /// and icon from the values passed by each subclass.
    /// </summary>
    private abstract class TextPreviewerCommand : CommandBase
    {
        private readonly TextPreviewer _previewer;
        private readonly string _localizationKey;
        private readonly string _fallbackTitle;
        private readonly string _icon;

        protected TextPreviewerCommand(TextPreviewer previewer, string localizationKey, string fallbackTitle, string icon)
            : base(null)
        {
            this._previewer = previewer;
            this._localizationKey = localizationKey;
            this._fallbackTitle = fallbackTitle;
            this._icon = icon;
        }

        protected TextPreviewer Previewer => this._previewer;

        protected WelreLio.Sys.ILocalizer Localizer => this._previewer?.Localizer;

        /// <summary>
        /// A null or blank key returns the fallback directly, which is the path
        /// DiscardChangesCommand and SaveCommand take. Otherwise the localized text is used, and
        /// the fallback applies when the localizer or its result is null.
        /// </summary>
        public override string Title()
        {
            if (string.IsNullOrWhiteSpace(this._localizationKey))
            {
                return this._fallbackTitle;
            }

            return this.Localizer?[this._localizationKey] ?? this._fallbackTitle;
        }

		/// <summary>
		/// The tooltip is the same text as the title.
		/// </summary>
		public override string ToolTip()
		{
			return this.Title();
		}

        public override string FAIcon()
        {
            return this._icon;
        }

        /// <summary>
        /// Routes the base class's execute call to each subclass's OnExecute.
        /// </summary>
        protected override void Execute()
        {
            this.OnExecute();
        }

        protected abstract void OnExecute();
	}
	#endregion

	/// <summary>
	/// Has an empty OnExecute; it supplies an id, a title and an icon.
	/// </summary>
	private class FontSizeMenuCommand : TextPreviewerCommand
	{
		static FontSizeMenuCommand()
		{
			// Registers the id in the shared table. C# runs a static constructor before the first
			// call to any static method of its class, so GetStaticId always finds the entry.
			CommandBase.Ids[typeof(FontSizeMenuCommand)] = "text.fontsize";
		}

		public static string GetStaticId()
		{
			return CommandBase.GetId(typeof(FontSizeMenuCommand));
		}

		public FontSizeMenuCommand(TextPreviewer previewer)
			: base(previewer, "VenusTextPreviewer.FontSizeLabel", "Font Size", "text-size")
		{ }

		protected override void OnExecute()
		{
		}
	}

	private class IncreaseFontSizeCommand : TextPreviewerCommand
	{
		static IncreaseFontSizeCommand()
		{
			CommandBase.Ids[typeof(IncreaseFontSizeCommand)] = "text.fontsize.increase";
		}

		public static string GetStaticId()
		{
			return CommandBase.GetId(typeof(IncreaseFontSizeCommand));
		}

		public IncreaseFontSizeCommand(TextPreviewer previewer)
			: base(previewer, "VenusTextPreviewer.IncreaseFontSize", "Increase Font Size", "plus")
		{ }

		/// <summary>
		/// Disabled once the size reaches MaxFontSize, and disabled when there is no previewer.
		/// </summary>
		public override bool CanExecute()
		{
			return this.Previewer?.CanIncreaseFontSize() ?? false;
		}

		protected override void OnExecute()
		{
			this.Previewer?.IncreaseFontSize();
		}
	}

	private class DecreaseFontSizeCommand : TextPreviewerCommand
	{
		static DecreaseFontSizeCommand()
		{
			CommandBase.Ids[typeof(DecreaseFontSizeCommand)] = "text.fontsize.decrease";
		}

		public static string GetStaticId()
		{
			return CommandBase.GetId(typeof(DecreaseFontSizeCommand));
		}

		public DecreaseFontSizeCommand(TextPreviewer previewer)
			: base(previewer, "VenusTextPreviewer.DecreaseFontSize", "Decrease Font Size", "minus")
		{ }

		/// <summary>
		/// Disabled once the size reaches MinFontSize, and disabled when there is no previewer.
		/// </summary>
		public override bool CanExecute()
		{
			return this.Previewer?.CanDecreaseFontSize() ?? false;
		}

		protected override void OnExecute()
		{
			this.Previewer?.DecreaseFontSize();
		}
	}

	private class ResetFontSizeCommand : TextPreviewerCommand
	{
		static ResetFontSizeCommand()
		{
			CommandBase.Ids[typeof(ResetFontSizeCommand)] = "text.fontsize.reset";
		}

		public static string GetStaticId()
		{
			return CommandBase.GetId(typeof(ResetFontSizeCommand));
		}

		public ResetFontSizeCommand(TextPreviewer previewer)
			: base(previewer, "VenusTextPreviewer.ResetFontSize", "Reset Font Size", "arrows-rotate")
		{ }

		protected override void OnExecute()
		{
			// Resets to InitialFontSize whatever the current size is; this command defines no
			// enable check.
			this.Previewer?.ResetFontSize();
		}
	}

	private class ToggleWordWrapCommand : TextPreviewerCommand
	{
		static ToggleWordWrapCommand()
		{
			CommandBase.Ids[typeof(ToggleWordWrapCommand)] = "text.wordwrap.toggle";
		}

		public static string GetStaticId()
		{
			return CommandBase.GetId(typeof(ToggleWordWrapCommand));
		}

		public ToggleWordWrapCommand(TextPreviewer previewer)
			: base(previewer, "VenusTextPreviewer.WordWrap", "Word Wrap", "align-left")
		{ }

		/// <summary>
		/// Nested classes can read the previewer's private fields, so the checked state always
		/// matches the live word wrap flag.
		/// </summary>
		public override bool IsChecked()
		{
			return this.Previewer?._wordWrap ?? false;
		}

		protected override void OnExecute()
		{
			this.Previewer?.ToggleWordWrap();
		}
	}

	private class ToggleLineNumbersCommand : TextPreviewerCommand
	{
		static ToggleLineNumbersCommand()
		{
			CommandBase.Ids[typeof(ToggleLineNumbersCommand)] = "text.linenumbers.toggle";
		}

		public static string GetStaticId()
		{
			return CommandBase.GetId(typeof(ToggleLineNumbersCommand));
		}

		public ToggleLineNumbersCommand(TextPreviewer previewer)
			: base(previewer, "VenusTextPreviewer.LineNumbers", "Line Numbers", "list-ol")
		{ }

		public override bool IsChecked()
		{
			// Reflects the live line number flag that ToggleLineNumbers flips.
			return this.Previewer?._showLineNumbers ?? false;
		}

		protected override void OnExecute()
		{
			this.Previewer?.ToggleLineNumbers();
		}
	}

	private class DiscardChangesCommand : TextPreviewerCommand
	{
		static DiscardChangesCommand()
		{
			CommandBase.Ids[typeof(DiscardChangesCommand)] = "text.discard";
		}

		public static string GetStaticId()
		{
			return CommandBase.GetId(typeof(DiscardChangesCommand));
		}

		public DiscardChangesCommand(TextPreviewer previewer)
			: base(previewer, null, "Discard Changes", "rotate-left")
		{ }

		/// <summary>
		/// Enabled only while the edited text differs from the baseline.
		/// </summary>
		public override bool CanExecute()
		{
			return this.Previewer?.IsDirty ?? false;
		}

		protected override void OnExecute()
		{
			this.Previewer?.DiscardChanges();
		}
	}

	private class SaveCommand : TextPreviewerCommand
	{
		static SaveCommand()
		{
			CommandBase.Ids[typeof(SaveCommand)] = "text.save";
		}

		public static string GetStaticId()
		{
			return CommandBase.GetId(typeof(SaveCommand));
		}

		public SaveCommand(TextPreviewer previewer)
			: base(previewer, null, "Save", "floppy-disk")
		{ }

		/// <summary>
		/// Enabled only while there are unsaved edits, matching the condition SaveContent checks
		/// again.
		/// </summary>
		public override bool CanExecute()
		{
			return this.Previewer?.IsDirty ?? false;
		}

		protected override void OnExecute()
		{
			// SaveContent is async void, so this returns before OnSave has finished.
			this.Previewer?.SaveContent();
		}
	}
}
