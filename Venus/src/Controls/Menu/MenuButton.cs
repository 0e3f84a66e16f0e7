/*
 * Renders a MenuControl whose button slot holds a CompactButton and whose menu slot holds a
 * MenuListControl, passing this component's parameters through. During rendering it captures a
 * reference to the MenuControl, and HideMenu closes the menu through that reference. Clicks
 * reported back by the list close the menu when HideMenuOnClick is set.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Venus.Controls.Menu;

public class MenuButton : ComponentBase
{
    [Parameter] public List<MenuItem> MenuItems { get; set; }
    [Parameter] public MenuData MenuData { get; set; }

    [Parameter] public bool DisableMenu { get; set; } = false;

    [Parameter] public string FAIcon { get; set; }

    [Parameter] public string Label { get; set; }

    [Parameter] public bool FullWidth { get; set; }

    [Parameter] public bool DisableDropdownIndicator { get; set; } = false;

    [Parameter] public bool ShowOutline { get; set; } = true;
    [Parameter] public bool ShowLabel { get; set; } = true;

    [Parameter] public string HideLabelAtSize { get; set; } = "sm";

    [Parameter] public string DropdownDirection { get; set; } = "down";

    [Parameter] public bool LeftAlign { get; set; }
    [Parameter] public bool HideMenuOnClick { get; set; } = true;

    /// <summary>
    /// Assigned by the reference capture in BuildRenderTree, so it holds a value only after this
    /// component has rendered; HideMenu depends on it.
    /// </summary>
    private MenuControl _menuControl;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals, including those inside the two fragments, so
        // Blazor's diffing can match frames from one render to the next.
        builder.OpenComponent<MenuControl>(0);
        builder.AddComponentParameter(1, nameof(MenuControl.DisableMenu), DisableMenu);
        builder.AddAttribute(2, "ButtonFragment", (RenderFragment)(buttonBuilder =>
        {
            buttonBuilder.OpenComponent<CompactButton>(3);
            buttonBuilder.AddComponentParameter(4, "FAIcon", FAIcon);
            buttonBuilder.AddComponentParameter(5, "Label", Label);
            buttonBuilder.AddComponentParameter(6, "IsMenuButton", true);
            buttonBuilder.AddComponentParameter(7, "ShowOutline", ShowOutline);
            buttonBuilder.AddComponentParameter(8, "ShowLabel", ShowLabel);
            buttonBuilder.AddComponentParameter(9, "HideLabelAtSize", HideLabelAtSize);
            // The flag is inverted here, so the default of false for DisableDropdownIndicator
            // shows the indicator.
            buttonBuilder.AddComponentParameter(10, "ShowDropdownIndicator", !DisableDropdownIndicator);
            buttonBuilder.AddComponentParameter(11, "DropdownDirection", DropdownDirection);
            buttonBuilder.AddComponentParameter(12, "FullWidth", FullWidth);
            buttonBuilder.AddComponentParameter(13, "LeftAlign", LeftAlign);
            buttonBuilder.CloseComponent();
        }));
        builder.AddAttribute(14, "MenuFragment", (RenderFragment)(menuBuilder =>
        {
            menuBuilder.OpenComponent<MenuListControl>(15);
            menuBuilder.AddComponentParameter(16, "MenuItems", MenuItems);
            menuBuilder.AddComponentParameter(17, "MenuData", MenuData);
            // Wraps the handler as a Func<string, Task>, so the list can report the clicked item's
            // id back to this component.
            menuBuilder.AddComponentParameter(18, "OnMenuItemClickedAsync", new System.Func<string, Task>(HandleMenuItemClickedAsync));
            menuBuilder.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(19, value => _menuControl = (MenuControl)value);
        builder.CloseComponent();
    }

    public void HideMenu()
    {
        _menuControl.HideMenu();
    }

    /// <summary>
    /// Ignores the item id and only closes the menu when HideMenuOnClick is true, which is the
    /// default. It returns an already completed task.
    /// </summary>
    Task HandleMenuItemClickedAsync(string menuItemId)
    {
        if (HideMenuOnClick)
        {
            HideMenu();
        }

        return Task.CompletedTask;
    }
}
