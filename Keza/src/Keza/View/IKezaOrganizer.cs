/*
 * Declares the contract for the object that coordinates a Keza editing surface over a Document. It
 * exposes shared services: theme, colors, spell checking, text recognition and the formatted-line
 * helper. It raises events for cursor, focus, drag and cancel changes, and it accepts pointer
 * input, cursor moves, editing, formatting, search, outline collapse and table commands. Hosts can
 * reconfigure it through settable delegate properties such as LocateMissingFile and the Override*
 * members. Sheets report back through OnCursorStateChanged and SetNeedsDisplay, each of which
 * names the originating KezaSheet. Most queries and commands take or return TextPosition values,
 * so a result from one call can be passed straight into another.
 */
using Keza;
using Keza.Model;
using SkiaSharp;
using System;
using System.Collections.Generic;
using Ixlerio.Model;
using Ixlerio.View;

namespace Keza.View
{
  public interface IKezaOrganizer
  {
    public Document Document { get; }
    public KezaColors KezaColors { get; }
    public Theme CurrentTheme { get; }
    /// <summary>
    /// TextRecognizer and FtlHelper are settable, while the other services above are read-only, so
    /// these two can be replaced after the organizer exists.
    /// </summary>
    public TextRecognizer TextRecognizer { get; set; }
    public SpellChecker SpellChecker { get; }
    public FormattedTextLineHelper FtlHelper { get; set; }

    public event EventHandler<CursorStateChangedEventArgs> CursorStateChanged;
    public event EventHandler GotFocus;
    public event EventHandler LostFocus;
    public event EventHandler<AddedLocalImageAssetEventArgs> AddedLocalImageAsset;
    public event EventHandler<DraggedToDropPositionEventArgs> DraggedToDropPosition;
    public event EventHandler<DragStartedEventArgs> DragStarted;
    public event EventHandler CancelRequested;
    public event EventHandler PulseNoteGenConfirmToolbarRequested;

    /// <summary>
    /// Same string-to-string shape as ProcessTextBeforeCopyingToClipboard, so a host-supplied
    /// transform can be plugged in here.
    /// </summary>
    public Func<string, string> ProcessTextBeforeCopyingToClipboardCallback { get; set; }
    /// <summary>
    /// There are two separate size notifications: one for this view and one for its superview, both
    /// in integer width and height.
    /// </summary>
    public void OnResized(int width, int height);
    public void OnSuperviewResized(int width, int height);
    public Func<string, string> LocateMissingFile { get; set; }
    public DragFeedbackHandler OverrideDragFeedback { get; set; }
    /// <summary>
    /// Takes an untyped object, the same parameter type the wrapper's Dragged* queries use for
    /// native drag info, and answers with a bool.
    /// </summary>
    public Func<object, bool> OverrideCompleteDragOperation { get; set; }
    public GetLinkPreviewHandler OverrideGetLinkPreview { get; set; }
    public Action<float, float, TableControl> ShowTableContextMenu { get; set; }
    public Action<float, float, TableControl> TableButtonClicked { get; set; }
    /// <summary>
    /// Host hook that turns a raw byte buffer into an array of location strings.
    /// </summary>
    public Func<byte[], string[]> OverrideGetAttachmentsLocationFromBytes { get; set; }
    public Action<long> NotifyUserAddedImageIsTooLarge { get; set; }

    public bool IsNoteGenerationInProgress { get; set; }
    /// <summary>
    /// Kept as a flag separate from IsNoteGenerationInProgress, so "running" and "waiting for
    /// confirmation" can be set independently; PulseNoteGenConfirmToolbarRequested above and on
    /// IKezaWrapperView shares this naming.
    /// </summary>
    public bool IsNoteGenerationPendingConfirmation { get; set; }


