/*
 * Registers Notes.ExtractChildThought with no overrides. It is shown only with a note edit control
 * and runs through the editor's command dispatch.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesExtractChildThoughtCommand : NotesCommandBaseFullyAsync
	{
		static NotesExtractChildThoughtCommand()
		{
			CommandBase.Ids[typeof(NotesExtractChildThoughtCommand)] = "Notes.ExtractChildThought";
		}

		public NotesExtractChildThoughtCommand(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
