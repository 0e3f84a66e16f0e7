/*
 * Menu section entry whose title is formatted with the active thought's name, enabled only while
 * thoughts are selected. As a MenuSectionCommandBase, it has an empty Execute and is neither
 * keyboard bindable nor searchable.
 */
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands;

public class LinkUnlinkCommand : MenuSectionCommandBase
{
    static LinkUnlinkCommand()
    {
        CommandBase.Ids[typeof(LinkUnlinkCommand)] = "Select.LinkUnlink";
    }

    public override string Title()
    {
        if (BrainContext?.ActiveThought is null)
        {
            return Localizer[LocalizationId, 0];
        }
        return string.Format(Localizer[LocalizationId, 0], BrainContext.ActiveThought.Name);
    }

    public LinkUnlinkCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool CanExecute() => HasSelectedThoughts;
}