    public bool AllowImagePaste { get; set; }
    public string ImagePrefixForStorage { get; set; }
    public bool WasScrollPositionRestored { get; set; }
    /// <summary>
    /// ZoomLevel is an int, while Scale below is a read-only float; IKezaSheet carries its own
    /// ZoomLevel and a settable Scale.
    /// </summary>
    public int ZoomLevel { get; set; }
    public float LineSpacing { get; set; }
    public float NormalFontSize { get; set; }
    public bool UseFixedWidthFont { get; set; }
    public int NormalRowHeight { get; }
    public int TopDisplayedLine { get; }
    public float Scale { get; }
    public bool HideCursor { get; set; }
    public bool IsSpellcheckEnabled { get; set; }
    public bool AllowEditingMath { get; set; }
    public bool IsOffscreen { get; }
    /// <summary>
    /// All four margins are ints in left, right, top, bottom order, so swapped arguments still
    /// compile.
    /// </summary>
    public void SetMargins(int left, int right, int top, int bottom);
    public void SetTheme(Theme theme, bool setBlackOnWhitePage);
    public void ReapplyTheme();
    public string DefaultFontFamily { get; set; }
    public bool IsDraggingSelection { get; }
    public bool CreateFormattingPlaceholders { get; }
    /// <summary>
    /// Settable here, while IKezaWrapperView exposes only a read-only HasKeyboardFocus.
    /// </summary>
    public bool HasKeyboardFocus_Internal { get; set; }
    public bool DisableWordWrap { get; set; }
    public bool DisableLineHighlightOnHover { get; set; }
    public bool DoNotShowTextCursor { get; set; }
    public void ConfigureForReadonlyMarkdown();

    // This is the core input…
    public void OnPointerDown(float x, float y, int clickCount, int buttonNumber, bool isShift, bool isControl, bool isAlt, bool isCmd, bool interactiveControlsOnly, SKPoint pointerLocation, out bool didActionResult);
    public void OnPointerUp(float x, float y);
    /// <summary>
    /// isScroll marks moves that come from scrolling rather than from the pointer itself, with the
    /// same modifier flags as OnPointerDown.
    /// </summary>
    public void OnPointerMoved(float x, float y, bool isShift, bool isControl, bool isAlt, bool isCmd, bool isScroll);

    public void OnPointerDrag(float x, float y);
    public void OnPointerExited();
    public bool CompleteInternalDragOperation();
    public void BoundsChanged(float x, float y);

    public CursorState CursorState { get; }
    public bool HideSystemText { get; set; }
    public string GetTextForSelectedTableCells();
    /// <summary>
    /// Takes a CursorState argument instead of reading the CursorState property, so it can test any
    /// state, such as an old one.
    /// </summary>
    public bool AreTableCellsSelected(CursorState cursorState);

    // This is the remaining core input…
    public void MoveCursor(MoveCursorCommand command, bool extendSelection, bool triggerScroll);
    public void MoveCursor(TextPosition position, bool extendSelection, bool triggerScroll);
    /// <summary>
    /// Takes a float, so fractional page counts can be passed.
    /// </summary>
    public void ScrollByPage(float pageCount);
    public void ScrollToAnchor(string anchor);

    /// <summary>
    /// These four queries take an explicit starting position rather than the live cursor, so they
    /// can be evaluated without moving it; GetRangeEnclosingPosition returns both ends through out
    /// parameters.
    /// </summary>
    public TextPosition GetTextPositionAfterMoveCursorCommand(MoveCursorCommand command, TextPosition startPosition);
    public bool IsPositionAtBoundaryInDirection(TextPosition pos, MoveCursorCommand command);
    public bool IsPositionWithinTextUnitInDirection(TextPosition pos, MoveCursorCommand command);
    public void GetRangeEnclosingPosition(TextPosition pos, MoveCursorCommand command, out TextPosition start, out TextPosition end);

    public void MaybeScrollBasedOnCursorLocation();
    public SKRect GetCursorRectFromTextPosition(TextPosition textPosition);
    /// <summary>
    /// Returns a list rather than one rect, unlike GetCursorRectFromTextPosition.
    /// </summary>
    public List<SKRect> GetRectsCoveringRange(TextPosition startPosition, TextPosition endPosition);

