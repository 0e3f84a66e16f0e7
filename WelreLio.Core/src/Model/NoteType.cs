/*
 * Format of a note's text: two rich forms that differ in paragraph gaps, plain text, or Markdown.
 * Undefined 0 is the default.
 */
using System.Reflection;

namespace WelreLio.Core.Model
{
	public enum NoteType
	{
		[Obfuscation(Exclude=true)]
		Undefined = 0,
		
		[Obfuscation(Exclude=true)]
		RichNoteWithNoParagraphGaps = 1,
		
		[Obfuscation(Exclude=true)]
		RichNoteWithParagraphGaps = 2,
		
		[Obfuscation(Exclude=true)]
		PlainText = 3,
		
		[Obfuscation(Exclude=true)]
		MarkdownText = 4
	}
}
