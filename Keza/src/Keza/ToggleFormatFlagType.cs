namespace Keza
{
	/// <summary>
	/// Determines the boundaries of the marker tags for pairs...
	/// </summary>
	public enum ToggleFormatFlagType
	{
		/// <summary>
		/// Undefined...
		/// </summary>
		Undefined = 0,

		/// <summary>
		/// _(empasized text)_ - default is italic placing literal _ markers around the empahsized text...
		/// </summary>
		Italic = 1,

		/// <summary>
		/// *(strong text)* - default is to place literal asterisks around the strong text...
		/// </summary>
		Bold = 2,

		/// <summary>
		/// __(inserted text)__ - default is to place literal underbars around the inserted text...
		/// </summary>
		Underline = 3,

		/// <summary>
		/// `(system text)` - default is to place literal back ticks around the system text...
		/// </summary>
		System = 4,

		/// <summary>
		/// # Page/Node Name, default is to place literal hash tag space markers at the start only...
		/// </summary>
		Heading = 5,

		/// <summary>
		/// (2-6)
		/// Symbols { Smart Double Quotes, Em Dash, Ellipsis, Copyright, Registered, Trademark }
		/// Checkbox { Todo (close); Done (open); and other)}
		/// HR (*, -, or _ three positions)}
		/// Linebreaks (space space (new paragraph space);  space underscore space (section space);)...
		/// </summary>
		Symbols = 6,

		/// <summary>
		/// Markdown code markers.
		/// </summary>
		Code = 7,

		/// <summary>
		/// <hr>
		/// </summary>
		HorizontalRule = 8,

		/// <summary>
		/// allow user to paste tabs or not value could be false in text editor
		/// </summary>
		Tabs = 9,

		/// <summary>
		/// :Smile:
		/// </summary>
		Emoji = 10,

		/// <summary>
		/// &#129395
		/// </summary>
		ExtendedCharacters = 11,

		/// <summary>
		/// This is set to true when the text is in the link text part of a
		/// markdown link like this: [LinkText](http://youtube.com), etc...
		/// </summary>		
		LinkText = 12,

		/// <summary>
		/// This is set to true when the text is in the web information
		/// part of a markdown link like this: [LinkText](http://youtube.com), etc...
		/// </summary>		
		Link = 13,

		/// <summary>
		/// =()=
		/// </summary>
		Strike = 14,

		/// <summary>
		/// &&()&&
		/// </summary>
		Highlight = 15,

		/// <summary>
		/// :{:()::}|
		/// </summary>
		Span = 16,

		/// <summary>
		/// :{:()::}|
		/// </summary>
		SpanStartTag = 17,

		/// <summary>
		/// :{:()::}|
		/// </summary>
		SpanEndTag = 18,

		/// <summary>
		/// ~~~~
		/// </summary>
		Subscript = 19, // Brain Notes Only

		/// <summary>
		/// ^^
		/// </summary>
		Superscript = 20, // Brain Notes Only

		/// <summary>
		/// This is set to true when the text is in the text part of a
		/// [[]] brainlink.
		/// </summary>		
		BrainLink = 21,

		/// <summary>
		/// This is set to true when the text contains a <br> tag.
		/// </summary>		
		BrTag = 22,

		/// <summary>
		/// This is set to true when the text is in a command
		/// bracket.  It is intended to be stripped out before the
		/// program finishes.
		/// </summary>		
		Command = 23,

		/// <summary>
		/// This is set to true when the text is in-bounds
		/// </summary>		
		InBounds = 24,

		/// <summary>
		/// This is set to true when the text is out-of-bounds.
		/// </summary>		
		OutOfBounds = 25,

		/// <summary>
		/// This is set to true when the text is supposed to be
		/// simulated to be recognized text by simulated handwriting.
		/// </summary>		
		SimRecogText = 26,

		/// <summary>
		/// Text shown as a placeholder until it is replaced.
		/// </summary>
		PlaceholderText = 27,

		/// <summary>
		/// This is set to true when the text is supposed to be
		/// locked to a specific drop location by the user and should
		/// not be sorted automatically.
		/// </summary>		
		DropPositionText = 28,

		/// <summary>
		/// This is set to true when the text is a math image.
		/// </summary>		
		MathImage = 29,

		/// <summary>
		/// This is set to true when the text is math LaTeX source.
		/// </summary>		
		MathSource = 30,

		/// <summary>
		/// A line break inside math source.
		/// </summary>
		MathSourceLineBreak = 31,

		/// <summary>
		/// Numbered List Support.
		/// </summary>
		NumberedListText = 32,

		/// <summary>
		/// Link text that is recognized without explicit link markup.
		/// </summary>
		ImplicitLinkText = 33,

		Image = 34,

		Attributes = 35,
	}
}
