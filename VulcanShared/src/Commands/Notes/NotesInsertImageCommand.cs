/*
 * Registers Notes.InsertImage and otherwise relies fully on the base notes command, which gates on
 * the edit control and forwards execution.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesInsertImageCommand : NotesCommandBaseFullyAsync
	{
		static NotesInsertImageCommand()
		{
			CommandBase.Ids[typeof(NotesInsertImageCommand)] = "Notes.InsertImage";
		}

		public NotesInsertImageCommand(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
