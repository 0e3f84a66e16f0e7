/*
 * Which text a search matches; Default is 0, the enum default.
 */
namespace WelreLio.Core.Model
{
    public enum SearchMode
    {
        Default = 0,
        ThoughtName = 1,
        ThoughtNameAndLabel = 2,
        AttachmentContent = 3,
    }
}
