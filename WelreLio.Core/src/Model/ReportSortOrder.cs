/*
 * Sort keys for a report; Undefined is 0 and the default.
 */
namespace WelreLio.Core.Model
{
    public enum ReportSortOrder
    {
        Undefined,
        Name,
        ModificationDate,
        AttachmentsSize,
        CreationTimeOldestFirst
    }
}
