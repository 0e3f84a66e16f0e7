/*
 * Cards view modes; Modified is the zero default.
 */
namespace VulcanShared.Model;

public enum CardsViewMode
{
    Modified,
    Accessed,
    Created,
    Selection
}
