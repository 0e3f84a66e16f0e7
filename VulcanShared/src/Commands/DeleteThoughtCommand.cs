/*
 * Deletes the action thought outright, and shows in place of the forget command when forgetting is
 * not offered or alternate commands are on.
 */
using System;
using System.Threading.Tasks;
using WelreLio.Core.Model;
using Venus.CommandManager;

namespace VulcanShared.Commands;

[ModifierUpdate]
public class DeleteThoughtCommand : VulcanCommandBaseAsync
{
    static DeleteThoughtCommand()
    {
        Ids[typeof(DeleteThoughtCommand)] = "Thought.DeleteThought";
    }
    
    public DeleteThoughtCommand(Pages.VulcanInteractionManager interactionManager) : base(interactionManager) { }

    /// <summary>
    /// Shown in the menu when the thought is already forgotten, cannot be forgotten, or alternate
    /// commands are on. In every other case the forget command is shown instead.
    /// </summary>
    public override bool IsVisible() => IsThoughtAvailable && (Thought.IsForgotten || !BrainContext.CanForgetThought(Thought) || ShowAlternateCommands);
    public override bool IsVisibleForToolbar() => IsThoughtAvailable;
    /// <summary>
    /// Welrelio's home thought can never be deleted.
    /// </summary>
    public override bool CanExecute() => IsBrainContextAvailable && IsActionThoughtWriteable && Thought.Id != BrainContext.Brain.HomeThoughtId;
    
    protected override async Task ExecuteAsync()
    {
        await BrainContext.DeleteThoughtAsync(Thought.Id);
    }
    
    /// <summary>
    /// Counts as an alternative only while alternate commands are on and the thought has no
    /// forgotten date, which is when it replaces forget.
    /// </summary>
    public override bool IsAlternativeShowing()
    {
        if(IsThoughtAvailable && ShowAlternateCommands)
        {
            return !Thought.ForgottenDateTime.HasValue;
        }
        
        return false;
    }
}
