/*
 * Kinds of report numbered 1 to 8, so the default 0 names none.
 */
namespace WelreLio.Core.Model
{
    public enum ReportType
    {
        TagsTypes = 1,
        Forgotten = 2,
        Parentless = 3,
        Orphan = 4,
        DuplicateNames = 5,
        Attachments = 6,
        Types = 7,
        Tags = 8,
    }
}
