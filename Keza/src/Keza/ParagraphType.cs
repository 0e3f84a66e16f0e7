namespace Keza
{
	// PUB ENUM...
	//
	public enum ParagraphType
	{
		// BEGIN: These are needed for Windows, but they are also the UI default values on OS X and other platforms...

		[System.Reflection.Obfuscation(Exclude = true)]
		Unknown, // This is an error condition...

		[System.Reflection.Obfuscation(Exclude = true)]
		Normal, // This is the default paragraph...

		[System.Reflection.Obfuscation(Exclude = true)]
		H1,

		[System.Reflection.Obfuscation(Exclude = true)]
		H2,
		[System.Reflection.Obfuscation(Exclude = true)]
		H3,
		[System.Reflection.Obfuscation(Exclude = true)]
		H4,
		[System.Reflection.Obfuscation(Exclude = true)]
		H5,
		[System.Reflection.Obfuscation(Exclude = true)]
		H6,

		[System.Reflection.Obfuscation(Exclude = true)]
		Code, // Monospace font for snippets and printing code...

		[System.Reflection.Obfuscation(Exclude = true)]
		HR,

		[System.Reflection.Obfuscation(Exclude = true)]
		BulletUnordered,

		[System.Reflection.Obfuscation(Exclude = true)]
		BulletTodo,
		[System.Reflection.Obfuscation(Exclude = true)]
		BulletDone,

		[System.Reflection.Obfuscation(Exclude = true)]
		BulletOrdered,

		[System.Reflection.Obfuscation(Exclude = true)]
		BulletTodoOrDone,

		[System.Reflection.Obfuscation(Exclude = true)]
		Table,

		// END: These are needed for Windows, but they are also the UI default values on OS X and other platforms...
		/// <summary>
		/// Theme font slots for text outside notes paragraphs (labels and subtitles on cards).
		/// </summary>
		[System.Reflection.Obfuscation(Exclude = true)]
		Other,
		[System.Reflection.Obfuscation(Exclude = true)]
		Subtitle,
	}
}
