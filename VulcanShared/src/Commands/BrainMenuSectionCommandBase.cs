using VulcanShared.Pages;

namespace VulcanShared.Commands;

/// <summary>
/// Base class for Brain-only menu section commands.
/// </summary>
public abstract class BrainMenuSectionCommandBase : MenuSectionCommandBase
{
    public BrainMenuSectionCommandBase(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    /// <summary>
    /// Hidden whenever no brain context is loaded.
    /// </summary>
    public override bool IsVisible() => IsBrainContextAvailable;
}
