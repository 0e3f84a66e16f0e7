/*
 * Search input modes; Toolbar is the zero default.
 */
namespace VulcanShared.Model;

public enum SearchInputMode
{
    Toolbar,
    Drawer,
    ThoughtSelector,
    BrainBox,
}
