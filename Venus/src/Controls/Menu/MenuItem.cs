/*
 * Describes one menu entry, which is either backed by a command object or carries its own text,
 * icon and state. When a command is present, its id, title, icon, visibility, enabled state and
 * checked state take precedence over the values stored on the item. The stored values serve items
 * without a command. The item type is fixed at construction and separates clickable entries from
 * separators, spacers, headings, labels and submenus. A click first notifies an optional callback
 * with the item's Id, then asks the command to verify and execute.
 */
using System;
using System.Collections.Generic;
using Venus.CommandManager;
using Venus.Model;

namespace Venus.Controls.Menu;

using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

/// <summary>
/// A generic menu item that triggers an action command.
/// </summary>
public class MenuItem
{
    private string FAIcon { get; }

    /// <summary>
    /// Resolves the icon through GetIcon, so a command's icon replaces the constructor's faIcon
    /// whenever a command is set.
    /// </summary>
    public string FAIconClasses => FontAwesomeHelper.GetFAIconClasses(this.GetIcon());

    private string? GetIcon() {
        if (this.Command != null) {
            return this.Command.FAIcon();
        }
        return this.FAIcon;
    }

    public MenuItemType Type { get; }

    /// <summary>
    /// Underlying command for menu items backed by a command instance.
    /// Null for non-command menu items (separator, submenu, etc.).
    /// </summary>
    public CommandBase? Command { get; }

    public string? StringContent { get; set; }

    /// <summary>
    /// Yields the command's Id when a command exists, else StringContent, which can be null despite
    /// the non-nullable return type.
    /// </summary>
    public string Id
    {
        get
        {
            if (this.Command == null)
            {
                return this.StringContent;
            }
            return this.Command.Id;
        }
    }

    public string? CommandId => this.Command?.Id;


    public string? Label
    {
        get
        {
            if (this.Command == null)
            {
                return this.StringContent;
            }

            return this.Command.Title();
        }
    }

    public string? Shortcut { get; set; }


    public RenderFragment? CustomRenderFragment { get; }

    public bool IsVisibleOverride { get; set; } = true;

    /// <summary>
    /// IsVisibleOverride only matters for items without a command; with a command, the command's
    /// IsVisible result is used regardless of the override.
    /// </summary>
    public bool IsVisible => this.Command?.IsVisible() ?? this.IsVisibleOverride;

    private bool _isEnabled = true;

    public bool IsEnabled
    {
        // Setting this has no visible effect while a command is present, because the getter asks
        // the command's CanExecute instead.
        get => this.Command?.CanExecute() ?? this._isEnabled;
        set => this._isEnabled = value;
    }


    /// <summary>
    /// Checks only the command's runtime type, not its base classes; yields false when there is no
    /// command.
    /// </summary>
    public bool HasModifierUpdateAttribute => this.Command?.GetType()
        .IsDefined(typeof(ModifierUpdateAttribute), inherit: false) == true;

    public bool IsAlternativeShowing()
    {
        return this.Command?.IsAlternativeShowing() ?? false;
    }

    private bool _isChecked = false;

    /// <summary>
    /// Same precedence as IsEnabled: the stored value is read only when no command exists.
    /// </summary>
    public bool IsChecked
    {
        get => this.Command?.IsChecked() ?? this._isChecked;
        set => this._isChecked = value;
    }


    public bool IsSubmenu => this.Type == MenuItemType.Submenu;
    public bool IsSeparator => this.Type == MenuItemType.Separator;
    public bool IsSpacer => this.Type == MenuItemType.Spacer;
    public bool IsHeading => this.Type == MenuItemType.Heading;
    public bool IsLabel => this.Type == MenuItemType.Label;
    public List<MenuItemDefinition>? SubmenuDefinition { get; set; }
    public List<MenuItem>? SubmenuItems { get; set; }

    public bool? ShowLabel { get; set; }


    public enum MenuItemType
    {
        Command,   // Regular clickable items
        Separator, // Dividers between groups
        Spacer,
        Submenu,   // Items with a child submenu
        Heading,// Not clickable, used as label
        Label
    }

    private Func<string, Task>? OnMenuItemClickedAsync { get; }

    /// <summary>
    /// The callback is awaited before the command runs, so it sees the click first; with neither
    /// callback nor command, the click does nothing.
    /// </summary>
    public async Task HandleClickAsync(MouseEventArgs e)
    {
        if (this.OnMenuItemClickedAsync != null)
            await this.OnMenuItemClickedAsync(this.Id);
        this.Command?.VerifyAndExecute();
    }

    public MenuItem(
        string? stringContent,
        string? faIcon,
        Func<string, Task> onMenuItemClickedAsync,
        RenderFragment customRenderFragment = null
    )
    {
        this.StringContent = stringContent;
        this.Type = MenuItemType.Command;
        this.FAIcon = faIcon;
        this.OnMenuItemClickedAsync = onMenuItemClickedAsync;
        this.CustomRenderFragment = customRenderFragment;
    }

    /// <summary>
    /// Only builds submenus; passing false for isSubmenu throws ArgumentException.
    /// </summary>
    public MenuItem(string? stringContent, string? faIcon, List<MenuItem>? submenuItems, bool isSubmenu)
    {
        if (!isSubmenu)
            throw new ArgumentException("Use the other constructor for non-submenu items");

        this.StringContent = stringContent;
        this.Type = MenuItemType.Submenu;
        this.FAIcon = faIcon;
        this.SubmenuItems = submenuItems;
    }

    public MenuItem(
        MenuItemType type,
        string? faIcon,
        CommandBase? command,
        Func<string, Task>? onMenuItemClickedAsync,
        RenderFragment? customRenderFragment = null)
    {
        this.Type = type;
        this.FAIcon = faIcon;
        this.Command = command;
        this.OnMenuItemClickedAsync = onMenuItemClickedAsync;
        this.CustomRenderFragment = customRenderFragment;
    }

    public MenuItem(
        string stringContent,
        string faIcon)
    {
        this.StringContent = stringContent;
        this.Type = MenuItemType.Heading;
        this.FAIcon = faIcon;
    }

    /// <summary>
    /// A new instance is created on every access, so separator items are never shared between
    /// menus.
    /// </summary>
    public static MenuItem Separator => new(MenuItemType.Separator, null, null, null);

    public static MenuItem Spacer => new(MenuItemType.Spacer, null, null, null);

    /// <summary>
    /// Creates a heading menu item, used to label a section of menu items.
    /// </summary>
    /// <param name="label">The heading text.</param>
    /// <param name="icon">Optional Font Awesome icon class.</param>
    public static MenuItem Heading(string label, string? icon = null)
    {
        return new MenuItem(label, icon);
    }

    public static MenuItem CreateLabel(string? text)
    {
        // Label items get their text through the initializer because the general constructor has
        // no text parameter.
        return new(MenuItemType.Label, null, null, null)
        {
            StringContent = text
        };
    }
}
