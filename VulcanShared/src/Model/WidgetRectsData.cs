/*
 * Holds a widget's id, class name and integer position and size, with strings defaulting to empty.
 */
namespace VulcanShared.Model;

public class WidgetRectsData
{
    public string Id { get; set; } = "";
    public string ClassName { get; set; } = "";
    public int Left { get; set; }
    public int Top { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}
