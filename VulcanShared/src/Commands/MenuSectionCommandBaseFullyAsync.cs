using VulcanShared.Pages;

namespace VulcanShared.Commands;

/// <summary>
/// Base class for fully async menu section commands. These are for menubar / popup menu section only, not used in search panel or keyboard shortcuts.
/// </summary>
public abstract class MenuSectionCommandBaseFullyAsync : VulcanCommandBaseFullyAsync
{
    public MenuSectionCommandBaseFullyAsync(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    /// <summary>
    /// Same exclusion as the synchronous base: no key binding and no search-panel entry.
    /// </summary>
    public override bool IsKeyboardBindable => false;
    public override bool IsSearchable => false;
}
