/*
 * Opens the create-document dialog for a set of thoughts, and only when IsDeku is true. The
 * selection supplies the ids, or the active thought does when nothing is selected.
 */
using WelreLio.Core.Model;
using WelreLio.Sys;
using VulcanShared.Control;
using VulcanShared.Pages;
using Microsoft.Extensions.DependencyInjection;
using Venus;

namespace VulcanShared.Commands;

public class CreateDocumentCommand : VulcanCommandBaseAsync
{
    static CreateDocumentCommand()
    {
        CommandBase.Ids[typeof(CreateDocumentCommand)] = "Select.CreateDocument";
    }

    public CreateDocumentCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        if (!IsDeku)
            return false;

        return HasSelectedThoughts || (BrainContext?.ActiveThought is not null && BrainContext?.ActiveThought?.Id != Guid.Empty);
    }

    public override bool CanExecute() => IsVisible();

    protected override async Task ExecuteAsync()
    {
        // The selection wins. With two selected thoughts, both ids are used and the active thought
        // is ignored. With none selected, a one-element list holds the active thought's id,
        // provided that id is not Guid.Empty; otherwise the result is null.
        var thoughtIds = InteractionManager.SelectedThoughts.Count > 0
            ? InteractionManager.SelectedThoughts.Select(t => t.Id).ToList()
            : (BrainContext?.ActiveThought is not null && BrainContext?.ActiveThought?.Id != Guid.Empty
                ? new List<Guid> { BrainContext.ActiveThought.Id }
                : null);

        if (thoughtIds is null)
            return;

        var locator = InteractionManager.ServiceProvider.GetService<BrainPageLocator>();
        // When no BrainPageLocator is registered, notes are not saved first, but the dialog still
        // opens.
        if (locator != null)
            await locator.SaveAllNotesAsync();

        await InteractionManager.ActiveBrainDialogs.ShowCreateDocumentDialog(thoughtIds);
    }
}
