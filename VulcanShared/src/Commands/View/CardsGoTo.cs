/*
 * Defines two commands that move the cards view, one to the active thought and one to today. Both
 * are visible only with a brain context and an interaction context in Cards navigation. Execution
 * calls the context's CardsView and does nothing if no CardsView exists.
 */
using System;
using System.Threading.Tasks;
using WelreLio.Core.Model;
using VulcanShared.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands.View;

public class CardsGoToActiveThoughtCommand : VulcanCommandBaseAsync
{
    static CardsGoToActiveThoughtCommand()
    {
        Venus.CommandBase.Ids[typeof(CardsGoToActiveThoughtCommand)] = "View.CardsGoToActiveThought";
    }

    public CardsGoToActiveThoughtCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    public override bool IsVisible()
    {
        // The check order avoids touching InteractionContext when no brain is available.
        if (!IsBrainContextAvailable) return false;
        IInteractionContext? ic = InteractionManager.InteractionContext;
        if (ic == null) return false;
        return ic.NavigationType == NavigationType.Cards;
    }

    /// <summary>
    /// Runnable wherever it is visible, unlike the "today" command, which also checks the view
    /// mode.
    /// </summary>
    public override bool CanExecute() => IsVisible();

    protected override async Task ExecuteAsync()
    {
        // Null-checked again here because the context or its CardsView may be gone by the time the
        // command runs.
        if (InteractionManager.InteractionContext?.CardsView != null)
            await InteractionManager.InteractionContext.CardsView.GoToActiveThoughtAsync();
    }
}

public class CardsGoToTodayCommand : VulcanCommandBaseAsync
{
    static CardsGoToTodayCommand()
    {
        Venus.CommandBase.Ids[typeof(CardsGoToTodayCommand)] = "View.CardsGoToToday";
    }

    public CardsGoToTodayCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    public override bool IsVisible()
    {
        if (!IsBrainContextAvailable) return false;
        IInteractionContext? ic = InteractionManager.InteractionContext;
        if (ic == null) return false;
        return ic.NavigationType == NavigationType.Cards;
    }

    public override bool CanExecute()
    {
        if (!IsVisible()) return false;
        // Blocked while cards are in Selection mode; any other mode, or a null context, passes
        // this test.
        return InteractionManager.InteractionContext?.CardsViewMode != CardsViewMode.Selection;
    }

    protected override async Task ExecuteAsync()
    {
        if (InteractionManager.InteractionContext?.CardsView != null)
            await InteractionManager.InteractionContext.CardsView.GoToTodayAsync();
    }
}
