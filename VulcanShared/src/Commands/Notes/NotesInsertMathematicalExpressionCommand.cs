/*
 * Registers Notes.InsertMathematicalExpression on the state-aware base. Its enablement follows the
 * editor's reported state for that id whenever one exists.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesInsertMathematicalExpressionCommand : NotesEditorStateCommandBase
	{
		static NotesInsertMathematicalExpressionCommand()
		{
			CommandBase.Ids[typeof(NotesInsertMathematicalExpressionCommand)] = "Notes.InsertMathematicalExpression";
		}

		public NotesInsertMathematicalExpressionCommand(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
