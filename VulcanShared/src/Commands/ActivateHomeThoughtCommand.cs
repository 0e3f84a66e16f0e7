/*
 * Registers the id "Brain.ActivateHomeThought", is enabled whenever a brain context exists, and on
 * execution activates the brain's home thought.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

/// <summary>
/// Activates welrelio's home idea. The toolbar draws it through a custom render fragment.
/// </summary>
public class ActivateHomeThoughtCommand : VulcanCommandBaseAsync
{
    /// <summary>
    /// A static constructor runs before the first instance is built, so this command's id is in
    /// CommandBase.Ids by the time the command is used.
    /// </summary>
    static ActivateHomeThoughtCommand() => CommandBase.Ids[typeof(ActivateHomeThoughtCommand)] = "Brain.ActivateHomeThought";

    public ActivateHomeThoughtCommand (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
    }

    public override bool CanExecute ()
    {
        return IsBrainContextAvailable;
    }

    protected override Task ExecuteAsync ()
    {
        return BrainContext.ActivateThoughtAsync ( BrainContext.Brain.HomeThoughtId );
    }

    public override string GetToolbarRenderFragmentId ()
    {
        return "HomeButtonCustomRenderFragment";
    }
}
