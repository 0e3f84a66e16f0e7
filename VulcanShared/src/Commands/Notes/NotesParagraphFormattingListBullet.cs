/*
 * Registers Notes.ParagraphFormatting.ListBullet. Its only contribution is this id; all behavior
 * is inherited from NotesFormattingCommandBaseFullyAsync.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesParagraphFormattingListBullet : NotesFormattingCommandBaseFullyAsync
	{
		static NotesParagraphFormattingListBullet()
		{
			CommandBase.Ids[typeof(NotesParagraphFormattingListBullet)] = "Notes.ParagraphFormatting.ListBullet";
		}

		public NotesParagraphFormattingListBullet(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
