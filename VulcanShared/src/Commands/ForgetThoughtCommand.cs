/*
 * Forgets the action thought and is the counterpart of the delete command in the menu. It shows
 * only while alternate commands are off, and the toolbar check and CanExecute drop that test.
 */
using System.Threading.Tasks;
using WelreLio.Core.Model;
using Venus.CommandManager;

namespace VulcanShared.Commands;

[ModifierUpdate]
public class ForgetThoughtCommand : VulcanCommandBaseAsync
{
    static ForgetThoughtCommand()
    {
        Ids[typeof(ForgetThoughtCommand)] = "Thought.ForgetThought";
    }

    public ForgetThoughtCommand(Pages.VulcanInteractionManager interactionManager) : base(interactionManager) { }

    public override bool IsVisible() => IsThoughtAvailable && BrainContext.CanForgetThought(Thought) && !ShowAlternateCommands;
    public override bool IsVisibleForToolbar() => IsBrainContextAvailable && IsThoughtAvailable && BrainContext.CanForgetThought(Thought);
    public override bool CanExecute() => IsActionThoughtWriteable && BrainContext.CanForgetThought(Thought);

    /// <summary>
    /// The collection expression passes a one-item list holding the thought's id.
    /// </summary>
    protected override Task ExecuteAsync() => BrainContext.ForgetThoughtsAsync([Thought.Id]);
}
