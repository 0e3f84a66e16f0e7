/*
 * Moves the action thought relative to the active thought by changing the relation of the link
 * between them to Parent, Child or Jump. Each subclass fixes Relation in its constructor.
 * IsVisibleAsync loads the link and its direction, and hides the command when there is no link or
 * when the link's relation, read in its direction, rules the move out. CanExecuteAsync adds a
 * writeable check on top.
 */
using System.Threading.Tasks;
using VulcanShared.Pages;
using WelreLio.Core.Model;

namespace VulcanShared.Commands;

public abstract class MoveThoughtToCommandBaseFullyAsync : VulcanCommandBaseFullyAsync
{
    protected LinkRelation Relation { get; init; }

    protected MoveThoughtToCommandBaseFullyAsync(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    public override async Task<bool> IsVisibleAsync()
    {
        if (!IsBrainContextAvailable || !IsThoughtAvailable || BrainContext.ActiveThought is null)
        {
            return false;
        }
        
        var (link, isForward) = await BrainContext.GetLinkBetweenThoughtsAsync(BrainContext.ActiveThought.Id, Thought.Id);
        // The active thought itself (or one not linked to it) has no link to move.
        if (link == null)
            return false;

        // Parent is ruled out by a forward Child link or a backward Parent link, and Child by a
        // forward Parent link or a backward Child link. Jump is ruled out by a Jump link in either
        // direction. For example, a forward Child link hides MoveToParent but leaves MoveToChild
        // visible.
        switch (Relation)
        {
            case LinkRelation.Parent:
                return Thought.Kind == ThoughtKind.Normal && 
                       (isForward ? link.Relation != LinkRelation.Child : link.Relation != LinkRelation.Parent);
            case LinkRelation.Child:
                return Thought.Kind == ThoughtKind.Normal &&
                       (isForward ? link.Relation != LinkRelation.Parent : link.Relation != LinkRelation.Child);
            case LinkRelation.Jump:
                return Thought.Kind == ThoughtKind.Normal && link.Relation != LinkRelation.Jump;
            // Any Relation other than the three the subclasses set hides the command.
            default:
                return false;
        }
    }
    
    public override async Task<bool> CanExecuteAsync() => await IsVisibleAsync() && IsActionThoughtWriteable;
    /// <summary>
    /// The null-forgiving ActiveThought relies on the null check in IsVisibleAsync, which
    /// CanExecuteAsync runs.
    /// </summary>
    protected override Task ExecuteAsync() => BrainContext.CreateOrModifyLinksAsync
        (
            [BrainContext.ActiveThought!.Id],
            Thought.Id,
            Relation
        );
}

public class MoveToParentCommand : MoveThoughtToCommandBaseFullyAsync
{
    static MoveToParentCommand()
    {
        Ids[typeof(MoveToParentCommand)] = "Thought.MoveToParent";
    }
    
    public MoveToParentCommand(VulcanInteractionManager interactionManager) : base(interactionManager) => Relation = LinkRelation.Parent;
}

public class MoveToChildCommand : MoveThoughtToCommandBaseFullyAsync
{
    static MoveToChildCommand()
    {
        Ids[typeof(MoveToChildCommand)] = "Thought.MoveToChild";
    }
    
    public MoveToChildCommand(VulcanInteractionManager interactionManager) : base(interactionManager) => Relation = LinkRelation.Child;
}

public class MoveToJumpCommand : MoveThoughtToCommandBaseFullyAsync
{
    static MoveToJumpCommand()
    {
        Ids[typeof(MoveToJumpCommand)] = "Thought.MoveToJump";
    }
    
    public MoveToJumpCommand(VulcanInteractionManager interactionManager) : base(interactionManager) => Relation = LinkRelation.Jump;
}
