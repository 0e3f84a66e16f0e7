using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class AddAttachmentMenuCommand : MenuSectionCommandBase
{
    static AddAttachmentMenuCommand()
    {
        CommandBase.Ids[typeof(AddAttachmentMenuCommand)] = "Attachment.AddAttachmentMenu";
    }

    public AddAttachmentMenuCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    /// <summary>
    /// The submenu is enabled only when welrelio is writable and an action item is selected.
    /// </summary>
    public override bool CanExecute()
    {
        return CanWrite && IsActionItemAvailable;
    }
}
