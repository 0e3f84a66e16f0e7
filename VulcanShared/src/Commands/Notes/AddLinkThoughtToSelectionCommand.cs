/*
 * Adds the thought behind the note editor's last link tooltip to the current thought selection.
 * The thought is read live from the edit control, so visibility, title and execution each see the
 * tooltip state at the moment they run.
 */
using WelreLio.Core.Model;
using VulcanShared.Pages;
using VulcanShared.Services;
using Venus.Controls;

namespace VulcanShared.Commands.Notes;

public class AddLinkThoughtToSelectionCommand : NotesCommandBaseFullyAsync
{
    static AddLinkThoughtToSelectionCommand()
    {
        Ids[typeof(AddLinkThoughtToSelectionCommand)] = "Notes.AddLinkThoughtToSelection";
    }

    private Thought? Thought => InteractionManager?.InteractionContext?.NoteEditControl?.LastLinkTooltipThought;

    public AddLinkThoughtToSelectionCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override Task<string> TitleAsync()
    {
        return Task.FromResult(Localizer.Format("Commands.Notes.AddLinkThoughtToSelection", Thought?.CleanedUpName));
    }

    public override async Task<bool> CanExecuteAsync()
    {
        return await IsVisibleAsync();
    }

    public override Task<bool> IsVisibleAsync()
    {
        return Task.FromResult(Thought != null);
    }

    /// <summary>
    /// Together with IsKeyboardBindable, this keeps the command out of command search and key
    /// bindings.
    /// </summary>
    public override bool IsSearchable => false;

    public override bool IsKeyboardBindable => false;

    protected override async Task ExecuteAsync()
    {
        // The tooltip thought is read again because it can change between the visibility check and
        // execution.
        if (Thought == null) return;
        var selectedIds = InteractionManager.InteractionContext.GetSelectedThoughts().Select(t => t.Id).ToList();
        // The selection is written only when the thought is not already in it. Existing ids keep
        // their order and the new id is appended last.
        if (!selectedIds.Contains(Thought.Id))
        {
            selectedIds.Add(Thought.Id);
            await InteractionManager.InteractionContext.SetSelectedThoughtIdsAsync(selectedIds, true, false);
        }
    }
}
