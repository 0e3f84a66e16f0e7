using VulcanShared.Pages;

namespace VulcanShared.Commands;

/// <summary>
/// Base class for menu section commands. These are for menubar / popup menu section only, not used in search panel or keyboard shortcuts.
/// </summary>
public abstract class MenuSectionCommandBase : VulcanCommandBase
{
    public MenuSectionCommandBase(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    /// <summary>
    /// Menu sections are containers, so they are kept out of key bindings and the search panel.
    /// </summary>
    public override bool IsKeyboardBindable => false;
    public override bool IsSearchable => false;

    /// <summary>
    /// Empty override: subclasses that only group menu entries have nothing to run.
    /// </summary>
    protected override void Execute()
    {
    }
}
