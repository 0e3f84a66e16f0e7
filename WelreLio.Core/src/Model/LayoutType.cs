/*
 * Unknown is -1 and the others run 1 to 4, so default value 0 matches no member.
 */
namespace WelreLio.Core.Model
{
    public enum LayoutType
    {
        Unknown = -1,
        CenterPlex = 1,
        Pin = 2,
        PastThoughtList = 3,
        Selected = 4
    }
}
