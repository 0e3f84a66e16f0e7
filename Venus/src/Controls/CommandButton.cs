using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus.CommandManager;
using Venus.Controls.Menu;

namespace Venus.Controls;

/// <summary>
/// Shows one command as a CompactButton: title, icon, tooltip with shortcut, checked and enabled
/// state come from the command. With sub-items it opens a menu instead of executing. It redraws
/// when the CommandStatusHub reports a status change for its command.
/// </summary>
public class CommandButton : VenusComponentBase, ICommandStatusComponent, IDisposable
{
    [Inject] private CommandStatusHub CommandStatusHub { get; set; }

    [Parameter] public CommandBase Command { get; set; }
    [Parameter] public MenuData MenuData { get; set; }
    [Parameter] public string Shortcut { get; set; }
    [Parameter] public List<MenuItemDefinition> SubmenuDefinition { get; set; }
    [Parameter] public List<MenuItem> SubmenuItems { get; set; }
    [Parameter] public Func<string, RenderFragment> GetCustomRenderFragmentFunc { get; set; }
    [Parameter] public Func<string, Task> OnMenuItemClickedAsync { get; set; }
    [Parameter] public Action OnMenuClosed { get; set; }
    [Parameter] public bool HideMenuOnClick { get; set; } = true;
    /// <summary>
    /// Overrides the command's icon.
    /// </summary>
    [Parameter] public string FAIcon { get; set; }
    [Parameter] public bool ShowLabel { get; set; } = true;
    [Parameter] public string HideLabelAtSize { get; set; } = "";
    [Parameter] public string TextSize { get; set; } = "xs";
    [Parameter] public bool ShowOutline { get; set; } = true;
    /// <summary>
    /// In a vertical toolbar submenus open to the right.
    /// </summary>
    [Parameter] public bool VerticalParent { get; set; }
    [Parameter] public bool UseSmallButtons { get; set; }
    [Parameter] public string BgColorClasses { get; set; }
    [Parameter] public string SelectedBgColorClasses { get; set; }
    [Parameter] public string TextColorClasses { get; set; }
    [Parameter] public string DisabledTextColorClasses { get; set; }
    [Parameter] public string SelectedTextColorClasses { get; set; }
    [Parameter] public string HighlightBackgroundHoverColors { get; set; }

    private MenuControl _menuControl;
    private string _registeredCommandId;

    private bool HasSubmenu => SubmenuDefinition?.Count > 0 || SubmenuItems?.Count > 0;

    protected override void OnParametersSet()
    {
        var commandId = Command?.Id;
        if (CommandStatusHub == null || commandId == _registeredCommandId)
            return;
        if (_registeredCommandId != null)
            CommandStatusHub.UnregisterComponent(this);
        if (commandId != null)
            CommandStatusHub.RegisterComponent(commandId, this);
        _registeredCommandId = commandId;
    }

