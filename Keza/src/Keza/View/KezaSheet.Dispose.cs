/*
 * Part of the KezaSheet class: it inserts markdown links, tears down the sheet's event and timer
 * hookups, and forwards cursor-rectangle and hit-test queries to the sheetGeometry object. Dispose
 * unhooks the sheet's handlers from the wrapper view's animation timers, the spell checker, the
 * text recognizer and the document's cache, change and position events, then hands its view info
 * cache back to the shared cache manager. The four static arrays group MoveCursorCommand values by
 * the direction they move the cursor.
 */
using System;
using System.Collections.Concurrent;
using CSharpMath;
using CSharpMath.SkiaSharp;
using DiffPlex.Chunkers;
using HtmlAgilityPack;
using Keza.Core;
using Keza.Model;
using SkiaSharp;
using Svg.Skia;
using WelreLio.SkiaCommon;
using WelreLio.Sys.Logging;
using Ixlerio.Model;

namespace Keza.View
{
	public partial class KezaSheet : IKezaSheet, IDisposable
	{
		private static readonly ILogger logger = LogManager.GetLogger("Keza.View.KezaSheet");

		/// <summary>
		/// Replaces the text from start to end with a markdown link built from the arguments. For
		/// example, name "Docs" and address "a.md" produce "[Docs](a.md)". Name and address are
		/// inserted verbatim, and nothing happens when CanInsertLinkAt rejects the range.
		/// </summary>
		public void InsertLinkAt(TextPosition start, TextPosition end, string name, string address)
		{
			if (!CanInsertLinkAt(start, end))
				return;

			string markdown = $"[{name}]({address})";
			InsertTextReplacingRange(markdown, start, end, out _, false);
		}

		#region Static members

		/// <summary>
		/// Leftward group: besides character, word and sentence steps it holds the jumps to the
		/// start of the document or line and to the previous table cell.
		/// </summary>
		private static readonly MoveCursorCommand [] leftwardMoveCursorCommands = new [] {
			MoveCursorCommand.LeftCharacter, MoveCursorCommand.LeftWord, MoveCursorCommand.LeftSentence,
			MoveCursorCommand.StartOfDocument, MoveCursorCommand.StartOfLine, MoveCursorCommand.PreviousTableCell
		};

		private static readonly MoveCursorCommand [] rightwardMoveCursorCommands = new [] {
			MoveCursorCommand.RightCharacter, MoveCursorCommand.RightWord, MoveCursorCommand.RightSentence,
			MoveCursorCommand.EndOfDocument, MoveCursorCommand.EndOfLine, MoveCursorCommand.NextTableCell
		};

		/// <summary>
		/// Vertical groups hold only line, paragraph and page steps; there are no document or
		/// table-cell jumps here.
		/// </summary>
		private static readonly MoveCursorCommand [] upwardMoveCursorCommands = new [] {
			MoveCursorCommand.UpLine, MoveCursorCommand.UpParagraph, MoveCursorCommand.UpPage
		};

		private static readonly MoveCursorCommand [] downwardMoveCursorCommands = new [] {
			MoveCursorCommand.DownLine, MoveCursorCommand.DownParagraph, MoveCursorCommand.DownPage
		};

		#endregion

		#region Private support classes

		/// <summary>
		/// Pairs a cursor state captured at construction with a modification flag that starts
		/// false. Only the flag can be changed from outside the class.
		/// </summary>
		private class CursorChangeInfo
		{
			internal CursorState SavedCursorState {get; private set;}
			internal bool WasTextModified {get; set;}

			internal CursorChangeInfo(CursorState startingState)
			{
				this.SavedCursorState = startingState;
				this.WasTextModified = false;
			}
		}

		#endregion

		#region IDisposable Support

		/// <summary>
		/// The same TextModifiedHandler is removed from all three cache update events, so after
		/// this no line change, removal or insertion reaches the sheet. The view info cache is
		/// released together with this sheet as its owner.
		/// </summary>
		public void Dispose()
		{
			KezaWrapperView.RemoveAnimationHandler(OnFastAnimationTimer);
			KezaWrapperView.RemoveAnimationHandler(OnPointerScrollTimer);
			SpellChecker.RemoveSpellcheckAction(SpellcheckVisibleLines);
			TextRecognizer.RemoveRecognizeAction(RecognizeVisibleLines);

			Document.UpdateCacheLineModified -= TextModifiedHandler;
			Document.UpdateCacheLinesRemoved -= TextModifiedHandler;
			Document.UpdateCacheLinesInserted -= TextModifiedHandler;

			Document.DocumentChanged -= DocumentChangedHandler;
			Document.UpdateTextPositions -= UpdateTextPositionsHandler;
			KezaWrapperView.DocumentHeightChanged -= DocumentHeightChangedHandler;
			ViewInfoCacheManager.Instance.Release(this, ViewInfoCache);
		}

		#endregion Dispose method

		#region Cursor rectangle

		// Get a rectangle with width zero, that covers the area of the specified line and cursor offset
		// in a same manner as the SKPaint.GetTextBounds method
		public SKRect GetCursorRectFromTextPosition(TextPosition position)
		{
			 return sheetGeometry.GetCursorRectFromTextPosition(position);
		}
		#endregion

		#region Hit Test once layout has been completed - PointToPosition method

		/// <summary>
		/// Every out value comes unchanged from sheetGeometry; this sheet adds no layout logic of
		/// its own.
		/// </summary>
		public SKPoint GetPointFromTextPosition(TextPosition position,
                                                out float rowHeight,
                                                out float bottomMargin,
                                                out float heightAtPosition,
                                                out float baselineOffset,
                                                out TextLine textLine)
        {
	        return sheetGeometry.GetPointFromTextPosition(position, out rowHeight, out bottomMargin,
	                                                      out heightAtPosition, out baselineOffset, out textLine);
        }

		public SKRect GetCharacterRect(TextPosition position)
		{
			return sheetGeometry.GetCharacterRect(position);
		}

		/// <summary>
		/// validatePosition is passed through without being interpreted here.
		/// </summary>
		public TextPosition GetTextPositionFromPoint(float x, float y, bool validatePosition)
		{
			return sheetGeometry.GetTextPositionFromPoint(x, y, validatePosition);
		}
#endregion
}
}