    public void SelectAdjacentText(bool doNothingIfSurroundedByWhitespaceOrTablePipes, bool skipAnimation);
    public void DeselectWhitespaceAndPunctuation();
    public void DeselectWhitespace();
    public void TransposeAdjacentCharacters();

    public void TryCenterSelectionInView(float height);

    public SKColor GetBackgroundColorAtPosition(TextPosition pos);
    public SKColor GetColorAtPosition(TextPosition pos);
    public string GetFontFamilyAtPosition(TextPosition pos);
    public float GetTextEmSizeAtPosition(TextPosition pos);
    public RecognizedTextInfo GetRecognizedTextInfoAtPosition(TextPosition pos);

    /// <summary>
    /// Returns the text to use and sets preventFurtherAction, which a caller can check before
    /// passing the result to InsertTextReplacingSelection.
    /// </summary>
    public string PreprocessTypedText(string text, out bool preventFurtherAction);
    /// <summary>
    /// Returns nothing here. The IKezaSheet version returns a TextPosition and adds an
    /// ignoreParagraphTypeChange out flag.
    /// </summary>
    public void InsertTextReplacingSelection(string text, out bool extraActionsTaken, bool isAutomation = false);
    public void InsertTextReplacingRange(string text, TextPosition start, TextPosition end, out bool extraActionsTaken, bool ignoreBounds = false);
    /// <summary>
    /// Has the same ignoreParagraphTypeChange out flag that IKezaSheet.InsertTextReplacingSelection
    /// reports.
    /// </summary>
    public string GetTextShortcutResult(string possibleShortcut, CursorState cursorState, out bool extraActionsTaken, out bool ignoreParagraphTypeChange);

    public void ApplyFormattingToSelection(ToggleFormatFlagType toggleFormatFlagType);
    public void ApplyColorToSelection(SKColor color);
    public void ApplyBackgroundColorToSelection(SKColor color);
    public void ApplyFontFamilyToSelection(string fontFamily);
    /// <summary>
    /// The size is passed as a string, not a number, and IKezaSheet uses the same form.
    /// </summary>
    public void ApplyFontSizeToSelection(string fontSize);

    public void RemoveColorFromSelection();
    public void RemoveBackgroundColorFromSelection();
    public void RemoveFontFamilyFromSelection();
    public void RemoveFontSizeFromSelection();

    public void SetTopLevelStyle(ParagraphType paragraphType);
    public void RemoveFormattingFromSelection();

    /// <summary>
    /// leftward picks the direction, deleteWord widens the unit and isCut defaults to false.
    /// </summary>
    public void DeleteNextToCursor(bool leftward, bool deleteWord, bool isCut = false);
    public void TabKeyPressed(bool leftward);
    public void SwitchSelectionJustification();
    public void SetJustification(Justification newJustification);
    public bool TrySmartQuotes(string straightSingleOrDoubleQuote);
    public void SetTableAttributes(TableAttributes tableAttributes);

    /// <summary>
    /// The first overload takes text plus a plainTextOnly flag. The others take a bitmap, plain
    /// text, HTML with ignoreColors, or FormattedTextLine lists, matching the formats
    /// IKezaWrapperView can read from the clipboard.
    /// </summary>
    public void Paste(string text, bool plainTextOnly);
    public void Paste(SKBitmap bitmap);
    public void PasteText(string text, bool plainTextOnly);
    public void PasteHtml(string text, bool ignoreColors);
    public void PasteFtls(List<FormattedTextLine> clipboardFtls);

    public string ProcessTextBeforeCopyingToClipboard(string text);

    public void OnCancelRequested();
    public void PerformUndo();
    public void PerformRedo();

    /// <summary>
    /// Receives the sheet that changed, the state before the change, and whether text was edited
    /// while the cursor moved.
    /// </summary>
    public void OnCursorStateChanged(KezaSheet source, CursorState oldCursorState, bool wasTextModifiedDuringCursorStateChange);
    /// <summary>
    /// The first overload names a sheet and a dirty rectangle, and the parameterless one below does
    /// not.
    /// </summary>
    public void SetNeedsDisplay(KezaSheet source, SKRect dirtyRect);
    public void SetNeedsDisplay();

