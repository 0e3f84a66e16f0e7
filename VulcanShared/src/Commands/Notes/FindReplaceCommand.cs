/*
 * Toggles the notes editor's find-and-replace bar through a script call, whenever a note edit
 * control exists.
 */
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes;

public class FindReplaceCommand : NotesCommandBaseFullyAsync
{
    static FindReplaceCommand()
    {
        Ids[typeof(FindReplaceCommand)] = "Notes.FindReplace";
    }

    public FindReplaceCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override Task<bool> IsVisibleAsync()
    {
        return Task.FromResult(InteractionManager?.InteractionContext?.NoteEditControl != null);
    }

    public override Task<bool> CanExecuteAsync()
    {
        // Uses the same condition as visibility.
        return Task.FromResult(InteractionManager?.InteractionContext?.NoteEditControl != null);
    }

    protected override async Task ExecuteAsync()
    {
        // The editor's instance id selects which script-side editor receives the
        // "toggleFindReplaceBar" call.
        string editorId = InteractionManager.InteractionContext!.NoteEditControl.NotesEditor!.InstanceId!;
        await InteractionManager.VenusJS.VenusEditorInvokeVoidAsync(editorId, "toggleFindReplaceBar");
    }
}
