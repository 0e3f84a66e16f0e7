/*
 * Registers the Notes.Undo command id; everything else this command does comes from
 * NotesCommandBaseFullyAsync.
 */
using WelreLio.Core;
using WelreLio.Core.Model;
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes;

public class NotesUndoCommand : NotesCommandBaseFullyAsync
{
    static NotesUndoCommand()
    {
        CommandBase.Ids[typeof(NotesUndoCommand)] = "Notes.Undo";
    }

    public NotesUndoCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }
}
