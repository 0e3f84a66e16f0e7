/*
 * Parses the menus-and-icons configuration JSON into a MenusAndIconsInfo and writes a sample file
 * of that shape. The stream overload reads the whole stream as text and passes it to the string
 * overload, which does the parsing.
 */
using System.Text.Json;

namespace Venus;

public static class MenuAndIconInfoSerializer
{
    public static MenusAndIconsInfo ReadMenusAndIconsConfigFile(Stream stream)
    {
        return ReadMenusAndIconsConfigFile(new StreamReader(stream).ReadToEnd());
    }
    
    public static MenusAndIconsInfo ReadMenusAndIconsConfigFile(string json)
    {
        // Trailing commas and JSON comments are tolerated so hand-edited files parse. The template
        // writer uses default options, so its output has neither.
        var options = new JsonSerializerOptions
        {
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip
        };

        return JsonSerializer.Deserialize<MenusAndIconsInfo>(json, options);
    }
    
    public static async Task CreateTemplateFileAsync(string path)
    {
        MenusAndIconsInfo menusInfo = default;

        var menus = new List<MenuDefinition>();
        var items = new List<MenuItemDefinition>();

        var menu = new MenuDefinition
        {
            MenuPrefixId = "menuId"
        };

        var item = new MenuItemDefinition
        {
            Id = "comId",
        };

        // This entry is an item, but its SubItems make it a nested menu holding comId2 and comId3.
        var menu2 = new MenuItemDefinition
        {
            Id = "menuComId"
        };
        
        items.Add(item);
        
        var items2 = new List<MenuItemDefinition>();
        var item2 = new MenuItemDefinition
        {
            Id = "comId2",
        };
        var item3 = new MenuItemDefinition
        {
            Id = "comId3",
        };
        items2.Add(item2);
        items2.Add(item3);
        menu2.SubItems = items2.ToArray();
        
        items.Add(menu2);
        
        // Only comId and comId2 get icons, so the sample also shows entries without one.
        var icons = new List<IconDefinition>();
        icons.Add(new IconDefinition { Id = "comId", Icon = "test"});
        icons.Add(new IconDefinition { Id = "comId2", Icon = "test2" });

        menu.Items = items.ToArray();
        menus.Add(menu);

        menusInfo.Menus = menus.ToArray();
        menusInfo.Icons = icons.ToArray();

        var json = JsonSerializer.Serialize(menusInfo);

        await File.WriteAllTextAsync(path, json);
    }
}
