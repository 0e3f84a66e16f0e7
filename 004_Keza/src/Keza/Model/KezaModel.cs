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
	}

	/// <summary>
	/// Causes you to refresh the whole document.
	/// </summary>
	public enum EditorMode
	{
		/// <summary>
		/// A change of mode refreshes the whole document.
		/// </summary>
		Normal = 0,
		Split = 1,
		StyledMarkdown = 2,
		RawMarkdown = 3,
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
