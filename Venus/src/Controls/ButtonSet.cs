using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus.Controls.Menu;

namespace Venus.Controls;

/// <summary>
/// A row of actions: featured commands as icon buttons (show-on-hover ones only while the parent
/// "group" is hovered), and an ellipsis menu listing every command not hidden from the menu.
/// MenuOverrideFragment replaces that menu's contents.
/// </summary>
public class ButtonSet : VenusComponentBase
{
    [Parameter] public List<ButtonSetCommand> Commands { get; set; }
    [Parameter] public RenderFragment MenuOverrideFragment { get; set; }
    [Parameter] public EventCallback<bool> OnMenuToggledCallback { get; set; }
    [Parameter] public bool UseUserThemeColors { get; set; }

    private MenuControl _menuControl;

    protected override void Initialize()
    {
        Commands ??= new List<ButtonSetCommand>();
    }

    private string TextColorClasses => UseUserThemeColors
        ? "text-vusr-icon hover:text-vusr-icon-hover"
        : "text-vapp-icon hover:text-vapp-icon-hover";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var commands = Commands ?? new List<ButtonSetCommand>();
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-row items-center gap-1");
        builder.AddEventStopPropagationAttribute(2, "onclick", true);
        foreach (var command in commands.Where(c => c.IsFeatured && !c.IsSeparator))
        {
            builder.OpenComponent<CompactButton>(3);
            builder.SetKey(command);
            builder.AddComponentParameter(4, "FAIcon", command.FAIcon);
            builder.AddComponentParameter(5, "Label", command.Label);
            builder.AddComponentParameter(6, "Tooltip", string.IsNullOrEmpty(command.Description) ? command.Label : command.Description);
            builder.AddComponentParameter(7, "TextColorClasses", TextColorClasses);
            builder.AddComponentParameter(8, "Class", command.ShowOnHover ? "opacity-0 group-hover:opacity-100" : "");
            builder.AddComponentParameter(9, "OnClickCallback", EventCallback.Factory.Create(this, () => command.Action?.Invoke()));
            builder.CloseComponent();
        }

        if (MenuOverrideFragment != null || commands.Any(c => !c.HideFromMenu && !c.IsSeparator))
        {
            builder.OpenComponent<MenuControl>(10);
            builder.AddComponentParameter(11, nameof(MenuControl.OnMenuToggledCallback), OnMenuToggledCallback);
            builder.AddAttribute(12, nameof(MenuControl.ButtonFragment), (RenderFragment)(b =>
            {
                b.OpenComponent<CompactButton>(13);
                b.AddComponentParameter(14, "FAIcon", "ellipsis");
                b.AddComponentParameter(15, "IsMenuButton", true);
                b.AddComponentParameter(16, "TextColorClasses", TextColorClasses);
                b.CloseComponent();
            }));
            builder.AddAttribute(17, nameof(MenuControl.MenuFragment), MenuOverrideFragment ?? (RenderFragment)(b =>
            {
                b.OpenComponent<MenuListControl>(18);
                b.AddComponentParameter(19, "MenuItems", BuildMenuItems(commands));
                b.AddComponentParameter(20, "OnMenuItemClickedAsync", new Func<string, Task>(_ => { CloseMenus(); return Task.CompletedTask; }));
                b.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(21, value => _menuControl = (MenuControl)value);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    private static List<MenuItem> BuildMenuItems(List<ButtonSetCommand> commands)
    {
        var items = new List<MenuItem>();
        foreach (var command in commands.Where(c => !c.HideFromMenu))
        {
            if (command.IsSeparator)
            {
                items.Add(MenuItem.Separator);
                continue;
            }
            items.Add(new MenuItem(command.Label, command.FAIcon, _ =>
            {
                command.Action?.Invoke();
                return Task.CompletedTask;
            }));
        }
        return items;
    }

    public void CloseMenus()
    {
        _menuControl?.HideMenu();
    }
}
