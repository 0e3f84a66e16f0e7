/*
 * A vertical direction, with Undefined as the zero default.
 */
namespace WelreLio.Client
{
    public enum Direction
    {
        Undefined,
        Up,
        Down
    }
}
