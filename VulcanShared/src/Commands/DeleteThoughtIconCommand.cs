/*
 * Removes the action thought's icon through the interaction context, and is offered only for icons
 * whose image request is of the Smiley type.
 */
using VulcanShared.Pages;
using Venus.CommandManager;

namespace VulcanShared.Commands;

public class DeleteThoughtIconCommand : VulcanCommandBase
{
    static DeleteThoughtIconCommand()
    {
        Ids[typeof(DeleteThoughtIconCommand)] = "Thought.DeleteThoughtIcon";
    }
    
    public DeleteThoughtIconCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    public override bool IsVisible() => IsThoughtAvailable && Thought.WillHaveIcon() && Thought.IconImageRequest.RequestType == WelreLio.Core.Model.ImageRequestType.Smiley;
    /// <summary>
    /// Running requires the same icon test as visibility, plus a writeable thought.
    /// </summary>
    public override bool CanExecute() => IsVisible() && IsActionThoughtWriteable;
    
    protected override void Execute()
    {
        InteractionManager.InteractionContext.DeleteThoughtIcon();
    }
}
