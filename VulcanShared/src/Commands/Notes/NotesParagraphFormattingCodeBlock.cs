/*
 * Registers Notes.ParagraphFormatting.CodeBlock. All behavior comes from
 * NotesFormattingCommandBaseFullyAsync, so this type only supplies the id.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesParagraphFormattingCodeBlock : NotesFormattingCommandBaseFullyAsync
	{
		static NotesParagraphFormattingCodeBlock()
		{
			CommandBase.Ids[typeof(NotesParagraphFormattingCodeBlock)] = "Notes.ParagraphFormatting.CodeBlock";
		}

		public NotesParagraphFormattingCodeBlock(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
