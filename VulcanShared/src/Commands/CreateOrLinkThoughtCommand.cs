/*
 * Puts the interaction context into linking mode from the current thought, with one command per
 * link relation and one that starts with no source thought. The abstract base requires an
 * available thought in a writeable brain to run, and shows the commands only for items from the
 * open brain. Each subclass's Execute returns quietly when there is no interaction context.
 * Otherwise it starts linking without awaiting and passes the task through EnableExceptionLogging.
 */
using VulcanShared.Pages;
using System;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus.CommandManager;

namespace VulcanShared.Commands;

public abstract class CreateOrLinkThoughtCommand : VulcanCommandBase
{
    /// <summary>
    /// The abstract base registers an id of its own, besides the ids its subclasses register.
    /// </summary>
    static CreateOrLinkThoughtCommand()
    {
        Ids[typeof(CreateOrLinkThoughtCommand)] = "Thought.CreateOrLinkThought";
    }

    public override bool CanExecute() => IsThoughtAvailable && IsBrainWriteable;
    public override bool IsVisible() => IsActionItemFromOpenBrain;
    public CreateOrLinkThoughtCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }
}

public class CreateOrLinkJumpCommand : CreateOrLinkThoughtCommand
{
    static CreateOrLinkJumpCommand()
    {
        Ids[typeof(CreateOrLinkJumpCommand)] = "Thought.CreateOrLinkJump";
    }
    
    public CreateOrLinkJumpCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    protected override void Execute()
    {
        var interactionContext = InteractionManager.InteractionContext;
        if (interactionContext == null) return;

        // Only the relation passed here differs between the jump, child and parent commands.
        interactionContext.StartLinkingAsync(Thought.Id, LinkRelation.Jump).EnableExceptionLogging();
    }
}

public class CreateOrLinkChildCommand : CreateOrLinkThoughtCommand
{
    static CreateOrLinkChildCommand()
    {
        Ids[typeof(CreateOrLinkChildCommand)] = "Thought.CreateOrLinkChild";
    }
    
    public CreateOrLinkChildCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }
    
    protected override void Execute()
    {
        var interactionContext = InteractionManager.InteractionContext;
        if (interactionContext == null) return;

        interactionContext.StartLinkingAsync(Thought.Id, LinkRelation.Child).EnableExceptionLogging();
    }
}

public class CreateOrLinkParentCommand : CreateOrLinkThoughtCommand
{
    static CreateOrLinkParentCommand()
    {
        Ids[typeof(CreateOrLinkParentCommand)] = "Thought.CreateOrLinkParent";
    }
    
    public CreateOrLinkParentCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }
    
    protected override void Execute()
    {
        var interactionContext = InteractionManager.InteractionContext;
        if (interactionContext == null) return;

        interactionContext.StartLinkingAsync(Thought.Id, LinkRelation.Parent).EnableExceptionLogging();
    }
}


public class CreateOrActivateOrphanCommand : CreateOrLinkThoughtCommand
{
    static CreateOrActivateOrphanCommand()
    {
        Ids[typeof(CreateOrActivateOrphanCommand)] = "Thought.CreateOrActivateOrphan";
    }
    
    public CreateOrActivateOrphanCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    /// <summary>
    /// Overrides the base rules so that no thought needs to be available, only a writeable brain.
    /// This lets the command work with nothing selected.
    /// </summary>
    public override bool CanExecute() => IsBrainWriteable;
    public override bool IsVisible() => IsBrainWriteable;

    protected override void Execute()
    {
        var interactionContext = InteractionManager.InteractionContext;
        if (interactionContext == null) return;

        // Passes Guid.Empty in place of a thought id and LinkRelation.NoValue in place of a
        // relation, since this command has no thought to link from.
        interactionContext.StartLinkingAsync(Guid.Empty, LinkRelation.NoValue).EnableExceptionLogging();
    }
}
