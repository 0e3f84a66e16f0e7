/*
 * When an outline's collapse button shows; Minimally is 0 and the default.
 */
namespace WelreLio.Core.Model
{
    public enum OutlineCollapseButtonVisibility
    {
        Minimally,
        OnHoverOfText,
        Always,
        Never
    }
}
