/*
 * Resolves each link's displayed label, colour, thickness and direction from its own values,
 * filling any unset one from the link it inherits from.
 */
namespace WelreLio.Core.Model.Transient;

public class LinkTypeTree : ItemTree<Link>
{
    public static bool DebugShowPositions;

    protected override void ApplyInheritance(Link type, Link link)
    {
        link.CachedLabel = link.Name;
        link.CachedColor = link.Color;
        link.CachedThickness = link.Thickness;
        link.CachedDir = link.Direction;

        // An empty label, a null colour and -1 for thickness or direction count as unset. They are
        // filled from the type's cached values, so the type must already be resolved.
        if (type != null)
        {
            if (string.IsNullOrEmpty(link.CachedLabel))
            {
                link.CachedLabel = type.CachedLabel;
            }
            if (link.CachedColor == null)
            {
                link.CachedColor = type.CachedColor;
            }
            if (link.CachedThickness == -1)
            {
                link.CachedThickness = type.CachedThickness;
            }
            if (link.CachedDir == -1)
            {
                link.CachedDir = type.CachedDir;
            }
        }

        if (DebugShowPositions)
        {
            link.CachedLabel = link.PositionAToB.ToString("F7") + " | " + link.PositionBToA.ToString("F7");
        }
    }
}
