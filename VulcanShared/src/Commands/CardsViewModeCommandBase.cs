/*
 * Commands that switch the cards navigation view to one fixed CardsViewMode each. The shared base
 * shows and enables a command only when a brain context is available and the current interaction
 * context is in cards navigation. A command shows as checked when the context's mode equals its
 * own, and executing it asks the context to adopt that mode. Each subclass registers its command
 * id in a static constructor and sets ViewMode in its instance constructor.
 */
using Venus;
using VulcanShared.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public abstract class CardsViewModeCommandBase : VulcanCommandBase
{
    /// <summary>
    /// Init-only and assigned only by subclass constructors; if a subclass never sets it, it keeps
    /// the enum's default value.
    /// </summary>
    protected CardsViewMode ViewMode { get; init; }

    protected CardsViewModeCommandBase(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        if (!IsBrainContextAvailable)
            return false;
        IInteractionContext? ic = InteractionManager.InteractionContext;
        if (ic == null)
            return false;
        return ic.NavigationType == WelreLio.Core.Model.NavigationType.Cards;
    }

    public override bool CanExecute()
    {
        // Enablement follows visibility, so a hidden command can never run.
        return IsVisible();
    }

    public override bool IsChecked()
    {
        // With no interaction context the left side is null, which never equals a ViewMode, so
        // nothing shows checked.
        return InteractionManager.InteractionContext?.CardsViewMode == ViewMode;
    }

    protected override void Execute()
    {
        // With no interaction context this does nothing.
        InteractionManager.InteractionContext?.SetCardsViewMode(ViewMode);
    }
}

public class CardsShowModifiedCommand : CardsViewModeCommandBase
{
    static CardsShowModifiedCommand()
    {
        // Runs once before the type is first used, adding its id to the shared Ids map keyed by
        // type.
        CommandBase.Ids[typeof(CardsShowModifiedCommand)] = "View.CardsShowModified";
    }

    public CardsShowModifiedCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
        ViewMode = CardsViewMode.Modified;
    }
}

public class CardsShowAccessedCommand : CardsViewModeCommandBase
{
    static CardsShowAccessedCommand()
    {
        CommandBase.Ids[typeof(CardsShowAccessedCommand)] = "View.CardsShowAccessed";
    }

    public CardsShowAccessedCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
        ViewMode = CardsViewMode.Accessed;
    }
}

public class CardsShowCreatedCommand : CardsViewModeCommandBase
{
    static CardsShowCreatedCommand()
    {
        CommandBase.Ids[typeof(CardsShowCreatedCommand)] = "View.CardsShowCreated";
    }

    public CardsShowCreatedCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
        ViewMode = CardsViewMode.Created;
    }
}

public class CardsShowSelectionCommand : CardsViewModeCommandBase
{
    static CardsShowSelectionCommand()
    {
        CommandBase.Ids[typeof(CardsShowSelectionCommand)] = "View.CardsShowSelection";
    }

    public CardsShowSelectionCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
        ViewMode = CardsViewMode.Selection;
    }
}
