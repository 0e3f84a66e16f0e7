/*
 * Registers Notes.InsertHorizontalRule without overrides. It appears only while a note edit
 * control exists and executes by forwarding its Id to the editor.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesInsertHorizontalRuleCommand : NotesCommandBaseFullyAsync
	{
		static NotesInsertHorizontalRuleCommand()
		{
			CommandBase.Ids[typeof(NotesInsertHorizontalRuleCommand)] = "Notes.InsertHorizontalRule";
		}

		public NotesInsertHorizontalRuleCommand(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
