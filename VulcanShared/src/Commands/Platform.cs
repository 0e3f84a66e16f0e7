/*
 * Operating systems with fixed values; Unknown is zero, the default.
 */
namespace VulcanShared.Commands;

public enum Platform : int
{
    Unknown = 0,
    Windows = 1,
    MacOs = 2,
}
