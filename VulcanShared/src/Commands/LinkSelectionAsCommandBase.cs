/*
 * Links every selected thought to the active thought in one CreateOrModifyLinksAsync call, using
 * the relation the subclass chooses. Running it needs a writeable brain, an active thought and at
 * least one selected thought.
 */
using WelreLio.Core.Model;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands;

public abstract class LinkSelectionAsCommandBase : VulcanCommandBaseAsync
{
    public LinkSelectionAsCommandBase(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    protected abstract LinkRelation LinkRelation { get; }

    public override string Title()
    {
        if (BrainContext?.ActiveThought is null)
        {
            return Localizer[LocalizationId, 0];
        }
        // The localized text serves as a format string, with the active thought's name as {0}.
        // With no active thought, the unformatted text is returned.
        return string.Format(Localizer[LocalizationId, 0], BrainContext.ActiveThought.Name);
    }

    public override bool CanExecute() => IsBrainWriteable && BrainContext?.ActiveThought is not null && InteractionManager.SelectedThoughts.Count > 0;

    protected override async Task ExecuteAsync()
    {
        var selectedThoughtIds = InteractionManager.SelectedThoughts
            .Select(t => t.Id)
            .ToList();

        await BrainContext.CreateOrModifyLinksAsync(
            selectedThoughtIds,
            BrainContext.ActiveThought.Id,
            LinkRelation);
    }
}
