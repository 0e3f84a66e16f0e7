/*
 * Lists the hero positions Top and Left, plus Auto.
 */
namespace Venus.Controls
{
    public enum HeroPosition
    {
        Top,
        Left,
        Auto
    }
}