    public void CommandStatusChanged()
    {
        InvokeAsync(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Command == null || !Command.IsVisibleForToolbar())
            return;

        if (!HasSubmenu)
        {
            RenderButton(builder, false);
            return;
        }

        builder.OpenComponent<MenuControl>(0);
        builder.AddComponentParameter(1, nameof(MenuControl.DisableMenu), !Command.CanExecute());
        builder.AddComponentParameter(2, nameof(MenuControl.OnMenuClosedCallback), EventCallback.Factory.Create<bool>(this, _ => OnMenuClosed?.Invoke()));
        builder.AddAttribute(3, nameof(MenuControl.ButtonFragment), (RenderFragment)(b => RenderButton(b, true)));
        builder.AddAttribute(4, nameof(MenuControl.MenuFragment), (RenderFragment)(menuBuilder =>
        {
            menuBuilder.OpenComponent<MenuListControl>(5);
            menuBuilder.AddComponentParameter(6, "MenuItems", SubmenuItems);
            menuBuilder.AddComponentParameter(7, "MenuData", SubmenuDefinition == null ? null : new MenuData
            {
                MenuItems = SubmenuDefinition,
                Commands = MenuData?.Commands ?? new(),
                CommandShortcuts = MenuData?.CommandShortcuts
            });
            menuBuilder.AddComponentParameter(8, "GetCustomRenderFragmentFunc", GetCustomRenderFragmentFunc);
            menuBuilder.AddComponentParameter(9, "OnMenuItemClickedAsync", new Func<string, Task>(HandleMenuItemClickedAsync));
            menuBuilder.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(10, value => _menuControl = (MenuControl)value);
        builder.CloseComponent();
    }

    private void RenderButton(RenderTreeBuilder builder, bool isMenuButton)
    {
        var tooltip = Command.ToolTip();
        if (!string.IsNullOrEmpty(Shortcut))
            tooltip += " (" + Shortcut + ")";

        builder.OpenComponent<CompactButton>(20);
        builder.AddComponentParameter(21, "FAIcon", string.IsNullOrEmpty(FAIcon) ? Command.FAIcon() : FAIcon);
        builder.AddComponentParameter(22, "Label", Command.Title());
        builder.AddComponentParameter(23, "Tooltip", tooltip);
        builder.AddComponentParameter(24, "ShowLabel", ShowLabel);
        builder.AddComponentParameter(25, "HideLabelAtSize", HideLabelAtSize);
        builder.AddComponentParameter(26, "TextSize", TextSize);
        builder.AddComponentParameter(27, "ShowOutline", ShowOutline);
        builder.AddComponentParameter(28, "UseSmallButtons", UseSmallButtons);
        builder.AddComponentParameter(29, "IsSelected", Command.IsChecked());
        builder.AddComponentParameter(30, "Disabled", !Command.CanExecute());
        builder.AddComponentParameter(31, "IsMenuButton", isMenuButton);
        builder.AddComponentParameter(32, "ShowDropdownIndicator", isMenuButton);
        builder.AddComponentParameter(33, "DropdownDirection", VerticalParent ? "right" : "down");
        if (BgColorClasses != null) builder.AddComponentParameter(34, "BgColorClasses", BgColorClasses);
        if (SelectedBgColorClasses != null) builder.AddComponentParameter(35, "SelectedBgColorClasses", SelectedBgColorClasses);
        if (TextColorClasses != null) builder.AddComponentParameter(36, "TextColorClasses", TextColorClasses);
        if (DisabledTextColorClasses != null) builder.AddComponentParameter(37, "DisabledTextColorClasses", DisabledTextColorClasses);
        if (SelectedTextColorClasses != null) builder.AddComponentParameter(38, "SelectedTextColorClasses", SelectedTextColorClasses);
        if (HighlightBackgroundHoverColors != null) builder.AddComponentParameter(39, "HighlightBackgroundHoverColors", HighlightBackgroundHoverColors);
        if (!isMenuButton)
            builder.AddComponentParameter(40, "OnClickCallback", EventCallback.Factory.Create(this, ExecuteAsync));
        builder.CloseComponent();
    }

    private async Task ExecuteAsync()
    {
        if (Command.VerifyAndExecute() && OnMenuItemClickedAsync != null)
            await OnMenuItemClickedAsync(Command.Id);
    }

    private async Task HandleMenuItemClickedAsync(string menuItemId)
    {
        if (HideMenuOnClick)
            HideMenu();
        if (OnMenuItemClickedAsync != null)
            await OnMenuItemClickedAsync(menuItemId);
    }

    public Task ShowMenu() => _menuControl?.ShowMenu(new MouseEventArgs()) ?? Task.CompletedTask;

    public void HideMenu() => _menuControl?.HideMenu();

    public bool IsDisposed { get; private set; }

    public void Dispose()
    {
        IsDisposed = true;
        if (_registeredCommandId != null)
            CommandStatusHub?.UnregisterComponent(this);
    }
}
