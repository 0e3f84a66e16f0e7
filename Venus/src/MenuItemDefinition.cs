namespace Venus;

/// <summary>
/// One entry of a menu definition. The id names a command, another menu, or a separator ("-----").
/// </summary>
public class MenuItemDefinition
{
    public string Id { get; set; }
    /// <summary>
    /// Null leaves the toolbar-wide setting in force.
    /// </summary>
    public bool? ShowLabel { get; set; }
    public MenuItemDefinition[] SubItems { get; set; }
}

public class MenuDefinition
{
    public string MenuPrefixId { get; set; }
    public MenuItemDefinition[] Items { get; set; }
}

public class IconDefinition
{
    public string Id { get; set; }
    public string Icon { get; set; }
}

/// <summary>
/// The menus and icons configuration file.
/// </summary>
public struct MenusAndIconsInfo
{
    public MenuDefinition[] Menus { get; set; }
    public IconDefinition[] Icons { get; set; }
}
