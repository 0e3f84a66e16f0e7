/*
 * Opens link editing for the note editor's last link tooltip, offered only for links that are not
 * mentions.
 */
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes;

public class EditLinkCommand : NotesCommandBaseFullyAsync
{
    static EditLinkCommand()
    {
        Ids[typeof(EditLinkCommand)] = "Notes.EditLink";
    }

    public EditLinkCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }
    public override async Task<bool> CanExecuteAsync()
    {
        return await IsVisibleAsync();
    }

    public override Task<bool> IsVisibleAsync()
    {
        // Because of the != true comparison, a null mention flag counts as "not a mention"; the
        // URL check alone then decides.
        return Task.FromResult(
            InteractionManager?.InteractionContext?.NoteEditControl?.LastLinkTooltipUrl != null && 
            InteractionManager?.InteractionContext?.NoteEditControl?.IsLastLinkTooltipAMention != true);
        }
        protected override Task ExecuteAsync()
        {
            // The edit is started synchronously, so a completed task is returned.
            InteractionManager?.InteractionContext?.NoteEditControl.EditLinkForLastTooltip();
            return Task.CompletedTask;
        }
}
