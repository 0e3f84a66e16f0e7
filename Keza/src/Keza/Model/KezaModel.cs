using System;
using SkiaSharp;
using WelreLio.SkiaCommon;
using CSharpMath.Rendering;
using System.Net.Http;
using Keza;
using Keza.Core;
using CSharpMath.Rendering.FrontEnd;
using CSharpMath.SkiaSharp;
using HtmlAgilityPack;

namespace Keza.Model
{
	/// <summary>
	/// The kind of document that is open.
	/// </summary>
	public enum DocumentType
	{
		/// <summary>
		/// The values start at 1, so 0 is not a valid type.
		/// </summary>
		Text = 1,
		Markdown = 2,
		/// <summary>
		/// Markdown variants named by the exporters and the to-do list; they read and write
		/// like Markdown.
		/// </summary>
		MarkdownFull = 3,
		CommonMark = 4,
		MarkdownNotes = 5,
	}

	internal enum FormattedObjectCursorType
	{
		/// <summary>
		/// Which cursor a formatted object shows.
		/// </summary>
		NotACursor = 0,
		LeftCursor = 1,
		RightCursor = 2,
		SelectCursor = 3,
	}

	public enum LineCheckboxType
	{
		/// <summary>
		/// The type of checkbox a line holds, if any.
		/// </summary>
		NotACheckbox,
		CheckedCheckbox,
		UncheckedCheckbox,
	}

	/// <summary>
	/// Serializable, so renaming a field changes the stored data.
	/// </summary>
	[Serializable]
	public struct ImageInfo
	{
		public string Address;
		public string AltText;
	}

}
