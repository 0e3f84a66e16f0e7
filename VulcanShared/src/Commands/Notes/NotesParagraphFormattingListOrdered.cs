/*
 * Registers Notes.ParagraphFormatting.ListOrdered. All behavior comes unchanged from
 * NotesFormattingCommandBaseFullyAsync; this type supplies only the id.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesParagraphFormattingListOrdered : NotesFormattingCommandBaseFullyAsync
	{
		static NotesParagraphFormattingListOrdered()
		{
			CommandBase.Ids[typeof(NotesParagraphFormattingListOrdered)] = "Notes.ParagraphFormatting.ListOrdered";
		}

		public NotesParagraphFormattingListOrdered(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
