/*
 * Declares the Brain.MoreActions menu section. Apart from registering that id, all of its
 * behaviour comes from MenuSectionCommandBase.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class MoreActionsCommand : MenuSectionCommandBase
{
    public MoreActionsCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    static MoreActionsCommand()
    {
        Ids[typeof(MoreActionsCommand)] = "Brain.MoreActions";
    }
}
