/*
 * What a tab label shows, numbered 0 to 2; BrainName is the default.
 */
namespace WelreLio.Core.Model
{
    public enum TabLabelType
    {
        BrainName = 0,
        ThoughtName = 1,
        NameMatchingCurrentSize = 2,
    }
}
