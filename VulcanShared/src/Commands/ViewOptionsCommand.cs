/*
 * A menu section registered under the id "Attachment.ViewOptions", with no behavior beyond what
 * its base class supplies.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class ViewOptionsCommand : MenuSectionCommandBase
{
    public ViewOptionsCommand (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
    }

    static ViewOptionsCommand() => CommandBase.Ids[typeof(ViewOptionsCommand)] = "Attachment.ViewOptions";
}
