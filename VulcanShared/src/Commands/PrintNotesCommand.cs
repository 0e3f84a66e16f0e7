/*
 * Opens the print dialog for the selected thoughts or, with no selection, for the active thought,
 * on Deku or Vulcan desktop only. Notes are saved through BrainPageLocator first when that service
 * is registered, and then the dialog receives the list of ids.
 */
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Core.Model;
using VulcanShared.Control;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class PrintNotesCommand(VulcanInteractionManager interactionManager) : VulcanCommandBaseAsync(interactionManager)
{
    static PrintNotesCommand()
    {
        Ids[typeof(PrintNotesCommand)] = "Select.Print";
    }

    public override bool IsVisible()
    {
        if (!IsDekuDesktop && !IsVulcanDesktop)
        {
            return false;
        }

        if (HasSelectedThoughts)
        {
            return true;
        }

        if (BrainContext?.ActiveThought is null)
        {
            return false;
        }

        var activeThoughtId = BrainContext?.ActiveThought?.Id;
        // An active thought whose id is Guid.Empty does not count as printable.
        return activeThoughtId != Guid.Empty;
    }

    public override bool CanExecute()
    {
        return IsVisible();
    }

    protected override async Task ExecuteAsync()
    {
        List<Guid> thoughtIds;
        // Selection takes precedence: with two selected thoughts, the active thought is ignored
        // and both selected ids are printed.
        if (InteractionManager.SelectedThoughts.Count > 0)
        {
            thoughtIds = [.. InteractionManager.SelectedThoughts.Select(t => t.Id)];
        }
        else if (BrainContext?.ActiveThought is not null && BrainContext?.ActiveThought?.Id != Guid.Empty)
        {
            thoughtIds = [BrainContext.ActiveThought.Id];
        }
        else
        {
            return;
        }

        var brainPageLocator = InteractionManager.ServiceProvider.GetService<BrainPageLocator>();
        if (brainPageLocator is not null)
        {
            await brainPageLocator.SaveAllNotesAsync();
        }

        await InteractionManager.ActiveBrainDialogs.ShowPrintDialog(thoughtIds);
    }
}
