/*
 * Declares the brains list "view as" menu section command, registering its id when the type is
 * first used.
 */
using VulcanShared.Pages;

namespace VulcanShared.Commands.UserSettings;

public class BrainsListViewAsCommand : MenuSectionCommandBase
{
    static BrainsListViewAsCommand()
    {
        Venus.CommandBase.Ids[typeof(BrainsListViewAsCommand)] = "BrainsList.ViewAs";
    }

    public BrainsListViewAsCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }
}
