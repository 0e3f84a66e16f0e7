namespace Keza
{
	/// <summary>
	/// Eliminates the protocol of having different paste options at the time of paste,
	/// because we won't know how a person is going to paste from small rich text on the
	/// clipboard up to rich pages on the clipboard (when pasting onto a page item for
	/// instance), and choosing an option becomes impossible. The RichText field of the
	/// Clipboard instance becomes the common denominator for what the TextEdit code can use.
	/// </summary>
	public enum CopyType
	{
		/// <summary>
		/// Selects the format that is written to the clipboard on copy.
		/// </summary>
		Undefined = 0,
		MultipleFormats = 1, // Formatted Text, Rich Text, HTML, Plain Text, Markdown
		PlainText = 2, // unformatted text without links that don't show or use the link short name
		MarkdownText = 3, // using brain:// protocol with friendly names
		HtmlOnly = 4,
		HtmlSourceText = 5,
	}
}
