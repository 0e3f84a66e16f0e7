/*
 * Declares one sheet of a Keza view: it holds a Document, reaches its hosting IKezaWrapperView,
 * and draws itself onto an SKCanvas for a dirty rectangle. Many members repeat IKezaOrganizer
 * signatures for pointer input, cursor movement, formatting, search and undo, some with small
 * differences in return type or parameters. Placement within the view is described by
 * YOffsetFromView, Scale and TotalHeight. IKezaWrapperView.AddKezaCanvasView takes an IKezaSheet,
 * which is how a sheet gets a canvas view.
 */
using Keza.Model;
using SkiaSharp;
using System;
using Ixlerio.Model;

namespace Keza.View
{
  public interface IKezaSheet
  {
    public Document Document { get; }
    public IKezaWrapperView KezaWrapperView { get; }
    public void SetWidth(int width);

    /// <summary>
    /// applyMarginsToRect and the widow/orphan flags shape layout. reachedEndOfDocument is a
    /// nullable bool, so it can also come back with neither true nor false. transparentBackground
    /// defaults to false.
    /// </summary>
    public float Draw(SKCanvas canvas, SKRect dirtyRect, bool applyMarginsToRect,
      bool widowAndOrphanProtection, bool orphanHeaderProtection,
      out Nullable<bool> reachedEndOfDocument, bool transparentBackground = false);

    public int ZoomLevel { get; set; }
    public bool UseFixedWidthFont { get; set; }
    public int NormalRowHeight { get; }

    public void OnPointerDown(float x, float y, int clickCount, int buttonNumber, 
      bool isShift, bool isControl, bool isAlt, bool isCmd, bool interactiveControlsOnly, SKPoint pointerLocation, out bool didActionResult);

    public void OnPointerUp(float x, float y);
    public void OnPointerMoved(float x, float y, 
      bool isShift, bool isControl, bool isAlt, bool isCmd, bool isScroll);

    public CursorState CursorState { get; }
    public void MoveCursor(MoveCursorCommand command, bool extendSelection, bool triggerScroll);
    public void MoveCursor(TextPosition position, bool extendSelection, bool triggerScroll);
    public SKRect GetCursorRectFromTextPosition(TextPosition position);
    public void HighlightCursorLocation();
    public SKRect GetCharacterRect(TextPosition position);
    public void SetCursorState(CursorState cursorState, bool shouldAnimate);
    /// <summary>
    /// Takes x and y separately and requires validatePosition, unlike the organizer's SKPoint form
    /// with a default.
    /// </summary>
    public TextPosition GetTextPositionFromPoint(float x, float y, bool validatePosition);

    public SKColor GetBackgroundColorAtPosition(TextPosition pos);
    public SKColor GetColorAtPosition(TextPosition pos);
    public string GetFontFamilyAtPosition(TextPosition pos);
    public float GetTextEmSizeAtPosition(TextPosition pos);

    /// <summary>
    /// Returns a TextPosition and an extra ignoreParagraphTypeChange out flag, unlike the
    /// organizer's void version.
    /// </summary>
    public TextPosition InsertTextReplacingSelection(string text, out bool extraActionsTaken, out bool ignoreParagraphTypeChange, bool isAutomation = false);
    public void InsertTextReplacingRange(string text, TextPosition start, TextPosition end, out bool extraActionsTaken, bool ignoreBounds = false);

    public void ApplyFormattingToSelection(ToggleFormatFlagType toggleFormatFlagType);
    public void ApplyColorToSelection(SKColor color);
    public void ApplyFontFamilyToSelection(string fontFamily);
    public void ApplyFontSizeToSelection(string fontSize);
    public void ApplyBackgroundColorToSelection(SKColor color);

    public void RemoveColorFromSelection();
    public void RemoveBackgroundColorFromSelection();
    public void RemoveFontFamilyFromSelection();
    public void RemoveFontSizeFromSelection();

    public void RemoveFormattingFromSelection();
    public void DeleteNextToCursor(bool leftward, bool deleteWord, bool isCut = false);
    public void TabKeyPressed(bool leftward);

    public void Paste(string text, bool plainTextOnly);
    public void CancelRequested();
    public void PerformUndo();
    public void PerformRedo();

    public float TotalHeight { get; }
    /// <summary>
    /// A settable timestamp kept beside TotalHeight for a height change that is still pending.
    /// </summary>
    public DateTime PendingDocumentHeightChangedDateTime { get; set; }
    public void MaybeScrollBasedOnCursorLocation();
    public void TryCenterSelectionInView(float height);
    /// <summary>
    /// YOffsetFromView and Scale are both settable here, while the organizer's Scale is read-only.
    /// </summary>
    public float YOffsetFromView { get; set; }
    public float Scale { get; set; }

    public void Search(string targetString, bool searchTags, bool caseSensitive, bool wholeWordsOnly);
    public void SearchWithRegEx(string regExString, bool searchTags, bool caseSensitive);
    public void SelectSearch(SearchDirection searchDirection);
    public void ClearSearch();
    public int SearchResultCount { get; }
    public bool IsSearchActive { get; }

    /// <summary>
    /// Takes the state to test explicitly, as IKezaOrganizer.AreTableCellsSelected does.
    /// </summary>
    public bool AreTableCellsSelected(CursorState cursorState);

    public bool IsDraggingSelection { get; }

    public void SetDragFeedback(TextPosition showCursorAt, TextRange highlightRange);



  }
}
