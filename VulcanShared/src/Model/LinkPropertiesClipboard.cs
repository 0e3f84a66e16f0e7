/*
 * Holds a link's thickness, direction and color for pasting, with -1 and null meaning that a
 * property was not captured.
 */
using WelreLio.Core.Model;

namespace VulcanShared.Model;


public class LinkPropertiesClipboard
{
    public int Thickness { get; set; } = -1;
    public int Direction { get; set; } = -1;
    public int? ColorInt { get; set; }


    public LinkPropertiesClipboard()
    {
    }

    public LinkPropertiesClipboard(Link link)
    {
        ColorInt = link.ColorInt;
        Thickness = link.Thickness;
        Direction = link.Direction;
    }

    /// <summary>
    /// True when any property differs from its unset value; an instance from the default
    /// constructor gives false.
    /// </summary>
    public bool HasProperties => ColorInt != null || Thickness != -1 || Direction != -1;
}