    public void RefreshVisibleLines();
    public SKRect GetCharacterRect(TextPosition position);
    /// <summary>
    /// MarkText and UnmarkText form a pair over a start/end range, separate from the selection set
    /// by SetSelection.
    /// </summary>
    public void MarkText(TextPosition start, TextPosition end);
    public void SetSelection(TextPosition start, TextPosition end, bool shouldAnimate = false);
    public void SelectSection(Guid sectionId);
    public void UnmarkText();
    public void SetCursorState(CursorState cursorState, bool shouldAnimate);
    public void SplitCursorToStartAndEnd();
    /// <summary>
    /// Takes an SKPoint with validatePosition defaulting to true, whereas
    /// IKezaSheet.GetTextPositionFromPoint takes separate x/y and requires the flag.
    /// </summary>
    public TextPosition GetTextPositionAtPoint(SKPoint point, bool validatePosition = true);
    /// <summary>
    /// ShowAnalogCursorAt and HideAnalogCursor form a show/hide pair.
    /// </summary>
    public void ShowAnalogCursorAt(SKPoint point);
    public void HideAnalogCursor();

    /// <summary>
    /// Both click handlers return bool. IKezaWrapperView.OnLinkClicked adds a
    /// forceFollowLinksOrSelectThoughts flag that this version lacks.
    /// </summary>
    public bool OnLinkClicked(string link, float x, float y, TextPosition positionAtPoint);
    public bool OnImageClicked(string address, float x, float y, TextPosition positionAtPoint, int clickCount);
    /// <summary>
    /// Returns the link's name, address, start and end positions, and an implicit-link flag, all
    /// through out parameters.
    /// </summary>
    public void GetLinkAt(TextPosition position, out string name, out string address, out TextPosition startLinkPosition, out TextPosition endLinkPosition, out bool isImplictLink);
    public void ReplaceLinkAt(TextPosition position, string name, string address);
    /// <summary>
    /// CanInsertLinkAt and InsertLinkAt take the same start/end pair, so the check can run on
    /// exactly the range the insert will use.
    /// </summary>
    public bool CanInsertLinkAt(TextPosition start, TextPosition end);
    public void InsertLinkAt(TextPosition start, TextPosition end, string name, string address);

    public List<SKRect> GetSheetRects();

    /// <summary>
    /// A search starts with Search or SearchWithRegEx; the regex form has no wholeWordsOnly flag.
    /// SelectSearch, the replace calls and ClearSearch then act on that result set, which the three
    /// read-only properties below describe.
    /// </summary>
    public void Search(string targetString, bool searchTags, bool caseSensitive, bool wholeWordsOnly);
    public void SearchWithRegEx(string regExString, bool searchTags, bool caseSensitive);
    public void SelectSearch(SearchDirection direction);
    public void ReplaceSelectedSearchResult(string replacementText);
    public void ReplaceAllSearchResults(string replacementText);
    public void ClearSearch();
    public int SearchResultCount { get; }
    public bool IsSearchActive { get; }
    public bool IsSearchResultSelected { get; }

    public HeadingLinesType GetHeadingLinesType(ParagraphType paragraphType);
    public Justification GetJustification(ParagraphType paragraphType);
    public Justification GetTableCellDefaultJustification(TextPosition position);
    public void SetInitialDocumentHeight();

