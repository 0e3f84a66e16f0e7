/*
 * Undefined is the zero value, so an unset field holds it.
 */
namespace VulcanShared.Model.RemoteSearch;

public enum IndexingUpdateType
{
    Undefined,
    Started,
    Completed,
    Progress,
    Incomplete
}
