using Newtonsoft.Json;
using Venus;

namespace VulcanShared.Model;

/// <summary>
/// A user's version of one toolbar: its items in order, and the default items the user removed
/// (so that new default buttons can still be merged in later).
/// </summary>
public class CustomMenuDefinition
{
    public string MenuPrefixId { get; set; } = string.Empty;

    public List<CustomMenuItemDefinition> Items { get; set; } = [];

    public List<string> RemovedItems { get; set; } = [];

    public MenuDefinition ToMenuDefinition() => new()
    {
        MenuPrefixId = MenuPrefixId,
        Items = Items.Select(i => i.ToMenuItemDefinition()).ToArray()
    };
}

/// <summary>
/// The user's toolbar customizations, stored as JSON in the meta brain; a toolbar without an
/// entry shows its default items.
/// </summary>
public class CustomToolbarConfig
{
    public List<CustomMenuDefinition> Menus { get; set; } = [];

    public bool IsToolbarCustomized(string menuPrefixId) => GetMenuDefinition(menuPrefixId) != null;

    public CustomMenuDefinition? GetMenuDefinition(string menuPrefixId) => Menus.FirstOrDefault(m => m.MenuPrefixId == menuPrefixId);

    /// <summary>Replaces the toolbar's entry, or adds it.</summary>
    public void SetMenuDefinition(CustomMenuDefinition menuDefinition)
    {
        RemoveMenuDefinition(menuDefinition.MenuPrefixId);
        Menus.Add(menuDefinition);
    }

    public void RemoveMenuDefinition(string menuPrefixId) => Menus.RemoveAll(m => m.MenuPrefixId == menuPrefixId);

    public string ToJson() => JsonConvert.SerializeObject(this, Formatting.Indented);

    public static CustomToolbarConfig FromStream(Stream stream)
    {
        using var reader = new StreamReader(stream);
        return JsonConvert.DeserializeObject<CustomToolbarConfig>(reader.ReadToEnd()) ?? new CustomToolbarConfig();
    }
}