    public void ChangeIndent(int delta);
    public void MoveSelectionLines(int delta);
    public void OnAddedLocalImageAsset(string absolutePath);
    public bool IsSpellcheckCorrectionAvailable(string word);
    /// <summary>
    /// Collapse state is keyed by logical line number. ToggleCollapse animates by default, while
    /// IsHidden ignores animation unless accountForAnimation is true.
    /// </summary>
    public void ToggleCollapse(int logicalLineNumber, bool animate = true);
    public void CollapseAllExcept(int startLine, int endLine);
    public void CollapseAll(Guid sectionId);
    public void ExpandAll(Guid sectionId);
    public void CollapseAllHere(int logicalLineNumber);
    public void ExpandAllHere(int logicalLineNumber);
    public bool IsHidden(int logicalLineNumber, bool accountForAnimation = false);
    public bool IsCollapsed(int logicalLineNumber);
    public int GetMaxHiddenLineForCollapsedLine(int logicalLineNumber);
    public void ResetDocumentOutlineStatus();
    /// <summary>
    /// DirectionPreference and isSystemTextHidden are required, and the other three flags default
    /// to false.
    /// </summary>
    public TextPosition ValidateTextPosition(TextPosition position, DirectionPreference direction, bool isSystemTextHidden,
      bool isDeleting = false, bool ignoreOutOfBounds = false, bool allowCursorOutOfBoundsLinks = false);
    public void ValidateCursorPosition(DirectionPreference direction = DirectionPreference.Left);


    /// <summary>
    /// Lays out one piece of text with the previous and next text in its paragraph as context, plus
    /// available width, line number, start offset, group, default justification, wrap setting and
    /// cursor index.
    /// </summary>
    public AutoDisposingList<TextLine> GetTextLines(string text, string previousTextInParagraph, string nextTextInParagraph,
      int availableWidth, int logicalLineNumber, int startOffset, int groupNumber, Justification defaultJustification, bool disableWordWrap, int cursorIndexOnLine);

    public void OnDragStarted(TextRange sourceTextRange);
    public void OnDraggedToDropPosition(TextPosition dragDestination, TextRange sourceTextRange);
    public void SetDragFeedback(TextPosition showCursorAt, TextRange highlightRange);
    /// <summary>
    /// Animates an image from the start rect to the end rect over animateTime.
    /// </summary>
    public void AnimateOverlayImage(SKImage image, SKRect start, SKRect end, float animateTime);

    /// <summary>
    /// Each table command locates its table and cell from a single TextPosition.
    /// </summary>
    public void TableInsertRow(TextPosition position);
    public void TableDuplicateRow(TextPosition position);
    public void TableDeleteRow(TextPosition position);
    public void TableInsertColumn(TextPosition position);
    public void TableDuplicateColumn(TextPosition position);
    public void TableDeleteColumn(TextPosition position);
    public void TableMoveColumnLeft(TextPosition position);
    public void TableMoveColumnRight(TextPosition position);
    public void TableMoveRowUp(TextPosition position);
    public void TableMoveRowDown(TextPosition position);
    public void TableMoveCellLeft(TextPosition position);
    public void TableMoveCellRight(TextPosition position);
    public void TableMoveCellUp(TextPosition position);
    public void TableMoveCellDown(TextPosition position);
    public void TableJustifyColumn(TextPosition position, Justification justification);
    public void TableJustifyRow(TextPosition position, Justification justification);
    public void JustifyTable(TextPosition position, Justification justification);
    public void SplitTable(TextPosition position);

    /// <summary>
    /// Reports the table lines and the empty lines between tables through two out lists, alongside
    /// the bool result, before MergeTablesInSelection acts on the same selection.
    /// </summary>
    public bool IsMergeableTablesInSelection(out List<int> tableLines, out List<int> emptyLinesBetweenTables);
    public void MergeTablesInSelection();

    public bool AreTableControlShowing(int startingLineOfTable);
    public TableInfo GetTableInfo(int logicalLineNumber);
    /// <summary>
    /// The out order is minCol, minRow, maxCol, maxRow, with columns before rows.
    /// </summary>
    public void GetSelectedCells(TextPosition startPosition, TextPosition endPosition, out int minCol, out int minRow, out int maxCol, out int maxRow);

    public void CleanupCursorLine();

    public void RemoveAllMarkdown(bool ignoreBrainLinks);

  }
}
