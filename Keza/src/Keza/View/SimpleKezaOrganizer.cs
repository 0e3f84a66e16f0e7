/*
 * Sits between a host wrapper view and a single master KezaSheet. It forwards editing, cursor,
 * search, table, link and drag commands to the sheet and raises events back to the host. The sheet
 * is not built in the constructor but on the first OnResized, so members that dereference
 * MasterKezaSheet directly need a resize to have happened first. Drawing is split into canvas
 * tiles held in kezaCanvasViews: EnsureFullCanvasCoverage adds and drops tiles around the visible
 * rect, and the dirty-rect overload of SetNeedsDisplay routes redraws to the tiles they touch.
 * Animation handlers registered at construction drive the debounced document-height update, and
 * cursor validation steers away from lines hidden by outline collapsing or by hidden system text.
 */
using Keza.Model;
using Keza.Type;
using SkiaSharp;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using WelreLio.SkiaCommon;
using Ixlerio.Model;
using Ixlerio.View;

namespace Keza.View {
    public class SimpleKezaOrganizer : IKezaOrganizer {
        #region Fields && Properties

        /// <summary>
        /// Holds the first logical line of the table whose controls are drawn, or -1 when none are.
        /// ShowTableControls and HideTableControls redraw only when this value actually changes.
        /// AreTableControlShowing compares a caller's table start line against it.
        /// </summary>
        private int startingLineOfTableShowingControls = -1;
        /// <summary>
        /// Tracks which outline lines are collapsed or hidden. IsHidden, the collapse and expand
        /// methods and ValidateTextPositionInternal all consult it. It is built in the constructor
        /// against the same Document the sheet later edits.
        /// </summary>
        Keza.Model.DocumentOutlineStatus DocumentOutlineStatus;
        private KezaSheet kezaSheet;
        private TextRecognizer textRecognizer;

        public KezaColors KezaColors {
            get {
                return kezaColors;
            }
        }
        /// <summary>
        /// ReapplyTheme replaces this with a freshly themed instance rather than editing it in
        /// place, so a reference read from KezaColors before a theme change keeps the old colours.
        /// </summary>
        protected KezaColors kezaColors = new KezaColors();
        protected IKezaWrapperView KezaWrapperView;
        /// <summary>
        /// Canvas tiles keyed by the top of each tile in wrapper (UI) units. Every key is a
        /// multiple of the tile span computed in EnsureFullCanvasCoverage.
        /// SetNeedsDisplay(KezaSheet, SKRect) multiplies a key by UiToLogicalScale to find that
        /// tile's top in sheet units.
        /// </summary>
        private Dictionary<int, IKezaCanvasView> kezaCanvasViews = new Dictionary<int, IKezaCanvasView>();

        /// <summary>
        /// Null until SetupMasterKezaSheet runs on the first OnResized. Setters that check for null
        /// (TextRecognizer, LineSpacing, ViewTypefaceInfo, Scale) can be used before then. Members
        /// that dereference it directly need the sheet to exist.
        /// </summary>
        protected virtual KezaSheet MasterKezaSheet {
            get { return this.kezaSheet; }
        }

        /// <summary>
        /// Editing commands go through this property, while whole-document state such as search
        /// counts, zoom and height goes through MasterKezaSheet. Here both return the same sheet;
        /// the property is virtual, so a subclass can send editing to another sheet.
        /// </summary>
        protected virtual KezaSheet ActiveKezaSheet {
            get { return this.MasterKezaSheet; }
        }

        public bool WasScrollPositionRestored { get; set; } = false;

        /// <summary>
        /// Only a changed value is stored and passed to an existing sheet. SetupMasterKezaSheet
        /// copies the stored value onto the sheet it creates, so a recognizer set before the first
        /// resize still reaches the sheet.
        /// </summary>
        public TextRecognizer TextRecognizer {
            get { return this.textRecognizer; }
            set {
                if (value != this.textRecognizer) {
                    this.textRecognizer = value;
                    if (this.MasterKezaSheet != null) {
                        this.MasterKezaSheet.TextRecognizer = this.textRecognizer;
                    }
                }
            }
        }

        public SpellChecker SpellChecker {
            get { return this.KezaWrapperView.GetSpellChecker(); }
        }

        #endregion Fields && Properties

        #region Events

        public event EventHandler<CursorStateChangedEventArgs> CursorStateChanged;

        public event EventHandler GotFocus;
        public event EventHandler LostFocus;
        public event EventHandler<AddedLocalImageAssetEventArgs> AddedLocalImageAsset;

        public event EventHandler<DraggedToDropPositionEventArgs> DraggedToDropPosition;
        public event EventHandler<DragStartedEventArgs> DragStarted;

        public event EventHandler CancelRequested;

        public event EventHandler PulseNoteGenConfirmToolbarRequested;

        public event EventHandler PastedUrlChangedToPageTitle;

        #endregion Events

        public FormattedTextLineHelper FtlHelper { get; set; }

        /// <summary>
        /// Creates an empty Markdown document and its outline status, sets default typeface info
        /// and registers the timers. It does not create the KezaSheet, so the wrapper must send
        /// OnResized before sheet-backed members are used. ViewTypefaceInfo is assigned while
        /// MasterKezaSheet is still null, so its setter only stores the value and calls the hook.
        /// </summary>
        public SimpleKezaOrganizer(IKezaWrapperView kezaWrapperView) {
            Document = new Document(DocumentType.Markdown, false);
            this.DocumentOutlineStatus = new Keza.Model.DocumentOutlineStatus(Document, kezaWrapperView);
            this.KezaWrapperView = kezaWrapperView;
            this.ViewTypefaceInfo = new ViewTypefaceInfo(
                TypefaceManager.Instance.DefaultVariableWidthFontFamily,
                KezaViewConstants.NormalLineWeight);
            this.FtlHelper = new FormattedTextLineHelper(this);
            this.InitTimers();

            // The handler is added to a shared singleton, so it holds this organizer only weakly:
            // a discarded organizer can still be collected, and the finalizer removes the handler.
            // A sample typeface only needs a redraw, while a full typeface load needs the theme
            // reapplied so that fonts resolve again.
            var weakThis = new WeakReference<SimpleKezaOrganizer>(this);
            this.typefaceLoadedHandler = (sender, e) => {
                if (!weakThis.TryGetTarget(out var organizer))
                    return;
                if (e.IsSample) {
                    organizer.RefreshVisibleLines();
                } else
                    organizer.ReapplyTheme();

            };
            TypefaceStorage.Instance.NewTypefaceLoaded += this.typefaceLoadedHandler;
        }
        private readonly EventHandler<TypefaceLoadedEventArgs> typefaceLoadedHandler;

        /// <summary>
        /// Both handlers are attached to the wrapper's animation callback. OnSlowTimer performs the
        /// debounced document-height update, and OnFastTimer is an empty hook for subclasses. The
        /// finalizer removes the same two method groups.
        /// </summary>
        private void InitTimers() {
            this.KezaWrapperView.AddAnimationHandler(OnSlowTimer);
            this.KezaWrapperView.AddAnimationHandler(OnFastTimer);

        }

        /// <summary>
        /// The finalizer removes the animation handlers and the typeface handler. It runs on the
        /// finalizer thread, at a time chosen by the garbage collector.
        /// </summary>
        ~SimpleKezaOrganizer() {
            this.KezaWrapperView.RemoveAnimationHandler(OnSlowTimer);
            this.KezaWrapperView.RemoveAnimationHandler(OnFastTimer);
            TypefaceStorage.Instance.NewTypefaceLoaded -= this.typefaceLoadedHandler;
        }

        #region Public Properties

        public Document Document { get; protected set; }
        public Theme CurrentTheme { get; private set; } = new Theme();

        /// <summary>
        /// The value is clamped into MinZoomLevel..MaxZoomLevel before the comparison. A request
        /// outside the range that clamps to the current level therefore does nothing, and
        /// OnZoomLevelSet runs only on a real change. Both getter and setter need the sheet to
        /// exist.
        /// </summary>
        public int ZoomLevel {
            get { return this.MasterKezaSheet.ZoomLevel; }
            set {
                value = Math.Max(KezaViewConstants.MinZoomLevel, Math.Min(value, KezaViewConstants.MaxZoomLevel));
                if (this.ZoomLevel != value) {
                    this.MasterKezaSheet.ZoomLevel = value;
                    this.OnZoomLevelSet(value);
                }
            }
        }

        /// <summary>
        /// A change asks the sheet for a document-wide update so lines are laid out with the new
        /// spacing. Before the sheet exists, only the field changes.
        /// </summary>
        public float LineSpacing {
            get { return this.lineSpacing; }
            set {
                if (this.lineSpacing != value) {
                    this.lineSpacing = value;
                    this.MasterKezaSheet?.UpdateForDocumentWideChange();
                }
            }
        }
        private float lineSpacing = KezaPreferences.DefaultLineSpacing;

        public virtual void SetMargins(int left, int right, int top, int bottom) {
            this.MasterKezaSheet.SetMargins(left, right, top, bottom);
            this.SetNeedsDisplay();
        }

        /// <summary>
        /// Font size and zoom are tied linearly, with zoom 100 meaning 14.5. Reading at zoom 120
        /// gives 120 * 14.5 / 100 = 17.4. Setting 29 gives Math.Round(29 * 100 / 14.5) = 200, which
        /// ZoomLevel then clamps to its allowed range.
        /// </summary>
        public float NormalFontSize {
            get { return (ZoomLevel * 14.5f / 100); }
            set { this.ZoomLevel = (int)Math.Round(value * 100 / 14.5f); }
        }

        /// <summary>
        /// Public flags read by PerformUndo and PerformRedo. While either is set, those commands
        /// are not passed on to the sheet.
        /// </summary>
        public bool IsNoteGenerationInProgress { get; set; } = false;
        public bool IsNoteGenerationPendingConfirmation { get; set; } = false;

        public string ImagePrefixForStorage { get; set; } = KezaPreferences.DefaultImageFolderName;

        public bool AllowImagePaste { get; set; } = true;

        #endregion

        protected virtual void OnZoomLevelSet(int value) {
        }

        /// <summary>
        /// Losing focus fires its events at once. Gaining focus while a pointer is pressed waits
        /// for OnPointerUp. In both cases the cursor rect is invalidated so the cursor is redrawn
        /// for the new focus state.
        /// </summary>
        public bool HasKeyboardFocus_Internal {
            get {
                return this.hasKeyboardFocus;
            }
            set {
                if (this.hasKeyboardFocus != value) {
                    this.hasKeyboardFocus = value;
                    if (this.KezaWrapperView.IsPointerDown && this.hasKeyboardFocus) {
                        //dont call the event now because the pointer down may change the focus state and the event will be fired again
                        this.fireFocusChangedEventWhenPointerIsUp = true;
                    } else
                        this.FireFocusChangedEvent();
                    this.MasterKezaSheet.InvalidateCursorRect();
                }
            }
        }

        /// <summary>
        /// Carries out the side effects of a focus change: it optionally hides system text while
        /// unfocused, shows or hides table controls, raises GotFocus or LostFocus, and redraws. It
        /// reads the field instead of taking a parameter, so a deferred call from OnPointerUp acts
        /// on the focus state at pointer-up time.
        /// </summary>
        private void FireFocusChangedEvent() {
            if (KezaPreferences.ToggleHideSystemTextOnFocusChange) {
                HideSystemText = !hasKeyboardFocus;
            }
            if (hasKeyboardFocus) {
                CheckIfTableControlsShouldDisplay();
                GotFocus?.Invoke(this, EventArgs.Empty);
            } else {
                HideTableControls();
                LostFocus?.Invoke(this, EventArgs.Empty);
            }
            this.SetNeedsDisplay();
        }

        private bool hasKeyboardFocus;
        private bool fireFocusChangedEventWhenPointerIsUp = false;

        /// <summary>
        /// Each set writes the flag to the sheet and calls the subclass hook, even when the value
        /// is unchanged.
        /// </summary>
        public bool UseFixedWidthFont {
            get { return this.MasterKezaSheet.UseFixedWidthFont; }
            set {
                this.MasterKezaSheet.UseFixedWidthFont = value;
                this.OnUseFixedWidthFontSet(value);
            }
        }

        /// <summary>
        /// Null falls back to the default variable-width family at normal weight, so the getter
        /// returns a value after construction. The sheet receives the same instance.
        /// OnViewTypefaceInfoSet runs on every set, changed or not.
        /// </summary>
        public ViewTypefaceInfo ViewTypefaceInfo {
            get { return this.viewTypefaceInfo; }
            set {
                if (value == null) {
                    this.viewTypefaceInfo = new ViewTypefaceInfo(
                        TypefaceManager.Instance.DefaultVariableWidthFontFamily,
                        KezaViewConstants.NormalLineWeight);
                } else {
                    this.viewTypefaceInfo = value;
                }
                if (this.MasterKezaSheet != null) {
                    this.MasterKezaSheet.ViewTypefaceInfo = this.viewTypefaceInfo;
                }
                this.OnViewTypefaceInfoSet(this.viewTypefaceInfo);
            }
        }
        private ViewTypefaceInfo viewTypefaceInfo;

        /// <summary>
        /// Builds a new ViewTypefaceInfo from the current one, changes only its family and assigns
        /// it. That assignment runs the ViewTypefaceInfo setter, which hands the result to the
        /// sheet. Visible lines are then refreshed so they lay out in the new family.
        /// </summary>
        public string DefaultFontFamily {
            get {
                return this.ViewTypefaceInfo.DefaultFontFamily;
            }
            set {
                var newViewTypefaceInfo = new ViewTypefaceInfo(this.ViewTypefaceInfo);
                newViewTypefaceInfo.DefaultFontFamily = value;
                this.ViewTypefaceInfo = newViewTypefaceInfo;
                this.RefreshVisibleLines();
            }
        }

        /// <summary>
        /// A change triggers a document-wide relayout on the sheet, so this setter needs the sheet
        /// to exist.
        /// </summary>
        public virtual bool DisableWordWrap {
            get { return this.disableWordWrap; }
            set {
                if (this.disableWordWrap != value) {
                    this.disableWordWrap = value;
                    this.MasterKezaSheet.UpdateForDocumentWideChange();
                }
            }
        }
        private bool disableWordWrap = false;

        public virtual bool CreateFormattingPlaceholders {
            get { return false; }
        }

        public bool DisableLineHighlightOnHover {
            get { return this.disableLineHighlightOnHover; }
            set { this.disableLineHighlightOnHover = value; }
        }
        bool disableLineHighlightOnHover = false;

        /// <summary>
        /// The flag picks the pointer shape: true sets the wrapper's default cursor to an arrow,
        /// false sets it to an I-beam.
        /// </summary>
        public bool DoNotShowTextCursor {
            get { return this.alwaysShowArrowCursor; }
            set {
                this.alwaysShowArrowCursor = value;
                this.KezaWrapperView.SetDefaultCursor(this.alwaysShowArrowCursor ? CursorType.Arrow : CursorType.IBeam);
            }
        }
        bool alwaysShowArrowCursor = false;

        public bool HideCursor {
            get { return this.MasterKezaSheet.HideCursor; }
            set { this.MasterKezaSheet.HideCursor = value; }
        }

        /// <summary>
        /// Only turning spellcheck off refreshes visible lines, so lines already laid out with
        /// spelling results are redone. Turning it on only sets the flag.
        /// </summary>
        public bool IsSpellcheckEnabled {
            get { return this.isSpellcheckEnabled; }
            set {
                if (value != this.isSpellcheckEnabled) {
                    this.isSpellcheckEnabled = value;
                    if (!this.isSpellcheckEnabled) {
                        this.RefreshVisibleLines();
                    }
                }
            }
        }
        bool isSpellcheckEnabled = true;

        /// <summary>
        /// Only the logical line holding the cursor's left edge is refreshed, and only when that
        /// line matches the math pattern.
        /// </summary>
        public bool AllowEditingMath {
            get { return this.allowEditingMath; }
            set {
                if (value != this.allowEditingMath) {
                    this.allowEditingMath = value;

                    {
                        var logicalLineNum = this.CursorState.Left.LogicalLineNumber;
                        var line = this.Document.GetLogicalLine(logicalLineNum);
                        if (MarkdownParseUtilities.MathRx.IsMatch(line)) {
                            this.ActiveKezaSheet.ViewInfoCache.RefreshLine(logicalLineNum);
                        }
                    }

                    // nothing else on this screen will be out of sync because this cannot be changed while the actual text is being edited
                }
            }
        }
        bool allowEditingMath = true;

        public virtual bool IsOffscreen {
            get { return false; }
        }
        /// <summary>
        /// Showing system text again first replaces temporary tags in the document. The cursor is
        /// validated on every change because IsHidden treats code-region border lines as hidden
        /// only while system text is hidden. A cursor left on such a line is therefore moved.
        /// </summary>
        public bool HideSystemText {
            get {
                return this.MasterKezaSheet.HideSystemText;
            }
            set {
                if (this.MasterKezaSheet.HideSystemText != value) {
                    this.MasterKezaSheet.HideSystemText = value;
                    if (!value) {
                        this.Document.ReplaceTemporaryTags();
                    }
                    this.ValidateCursorPosition();
                    this.OnHideSystemTextSet(value);
                }
            }
        }
        protected virtual void OnUseFixedWidthFontSet(bool value) { }
        protected virtual void OnViewTypefaceInfoSet(ViewTypefaceInfo value) { }
        protected virtual void OnHideSystemTextSet(bool value) { }

        /// <summary>
        /// The value is rounded to the nearest 1/50 before the comparison: 1.234 becomes
        /// Math.Round(61.7) / 50 = 1.24, so a change that rounds to the current scale does nothing.
        /// With a sheet present, the wrapper receives the new height (TotalHeight times the new
        /// scale) before the sheet receives the scale. OnScaleSet then repositions the sheet.
        /// </summary>
        public float Scale {
            get { return this.scale; }
            protected set {
                float newValue = (float)Math.Round(value * 50) / 50;
                if (this.scale != newValue) {
                    this.scale = newValue;

                    if (this.MasterKezaSheet != null) {
                        this.KezaWrapperView.SetDocumentHeight(this.HeightForWrapperView);
                        this.MasterKezaSheet.Scale = this.scale;
                        this.OnScaleSet(value);
                    }
                }
            }
        }
        float scale = 1f;

        protected virtual void OnScaleSet(float value) {
            this.PositionSheet();
        }

        public int NormalRowHeight {
            get { return this.MasterKezaSheet.NormalRowHeight; }
        }

        public CursorState CursorState {
            get { return this.MasterKezaSheet.CursorState; }
        }

        /// <summary>
        /// Maps the wrapper's vertical scroll position at x = 0 to a validated text position and
        /// returns its logical line, which is the line at the top of the viewport.
        /// </summary>
        public int TopDisplayedLine {
            get {
                return this.MasterKezaSheet.GetTextPositionFromPoint(0, this.KezaWrapperView.ScrollPosition, true).LogicalLineNumber;
            }
        }

        #region Public Methods

        #region Command Methods

        public void ApplyFormattingToSelection(ToggleFormatFlagType toggleFormatFlagType) {
            this.ActiveKezaSheet.ApplyFormattingToSelection(toggleFormatFlagType);
        }

        public void ApplyColorToSelection(SKColor color) {
            this.ActiveKezaSheet.ApplyColorToSelection(color);
        }

        public void ApplyFontFamilyToSelection(string fontFamily) {
            this.ActiveKezaSheet.ApplyFontFamilyToSelection(fontFamily);
        }

        public void ApplyFontSizeToSelection(string fontSize) {
            this.ActiveKezaSheet.ApplyFontSizeToSelection(fontSize);
        }

        public void ApplyBackgroundColorToSelection(SKColor color) {
            this.ActiveKezaSheet.ApplyBackgroundColorToSelection(color);
        }

        public void RemoveColorFromSelection() {
            this.ActiveKezaSheet.RemoveColorFromSelection();
        }

        public void RemoveBackgroundColorFromSelection() {
            this.ActiveKezaSheet.RemoveBackgroundColorFromSelection();
        }

        public void RemoveFontFamilyFromSelection() {
            this.ActiveKezaSheet.RemoveFontFamilyFromSelection();
        }

        public void RemoveFontSizeFromSelection() {
            this.ActiveKezaSheet.RemoveFontSizeFromSelection();
        }

        public void SetTableAttributes(TableAttributes tableAttributes) {
            this.ActiveKezaSheet.SetTableAttributes(tableAttributes);
        }

        public void SetTopLevelStyle(ParagraphType paragraphType) {
            this.ActiveKezaSheet.SetTopLevelStyle(paragraphType, this.CursorState);
        }

        public void RemoveFormattingFromSelection() {
            this.ActiveKezaSheet.RemoveFormattingFromSelection();
        }

        /// <summary>
        /// Does nothing when the cursor sits on a hidden line. The deletion always reports
        /// ignoreParagraphTypeChange as false, so while system text is hidden it always receives
        /// the paragraph-type check.
        /// </summary>
        public void DeleteNextToCursor(bool leftward, bool deleteWord, bool isCut = false) {
            if (this.IsCursorOnCollapsedLine)
                return;

            this.PerformActionAndPreventInadvertentParagraphTypeChange((out bool ignoreParagraphTypeChange) => {
                this.ActiveKezaSheet.DeleteNextToCursor(leftward, deleteWord, isCut);
                ignoreParagraphTypeChange = false;
            });
        }

        /// <summary>
        /// The delegate performs the edit and uses its out flag to report whether the
        /// paragraph-type check that follows should be skipped.
        /// </summary>
        private delegate void PerformActionDelegate(out bool ignoreParagraphTypeChange);
        /// <summary>
        /// Filters typed text before insertion. Text passes through unchanged where markdown is
        /// off, in math source, on code lines, in inline code or in a code block. With system text
        /// hidden, markdown characters are escaped so they show literally. Otherwise only a
        /// backslash typed in a table is handled specially. A null return with preventFurtherAction
        /// set means the input was fully handled here.
        /// </summary>
        public string PreprocessTypedText(string text, out bool preventFurtherAction) {
            preventFurtherAction = false;

            if (!this.Document.IsMarkdownEnabled(this.CursorState.SelectionStart) || Document.IsInMathSource(this.CursorState.SelectionStart, out var _)) {
                return text;
            }
            FormattedObject fo;
            this.FtlHelper.GetFormattedTextLineToDetermineFormattingState(
                this.CursorState, out var _, out fo);

            string lineText = this.Document.GetLogicalLine(this.CursorState.SelectionStart.LogicalLineNumber);
            if (this.Document.IsCode(this.CursorState.SelectionStart.LogicalLineNumber) ||
                Keza.Model.MarkdownParseUtilities.IsCode(lineText) ||
                fo.IsInlineCode || fo.IsMathSource) {
                return text;
            }

            if (this.HideSystemText) {
                return MarkdownParseUtilities.EscapeMarkdownCharacters(text, false);
            }

            // Reached only while system text is shown, so a typed pipe is kept as table syntax and
            // not escaped.
            if (text == "|") {
                return text;
            }

            // In Markdown tables a backslash before a pipe escapes that pipe. A backslash typed in
            // a table row where offset + 1 is one of the row's column indexes is therefore handled
            // here.
            if (text == "\\"
                && this.Document.IsTable(this.CursorState.SelectionEnd.LogicalLineNumber)) {

                string lineEndText = this.Document.GetLogicalLine(this.CursorState.SelectionEnd.LogicalLineNumber);
                if (MarkdownParseUtilities.GetColumnIndexesFromTableLine(lineEndText, false)
                        .Contains(this.CursorState.SelectionEnd.Offset + 1)) {

                    // Counts the backslashes directly before the cursor, scanning leftward and
                    // stopping at the first other character or at index 2. On an even count,
                    // including zero, two backslashes are inserted and the second is left
                    // selected, and the typed text is consumed. On an odd count, for example one
                    // backslash already there, the typed backslash passes through.
                    string markupText = lineEndText.Remove(this.CursorState.SelectionStart.Offset);
                    int tableMarkupCount = 0;
                    for (int i = markupText.Length - 1; i > 1; i--) {
                        if (markupText[i] != '\\') {
                            break;
                        }
                        tableMarkupCount++;
                    }

                    if (tableMarkupCount % 2 == 0) {
                        this.InsertTextReplacingSelection("\\\\", out var _);
                        var selStart = TextPosition.FromPosition(this.CursorState.SelectionStart, -1);
                        var selEnd = this.CursorState.SelectionStart;
                        this.SetSelection(selStart, selEnd, false);
                        preventFurtherAction = true;
                        return null;
                    }
                }
            }

            return text;
        }

        /// <summary>
        /// Runs an edit and reverses an accidental paragraph-type change on the cursor line. While
        /// system text is shown, the edit runs with no check. Otherwise it records the types of the
        /// selection's first line, last line and the line after the first, and brackets the edit in
        /// document action grouping. Afterwards it compares the cursor line's new type with the
        /// first line's old type. Edits that opt out, and code lines, are left as they are.
        /// </summary>
        private void PerformActionAndPreventInadvertentParagraphTypeChange(PerformActionDelegate performActionDelegate) {

            if (!this.HideSystemText) {
                performActionDelegate(out bool ignoreParagraphTypeChange);
                return;
            }
            var rangeStartLine = this.CursorState.SelectionStart.LogicalLineNumber;
            string lineTextAtRangeStart = this.Document.GetLogicalLine(this.CursorState.SelectionStart.LogicalLineNumber);
            string lineTextAtRangeEnd = this.Document.GetLogicalLine(this.CursorState.SelectionEnd.LogicalLineNumber);
            ParagraphType paragraphTypeAtRangeStart = MarkdownParseUtilities.GetParagraphType(
                lineTextAtRangeStart, false, out var _, out var _, out var _, out var _);
            ParagraphType paragraphTypeAtRangeEnd = MarkdownParseUtilities.GetParagraphType(
                lineTextAtRangeEnd, false, out var _, out var _, out var _, out var _);
            ParagraphType? paragraphTypeAfterRangeStart = null;
            if (this.Document.LineCount > this.CursorState.SelectionStart.LogicalLineNumber + 1) {
                paragraphTypeAfterRangeStart = MarkdownParseUtilities.GetParagraphType(this.Document.GetLogicalLine(
                    this.CursorState.SelectionStart.LogicalLineNumber + 1), false, out var _, out var _, out var _, out var _);
            }

            this.Document.StartGroupingActions(this.CursorState,
                $"{nameof(PerformActionAndPreventInadvertentParagraphTypeChange)}", false);

            performActionDelegate(out bool wantsToOptOutOfParagraphTypePrevention);
            if (wantsToOptOutOfParagraphTypePrevention) {
                this.Document.StopGroupingActions(this.CursorState,
                   $"{nameof(PerformActionAndPreventInadvertentParagraphTypeChange)}");
                return;
            }

            // The cursor line after the edit is examined. A line that is now code, either by
            // document state or by its own text, or whose new type is Code, is accepted without
            // further checks.
            var finalSelectionStartLine = this.CursorState.SelectionStart.LogicalLineNumber;
            var lineTextAfterDeletion = this.Document.GetLogicalLine(this.CursorState.SelectionStart.LogicalLineNumber);
            var paragraphTypeAfterDeletion = MarkdownParseUtilities.GetParagraphType(
                lineTextAfterDeletion, false, out var _, out var _, out var _, out var _);
            var isCodeBlock = this.Document.IsCode(finalSelectionStartLine) || MarkdownParseUtilities.IsCode(lineTextAfterDeletion);
            var wasCodeBlock = paragraphTypeAfterDeletion == ParagraphType.Code;
            if (isCodeBlock || wasCodeBlock) {
                this.Document.StopGroupingActions(this.CursorState,
                    $"{nameof(PerformActionAndPreventInadvertentParagraphTypeChange)}");
                return;
            }

            // oldNormalPrefixLength is measured on the line after the edit, and
            // newNormalPrefixLength on the line before it. A type change is accepted in these
            // cases: text went to another line; the edit left the old line's prefix with nothing
            // after it and the new type matches the following line; the edit stayed on one line
            // and ended with the range end's type; an HR became normal; or a page break was
            // removed.
            if (paragraphTypeAtRangeStart != paragraphTypeAfterDeletion) {
                var oldNormalPrefixLength = MarkdownParseUtilities.GetAllPrefixesLength(
                    lineTextAfterDeletion, out var _);
                var newNormalPrefixLength = MarkdownParseUtilities.GetAllPrefixesLength(
                    lineTextAtRangeStart, out var _);
                bool isTextAddedToOtherLine = rangeStartLine != this.CursorState.SelectionStart.LogicalLineNumber;
                bool orphanedEmptyLinePrefix = rangeStartLine == this.CursorState.SelectionStart.LogicalLineNumber &&
                    paragraphTypeAfterDeletion == paragraphTypeAfterRangeStart && string.IsNullOrEmpty(
                        lineTextAtRangeStart.Substring(newNormalPrefixLength));
                bool textWasBrokenIntoNewLine = orphanedEmptyLinePrefix ||
                    isTextAddedToOtherLine;
                if (!textWasBrokenIntoNewLine) {
                    bool keepsTypeOfRangeEnd = this.CursorState.SelectionStart.LogicalLineNumber ==
                        this.CursorState.SelectionEnd.LogicalLineNumber &&
                        paragraphTypeAfterDeletion == paragraphTypeAtRangeEnd;
                    bool horizontalRuleBecameNormal = paragraphTypeAtRangeStart == ParagraphType.HR &&
                        paragraphTypeAfterDeletion == ParagraphType.Normal;
                    bool pageBreakWasRemoved = Keza.Model.MarkdownParseUtilities.IsPageBreak(lineTextAtRangeStart) &&
                        !Keza.Model.MarkdownParseUtilities.IsPageBreak(lineTextAfterDeletion);
                    // In any other case where the edit exposed a longer prefix ending in a space,
                    // a backslash is inserted before that space. For example, if backspacing "x"
                    // out of "x# Title" leaves "# Title" with a two-character prefix, the
                    // backslash lands at offset 1. An unexplained change that does not fit this
                    // pattern throws, carrying both texts.
                    if (!keepsTypeOfRangeEnd && !horizontalRuleBecameNormal && !pageBreakWasRemoved &&
                            oldNormalPrefixLength >= newNormalPrefixLength) {
                        if (oldNormalPrefixLength > newNormalPrefixLength &&
                                lineTextAfterDeletion[oldNormalPrefixLength - 1] == ' ') {
                            // escape the prefix so that the line keeps its former paragraph type
                            this.Document.InsertText(
                                new TextPosition(this.CursorState.SelectionStart.LogicalLineNumber,
                                    oldNormalPrefixLength - 1), "\\", this.CursorState, out var _, out var _, false);
                        } else {
                            throw new Exception($"Unexpected paragraph type change. Old text:\n{lineTextAtRangeStart}\nNew text:\n{lineTextAfterDeletion}\n");
                        }
                    }
                }
            }
            this.Document.StopGroupingActions(this.CursorState,
                $"{nameof(PerformActionAndPreventInadvertentParagraphTypeChange)}");
        }

        /// <summary>
        /// A hidden cursor line blocks insertion and reports no extra actions. Automation inserts
        /// straight through the sheet without the paragraph-type check, while user input goes
        /// through that check. The result is first held in a local because a lambda cannot assign
        /// an out parameter of the enclosing method.
        /// </summary>
        public void InsertTextReplacingSelection(string text, out bool extraActionsTaken, bool isAutomation = false) {
            if (this.IsCursorOnCollapsedLine) {
                extraActionsTaken = false;
                return;
            }
            bool extraActionsTakenResult = false;

            if (isAutomation) {
                this.ActiveKezaSheet.InsertTextReplacingSelection(text, out
                    extraActionsTakenResult, out bool ignoreParagraphTypeChange, isAutomation);
            } else {
                this.PerformActionAndPreventInadvertentParagraphTypeChange(
                        (out bool ignoreParagraphTypeChange) => {
                            this.ActiveKezaSheet.InsertTextReplacingSelection(text, out extraActionsTakenResult,
                                out ignoreParagraphTypeChange, isAutomation);
                        });
            }
            extraActionsTaken = extraActionsTakenResult;
        }

        /// <summary>
        /// Each table row is one logical line, so inside a cell the rule is wrapped in the
        /// document's newline tags instead of raw newlines. Elsewhere the rule gets a line of its
        /// own between two newlines.
        /// </summary>
        public void InsertHorizontalRule() {
            if (this.Document.IsRangeInTableCell(this.CursorState.SelectionStart, this.CursorState.SelectionEnd)) {
                this.InsertTextReplacingSelection(MarkdownParseUtilities.NewlineTag + "---" + MarkdownParseUtilities.NewlineTag, out var _);
            } else {
                this.InsertTextReplacingSelection("\n---\n", out var _);
            }
        }

        /// <summary>
        /// Inserts a fixed sample block formula at the selection. Nothing is inserted on code
        /// lines.
        /// </summary>
        public void InsertMathExpression() {
            if (this.Document.IsCode(this.CursorState.SelectionStart.LogicalLineNumber)) {
                return;
            }
            var text = @"$$c = \sqrt{a^2+b^2}$$";
            this.InsertTextReplacingSelection(text, out var _);
        }

        public string GetTextShortcutResult(string possibleShortcut, CursorState cursorState, out bool extraActionsTaken, out bool ignoreParagraphTypeChange) {
            return this.ActiveKezaSheet.GetTextShortcutResult(
                possibleShortcut,
                cursorState,
                out extraActionsTaken,
                out ignoreParagraphTypeChange);
        }

        /// <summary>
        /// The sheet handles the cancel first, and only then are CancelRequested listeners told.
        /// </summary>
        public void OnCancelRequested() {
            this.ActiveKezaSheet.CancelRequested();
            this.CancelRequested?.Invoke(this, new EventArgs());
        }

        public void SwitchSelectionJustification() {
            this.ActiveKezaSheet.SwitchSelectionJustification();
        }

        public void SetJustification(Justification newJustification) {
            this.ActiveKezaSheet.SetJustification(newJustification);
        }

        /// <summary>
        /// Every paste overload returns without changes when the cursor sits on a hidden line.
        /// </summary>
        public void Paste(string text, bool plainTextOnly) {
            if (this.IsCursorOnCollapsedLine)
                return;

            this.ActiveKezaSheet.Paste(text, plainTextOnly);
        }

        public void Paste(SKBitmap image) {
            if (this.IsCursorOnCollapsedLine)
                return;

            this.ActiveKezaSheet.Paste(image);
        }

        public void PasteText(string text, bool plainTextOnly) {
            if (this.IsCursorOnCollapsedLine)
                return;

            this.ActiveKezaSheet.PasteText(text, plainTextOnly);
        }

        public void PastedUrlChangedToPageTitleHandler(object sender, EventArgs e) {
            this.PastedUrlChangedToPageTitle?.Invoke(sender, e);
        }

        public void PasteHtml(string html, bool ignoreColors) {
            if (this.IsCursorOnCollapsedLine)
                return;

            this.ActiveKezaSheet.PasteHtml(html, ignoreColors);
        }

        public void PasteFtls(List<FormattedTextLine> clipboardFtls) {
            if (this.IsCursorOnCollapsedLine)
                return;

            this.ActiveKezaSheet.PasteFtls(clipboardFtls);
        }

        /// <summary>
        /// Prepares text for the clipboard. Newline tags outside table lines are replaced, the
        /// optional callback runs, and each link tag is rewritten as its name without brackets
        /// followed by its target in parentheses: groups "[Notes]" and "X" give "Notes (X)".
        /// Matches are recomputed after each rewrite because Replace changes every occurrence of
        /// that match text and shifts later positions.
        /// </summary>
        public string ProcessTextBeforeCopyingToClipboard(string text) {
            text = Keza.Model.MarkdownParseUtilities.ReplaceNewlineTagsWhenNotInsideOfATableLine(text);
            if (this.ProcessTextBeforeCopyingToClipboardCallback != null) {
                text = this.ProcessTextBeforeCopyingToClipboardCallback.Invoke(text);
            }

            List<TagLocator.TagMatch> matches = LinkTagLocator.Matches(text);
            while (matches.Count > 0) {
                TagLocator.TagMatch match = matches[0];
                string newValue = match.Groups[1].Value.Trim('[', ']') + " (" + match.Groups[2].Value + ")";
                text = text.Replace(match.Value, newValue);
                matches = LinkTagLocator.Matches(text);
            }
            return text;
        }

        public void InsertTextReplacingRange(string text, TextPosition start, TextPosition end, out bool extraActionsTaken, bool ignoreBounds = false) {
            this.ActiveKezaSheet.InsertTextReplacingRange(text, start, end, out extraActionsTaken, ignoreBounds);
        }

        public virtual void MoveCursor(MoveCursorCommand command, bool extendSelection, bool triggerScroll) {
            this.ActiveKezaSheet.MoveCursor(command, extendSelection, triggerScroll);
        }

        public void MoveCursor(TextPosition position, bool extendSelection, bool triggerScroll) {
            this.ActiveKezaSheet.MoveCursor(position, extendSelection, triggerScroll);
        }

        public TextPosition GetTextPositionAfterMoveCursorCommand(MoveCursorCommand command, TextPosition startPosition) {
            return this.ActiveKezaSheet.GetTextPositionAfterMoveCursorCommand(command, startPosition);
        }

        public bool IsPositionAtBoundaryInDirection(TextPosition pos, MoveCursorCommand command) {
            return this.ActiveKezaSheet.IsPositionAtBoundaryInDirection(pos, command);
        }

        public bool IsPositionWithinTextUnitInDirection(TextPosition pos, MoveCursorCommand command) {
            return this.ActiveKezaSheet.IsPositionWithinTextUnitInDirection(pos, command);
        }

        public void GetRangeEnclosingPosition(TextPosition pos, MoveCursorCommand command, out TextPosition start, out TextPosition end) {
            this.ActiveKezaSheet.GetRangeEnclosingPosition(pos, command, out start, out end);
        }

        /// <summary>
        /// Uses the field directly instead of MasterKezaSheet, so it reaches the master sheet even
        /// if a subclass overrides either sheet property.
        /// </summary>
        public void MaybeScrollBasedOnCursorLocation() {
            this.kezaSheet.MaybeScrollBasedOnCursorLocation();
        }

        /// <summary>
        /// A cursor whose left edge is on a hidden line blocks deletes, inserts, pastes and
        /// transposes, so edits do not land in collapsed text.
        /// </summary>
        private bool IsCursorOnCollapsedLine {
            get { return this.IsHidden(this.CursorState.Left.LogicalLineNumber); }
        }

        /// <summary>
        /// Swaps the character before the cursor with the one after it. The selection first
        /// collapses to its left edge; at a section start the cursor moves one character right, and
        /// at a section end one character left. Example with "abc" and the cursor after "b": "b" is
        /// read, deleted to leave "a|c", the cursor moves past "c", and "b" is inserted, giving
        /// "acb". Sections with fewer than two characters are left alone. The sheet is called
        /// directly, so no paragraph-type check applies.
        /// </summary>
        public void TransposeAdjacentCharacters() {
            if (this.IsCursorOnCollapsedLine) {
                return;
            }
            TextPosition leftTextPosition = this.CursorState.Left;

            if (this.Document.GetCharacterCount(this.Document.GetSectionId(leftTextPosition)) < 2) {
                return;
            }

            var cursorInfo = new CursorInfo();
            cursorInfo.Left = leftTextPosition;
            cursorInfo.Right = leftTextPosition;
            cursorInfo.Select = leftTextPosition;
            this.ActiveKezaSheet.SetCursorState(new CursorState(cursorInfo), false);

            Guid sectionId = this.Document.GetSectionId(leftTextPosition);
            if (leftTextPosition == this.Document.StartPosition(sectionId)) {
                this.ActiveKezaSheet.MoveCursor(MoveCursorCommand.RightCharacter, false, true);
                leftTextPosition = this.CursorState.Left;
            } else if (leftTextPosition == this.Document.EndPosition(sectionId)) {
                this.ActiveKezaSheet.MoveCursor(MoveCursorCommand.LeftCharacter, false, true);
                leftTextPosition = this.CursorState.Left;
            }

            TextPosition secondToLastPosition = this.GetTextPositionAfterMoveCursorCommand(MoveCursorCommand.LeftCharacter, leftTextPosition);

            string secondToLastCharacter = this.ActiveKezaSheet.Document.GetTextRange(secondToLastPosition, leftTextPosition, false);
            this.ActiveKezaSheet.DeleteNextToCursor(true, false, false);
            this.ActiveKezaSheet.MoveCursor(MoveCursorCommand.RightCharacter, false, true);
            this.ActiveKezaSheet.InsertTextReplacingSelection(secondToLastCharacter, out var extraActionsTaken, out var ignoreParagraphTypeChange, false);

        }

        public void TryCenterSelectionInView(float height) {
            this.ActiveKezaSheet.TryCenterSelectionInView(height);
        }

        public void SelectAdjacentText(bool doNothingIfSurroundedByWhitespaceOrTablePipes, bool skipAnimation) {
            this.ActiveKezaSheet.SelectAdjacentText(doNothingIfSurroundedByWhitespaceOrTablePipes, skipAnimation);
        }

        public void DeselectWhitespaceAndPunctuation() {
            this.ActiveKezaSheet.DeselectWhitespaceAndPunctuation();
        }

        public void DeselectWhitespace() {
            this.ActiveKezaSheet.DeselectWhitespace();
        }

        #endregion Command Methods

        #region Support

        public List<SKRect> GetRectsCoveringRange(TextPosition startPosition, TextPosition endPosition) {
            return this.ActiveKezaSheet.GetRectsCoveringRange(startPosition, endPosition);
        }

        public virtual SKRect GetCursorRectFromTextPosition(TextPosition textPosition) {
            return this.ActiveKezaSheet.GetCursorRectFromTextPosition(textPosition);
        }

        public virtual TextPosition GetTextPositionAtPoint(SKPoint point, bool validatePosition) {
            return this.ActiveKezaSheet.GetTextPositionFromPoint(point.X, point.Y, validatePosition);
        }

        #endregion Support

        #region Command Methods

        public virtual void OnPointerDown(float x, float y, int clickCount, int buttonNumber,
            bool isShift, bool isControl, bool isAlt, bool isCmd, bool interactiveControlsOnly,
            SKPoint pointerLocation, out bool didActionResult) {
            this.ActiveKezaSheet.OnPointerDown(x, y, clickCount, buttonNumber, isShift, isControl, isAlt, isCmd,
                interactiveControlsOnly, pointerLocation, out didActionResult);
        }

        public void OnPointerDrag(float x, float y) {
            this.ActiveKezaSheet.OnPointerDrag(x, y);
        }


        public bool IsDraggingSelection {
            get { return this.ActiveKezaSheet.IsDraggingSelection; }
        }

        /// <summary>
        /// Refreshes the tile set for the new bounds, then sends the sheet a pointer move at the
        /// given point with isScroll true.
        /// </summary>
        public virtual void BoundsChanged(float x, float y) {
            this.EnsureFullCanvasCoverage();
            this.OnPointerMoved(x, y, false, false, false, false, true);
        }

        public virtual void OnPointerMoved(float x, float y, bool isShift, bool isControl, bool isAlt, bool isCmd, bool isScroll) {
            this.ActiveKezaSheet.OnPointerMoved(x, y, isShift, isControl, isAlt, isCmd, isScroll);
        }

        public virtual void OnPointerExited() {
            this.ActiveKezaSheet.OnPointerExited();
        }

        /// <summary>
        /// After the sheet has handled the release, fires any focus event that
        /// HasKeyboardFocus_Internal held back while the pointer was down, then clears the flag.
        /// </summary>
        public virtual void OnPointerUp(float x, float y) {
            this.ActiveKezaSheet.OnPointerUp(x, y);
            if (this.fireFocusChangedEventWhenPointerIsUp) {
                this.FireFocusChangedEvent();
                this.fireFocusChangedEventWhenPointerIsUp = false;
            }
        }

        /// <summary>
        /// The first resize creates the sheet; later ones reset its width and tiles. Width and
        /// Height are stored first because SetupMasterKezaSheet, PositionSheet and the tile code
        /// read them.
        /// </summary>
        public virtual void OnResized(int width, int height) {
            this.Width = width;
            this.Height = height;

            if (this.MasterKezaSheet == null) {

                this.SetupMasterKezaSheet();
            } else {
                this.PositionSheet();
                this.EnsureFullCanvasCoverage();
            }
        }
        protected int Width;
        protected int Height;

        /// <summary>
        /// Order matters here. kezaSheet is assigned before EnsureFullCanvasCoverage, which reads
        /// MasterKezaSheet.TotalHeight. The sheet is sized and tiled before its Scale and Init are
        /// applied, and the page-title event is hooked last.
        /// </summary>
        protected void SetupMasterKezaSheet() {
            this.kezaSheet = new KezaSheet(this, this.KezaWrapperView, this.Document,
                this.KezaWrapperView.GetSpellChecker(), this.ViewTypefaceInfo, true);
            this.kezaSheet.TextRecognizer = this.TextRecognizer;
            this.PositionSheet();
            this.EnsureFullCanvasCoverage();
            this.kezaSheet.Scale = this.Scale;
            this.kezaSheet.Init(this.IsOffscreen);
            this.kezaSheet.FadeIn(0);
            this.kezaSheet.PastedUrlChangedToPageTitle += PastedUrlChangedToPageTitleHandler;

        }

        /// <summary>
        /// Converts the stored UI width to sheet units: a 500-wide view with UiToLogicalScale 2
        /// gives a 1000-wide sheet.
        /// </summary>
        private void PositionSheet() {
            this.MasterKezaSheet.SetWidth((int)(this.Width * this.KezaWrapperView.UiToLogicalScale));
        }

        /// <summary>
        /// Shifts the visible rect by a multiple of its own height and asks the wrapper to make
        /// that rect visible. With an 800-high view, 1 moves 800 down and -0.5 moves 400 up.
        /// </summary>
        public void ScrollByPage(float pageCount) {
            var visibleRect = this.KezaWrapperView.GetVisibleRect();
            var scrollDistance = visibleRect.Height * pageCount;
            this.KezaWrapperView.EnsureVisible(new SKRect(
                visibleRect.Left,
                visibleRect.Top + scrollDistance,
                visibleRect.Right,
                visibleRect.Bottom + scrollDistance));
        }

        /// <summary>
        /// Keeps a band of tiles covering the visible rect plus one tile span above and below,
        /// clipped to the document height, and runs synchronously on the main thread. A visible
        /// rect shorter than VisibleHeight is first stretched to it. Example with a span of 1000
        /// and a visible rect from 2500 to 3200 in a 10000-high document: the band is 1500..4200,
        /// widened to 1000..5000, so tiles at 1000, 2000, 3000 and 4000 are created or reframed.
        /// </summary>
        protected virtual void EnsureFullCanvasCoverage() {
            if (!this.KezaWrapperView.IsReady) {
                return;
            }
            KezaWrapperView.KezaInvokeOnMainThreadAndWait(() => {
                this.KezaWrapperView.UpdateVisibleRect();
                var visibleRect = this.KezaWrapperView.GetVisibleRect();
                if (visibleRect.Height < this.KezaWrapperView.VisibleHeight) {
                    visibleRect.Bottom = visibleRect.Top + this.KezaWrapperView.VisibleHeight;
                }
                // NOTE - KezaViewConstants.MaxCanvasHeight defines how tiled these are
                int innerCanvasSpan = (int)(KezaViewConstants.MaxCanvasHeight / this.KezaWrapperView.UiToLogicalScale);
                int containerCanvasMin = (int)Math.Max(0, visibleRect.Top - innerCanvasSpan);
                int containerCanvasMax = (int)Math.Min(this.MasterKezaSheet.TotalHeight /
                    this.KezaWrapperView.UiToLogicalScale, visibleRect.Bottom + innerCanvasSpan);
                // Integer division rounds the lower bound down and the upper bound up to tile
                // multiples: 1500 / 1000 * 1000 = 1000, and (4200 + 999) / 1000 * 1000 = 5000.
                containerCanvasMin = containerCanvasMin / innerCanvasSpan * innerCanvasSpan;
                containerCanvasMax = (containerCanvasMax + innerCanvasSpan - 1) / innerCanvasSpan * innerCanvasSpan;
                for (int j = containerCanvasMin; j < containerCanvasMax; j += innerCanvasSpan) {
                    if (!this.kezaCanvasViews.ContainsKey(j))
                        this.kezaCanvasViews[j] = this.KezaWrapperView.AddKezaCanvasView(this.MasterKezaSheet);
                    this.KezaWrapperView.SetKezaCanvasViewFrame(this.kezaCanvasViews[j], new SKRect(0, j, this.Width, j + innerCanvasSpan));
                }
                // Tiles outside the band are collected first and removed afterward, because a
                // Dictionary cannot be changed while it is enumerated. Every tile that remains is
                // then asked to redraw its full area.
                var keysToRemove = new List<int>();
                foreach (int key in this.kezaCanvasViews.Keys) {
                    if (key < containerCanvasMin || key > containerCanvasMax) {
                        this.KezaWrapperView.RemoveKezaCanvasView(this.kezaCanvasViews[key]);
                        keysToRemove.Add(key);
                    }
                }
                foreach (var key in keysToRemove) {
                    this.kezaCanvasViews.Remove(key);
                }
                foreach (var key in this.kezaCanvasViews.Keys) {
                    var displayRes = new SKRect(0, 0, this.Width, KezaViewConstants.MaxCanvasHeight);
                    (this.kezaCanvasViews[key]).SetNeedsDisplay(displayRes);
                }
            });
        }

        /// <summary>
        /// Undo and redo are both refused while note generation runs. While generation waits for
        /// confirmation, they instead raise PulseNoteGenConfirmToolbarRequested.
        /// </summary>
        public void PerformRedo() {
            if (this.IsNoteGenerationPendingConfirmation) {
                this.PulseNoteGenConfirmToolbarRequested?.Invoke(this, EventArgs.Empty);
                return;
            }
            if (this.IsNoteGenerationInProgress) {
                return;
            }
            this.ActiveKezaSheet.PerformRedo();
        }

        public void PerformUndo() {
            if (this.IsNoteGenerationPendingConfirmation) {
                this.PulseNoteGenConfirmToolbarRequested?.Invoke(this, EventArgs.Empty);
                return;
            }
            if (this.IsNoteGenerationInProgress) {
                return;
            }
            this.ActiveKezaSheet.PerformUndo();
        }

        #endregion Command Methods

        #endregion Public Methods

        #region Event Handlers

        /// <summary>
        /// Listeners receive the new state, the old state and whether text changed. Table controls
        /// are re-evaluated because the cursor may have entered or left a table.
        /// </summary>
        public virtual void OnCursorStateChanged(KezaSheet source, CursorState oldCursorState,
                                              bool wasTextModifiedDuringCursorStateChange) {
            this.CursorStateChanged?.Invoke(this, new CursorStateChangedEventArgs(
                this.CursorState, oldCursorState, wasTextModifiedDuringCursorStateChange));
            CheckIfTableControlsShouldDisplay();
        }

        /// <summary>
        /// Controls show only when the document is editable, the selection's start line is a table
        /// with table info in the view cache, and the whole selection lies within that table's
        /// start and end lines. In every other case they are hidden.
        /// </summary>
        void CheckIfTableControlsShouldDisplay() {
            if (!this.Document.IsReadOnly && this.Document.IsTable(this.CursorState.SelectionStart.LogicalLineNumber) &&
                this.ActiveKezaSheet.ViewInfoCache != null) {


                var tableInfo = this.ActiveKezaSheet.ViewInfoCache?.GetTableInfo(this.CursorState.SelectionStart.LogicalLineNumber);
                if (tableInfo == null) {
                    this.HideTableControls();
                    return;
                }

                if (this.CursorState.SelectionStart.LogicalLineNumber >= tableInfo.StartLine &&
                    this.CursorState.SelectionEnd.LogicalLineNumber <= tableInfo.EndLine) {
                    this.ShowTableControls(tableInfo.StartLine);
                } else
                    this.HideTableControls();
            } else
                this.HideTableControls();
        }

        /// <summary>
        /// True only when table controls are enabled in preferences, the given start line is the
        /// one currently showing controls, and the selection is not out of bounds.
        /// </summary>
        public bool AreTableControlShowing(int startingLineOfTable) {
            var selectionOutOfBounds = this.Document.IsOutOfBoundsRange(
                this.CursorState.SelectionStart, this.CursorState.SelectionEnd, false, false);
            return KezaPreferences.ShowTableControls && this.startingLineOfTableShowingControls == startingLineOfTable && !selectionOutOfBounds;
        }

        public bool AreTableCellsSelected(CursorState cursorState) {
            return this.ActiveKezaSheet.AreTableCellsSelected(cursorState);
        }

        public string GetTextForSelectedTableCells() {
            return this.ActiveKezaSheet.GetTextForSelectedTableCells();
        }


        /// <summary>
        /// Both methods skip the redraw when the state already matches, so repeated cursor moves
        /// within one table do not redraw.
        /// </summary>
        private void ShowTableControls(int startingLineOfTable) {
            if (this.startingLineOfTableShowingControls == startingLineOfTable) {
                return;
            }

            this.startingLineOfTableShowingControls = startingLineOfTable;
            this.SetNeedsDisplay();
        }

        private void HideTableControls() {
            if (this.startingLineOfTableShowingControls == -1) {
                return;
            }

            this.startingLineOfTableShowingControls = -1;
            this.SetNeedsDisplay();
        }


        /// <summary>
        /// A width change marks that the next height update should adjust scrolling. A height-only
        /// change clears the mark, since the comparison runs on every call.
        /// </summary>
        public virtual void OnSuperviewResized(int width, int height) {
            this.NeedsScrollAfterResize = (width != this.lastSuperViewWidth);
            this.lastSuperViewWidth = width;
        }
        private int lastSuperViewWidth;
        protected bool NeedsScrollAfterResize { get; set; } = false;

        /// <summary>
        /// lastHeightSet is the sheet height last sent to the wrapper, and
        /// documentHeightSetDateTime is when it was sent. DateTime.MinValue there means the next
        /// pending change is applied without waiting.
        /// </summary>
        private float lastHeightSet;
        private DateTime documentHeightSetDateTime = DateTime.MinValue;

        /// <summary>
        /// Debounces height changes and does nothing until the sheet has a height. A pending change
        /// newer than the last set is applied once 100 ms have passed since it was flagged, or at
        /// once if no height was set yet. For example, a change flagged at t is skipped on a frame
        /// at t+50 ms and applied on the first frame after t+100 ms. The apply step is posted to
        /// the main thread, so it can run after this frame.
        /// </summary>
        protected virtual void OnSlowTimer(object source, EventArgs e) {
            var ks = this.MasterKezaSheet;
            if (ks == null || ks.TotalHeight == 0) {
                return;
            }
            if (ks.PendingDocumentHeightChangedDateTime > this.documentHeightSetDateTime) {
                if ((DateTime.UtcNow - ks.PendingDocumentHeightChangedDateTime).TotalMilliseconds > 100 ||
                        this.documentHeightSetDateTime == DateTime.MinValue) {
                    // if less than 100ms have passed since PendingDocumentHeightChangedDateTime, then we'll set the height on a future animation frame
                    this.KezaWrapperView.KezaBeginInvokeOnMainThread(() => {
                        this.SetDocumentHeight();
                    });
                }

            } else if (ks.TotalHeight != this.lastHeightSet) {
                // the height has changed, but not due to user interaction.  Reset the timer so we can update the view again during the next animation frame.
                this.documentHeightSetDateTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Applies the height immediately, without the 100 ms wait used by OnSlowTimer.
        /// </summary>
        public void SetInitialDocumentHeight() {
            this.SetDocumentHeight();
        }

        /// <summary>
        /// Records the height, sends the scaled height to the wrapper and timestamps it, then lets
        /// OnDocumentHeightChanged act on the resize flag before that flag is cleared. Resetting
        /// the sheet's pending time to MinValue last keeps OnSlowTimer from applying the same
        /// change again.
        /// </summary>
        protected virtual void SetDocumentHeight() {
            this.lastHeightSet = this.MasterKezaSheet.TotalHeight;
            this.KezaWrapperView.SetDocumentHeight(this.HeightForWrapperView);
            this.documentHeightSetDateTime = DateTime.UtcNow;
            this.OnDocumentHeightChanged(this.NeedsScrollAfterResize);
            this.NeedsScrollAfterResize = false;
            this.MasterKezaSheet.PendingDocumentHeightChangedDateTime = DateTime.MinValue;

        }

        /// <summary>
        /// Sheet height in wrapper units: a 2000-high sheet at scale 1.5 gives 3000.
        /// </summary>
        protected float HeightForWrapperView {
            get { return this.MasterKezaSheet.TotalHeight * this.Scale; }
        }


        /// <summary>
        /// Makes sure tiles exist for the current view, then asks each one to redraw its full tile
        /// area.
        /// </summary>
        public virtual void SetNeedsDisplay() {
            this.EnsureFullCanvasCoverage();
            foreach (var key in this.kezaCanvasViews.Keys) {
                var displayRes = new SKRect(0, 0, this.Width, KezaViewConstants.MaxCanvasHeight);
                this.kezaCanvasViews[key].SetNeedsDisplay(displayRes);
            }
        }

        public virtual void RefreshVisibleLines() {
            this.MasterKezaSheet?.RefreshVisibleLines();
        }

        /// <summary>
        /// A restored scroll position takes precedence once: the flag is cleared and no resize
        /// scroll is made, so the first height update does not move the restored position.
        /// </summary>
        protected virtual void OnDocumentHeightChanged(bool adjustScrollDueToResize) {
            if (this.WasScrollPositionRestored) {
                this.WasScrollPositionRestored = false;
                return;
            }
            if (adjustScrollDueToResize) {
                this.ActiveKezaSheet.ScrollAfterResize();
                this.SetNeedsDisplay();
            }
        }
        protected virtual void OnFastTimer(object source, EventArgs e) {
        }

        /// <summary>
        /// Sends a dirty rect in sheet units to each tile it touches, shifted into that tile's
        /// local coordinates. With key 2000 and UiToLogicalScale 2, the tile's top is 4000, so a
        /// dirty rect from 4100 to 4200 becomes 100..200 on that tile.
        /// </summary>
        public virtual void SetNeedsDisplay(KezaSheet source, SKRect dirtyRect) {
            foreach (var key in this.kezaCanvasViews.Keys.ToList()) { // store to list so that we can set needs display while iterating through
                var topOfCanvas = key * this.KezaWrapperView.UiToLogicalScale;
                var rectForCanvas = new SKRect {
                    Left = 0,
                    Top = topOfCanvas,
                    Right = this.Width,
                    Bottom = topOfCanvas + KezaViewConstants.MaxCanvasHeight
                };
                if (rectForCanvas.IntersectsWith(dirtyRect)) {
                    var modifiedDirtyRect = dirtyRect;
                    modifiedDirtyRect.Top -= topOfCanvas;
                    modifiedDirtyRect.Bottom -= topOfCanvas;
                    this.kezaCanvasViews[key].SetNeedsDisplay(modifiedDirtyRect);
                }
            }
        }


        #endregion Event Handlers

        #region TabKeyPressed

        public void TabKeyPressed(bool leftward) {
            this.ActiveKezaSheet.TabKeyPressed(leftward);
        }

        #endregion TabKeyPressed

        #region Find And Replace

        public int SearchResultCount {
            get { return this.MasterKezaSheet.SearchResultCount; }
        }

        public bool IsSearchActive {
            get { return this.MasterKezaSheet.IsSearchActive; }
        }

        public bool IsSearchResultSelected {
            get { return this.MasterKezaSheet.IsSearchResultSelected; }
        }

        public SKRect GetCharacterRect(TextPosition position) {
            return this.ActiveKezaSheet.GetCharacterRect(position);
        }

        /// <summary>
        /// MarkText and UnmarkText copy the current cursor info and change only the mark range,
        /// then set it with animation, so the selection and caret stay where they were.
        /// </summary>
        public void MarkText(TextPosition start, TextPosition end) {
            var cursorInfo = new CursorInfo();
            cursorInfo.Set(this.MasterKezaSheet.CursorState);
            cursorInfo.MarkStart = start;
            cursorInfo.MarkEnd = end;
            this.MasterKezaSheet.SetCursorState(new CursorState(cursorInfo), true);
        }

        public void UnmarkText() {
            var cursorInfo = new CursorInfo();
            cursorInfo.Set(this.MasterKezaSheet.CursorState);
            cursorInfo.UnmarkText();
            this.MasterKezaSheet.SetCursorState(new CursorState(cursorInfo), true);
        }

        /// <summary>
        /// start becomes the anchor (Select) and end becomes the caret (both Left and Right), so
        /// the caret lands on end whichever side start is on. The state is set on the master sheet.
        /// </summary>
        public void SetSelection(TextPosition start, TextPosition end, bool shouldAnimate = false) {
            var cursorInfo = new CursorInfo();
            cursorInfo.Set(this.MasterKezaSheet.CursorState);
            cursorInfo.Select = start;
            cursorInfo.Left = cursorInfo.Right = end;
            this.SetCursorState(new CursorState(cursorInfo), shouldAnimate);
        }

        public void SelectSection(Guid sectionId) {
            TextPosition start, end;
            this.Document.GetSectionRange(sectionId, false, out start, out end);
            this.SetSelection(start, end, false);
        }

        public void SetCursorState(CursorState cursorState, bool shouldAnimate) {
            this.MasterKezaSheet.SetCursorState(cursorState, shouldAnimate);
        }

        /// <summary>
        /// Moves the caret (Left) to the selection's start and keeps the rest of the cursor info.
        /// </summary>
        public void SplitCursorToStartAndEnd() {
            var cursorInfo = new CursorInfo();
            cursorInfo.Set(this.CursorState);
            cursorInfo.Left = cursorInfo.SelectionStart;
            this.SetCursorState(new CursorState(cursorInfo), false);
        }
        /// <summary>
        /// A null link returns false. Otherwise the wrapper handles the click and its result is
        /// returned.
        /// </summary>
        public bool OnLinkClicked(string link, float x, float y, TextPosition positionAtPoint) {
            if (link == null) {
                return false;
            }
            return this.KezaWrapperView.OnLinkClicked(link, x, y, positionAtPoint, false);
        }

        /// <summary>
        /// Only anchors of the form "heading-N" are handled. Anything else, or a heading number
        /// whose line number is negative, is only logged.
        /// </summary>
        public void ScrollToAnchor(string anchor) {
            int number;
            if (anchor.StartsWith("heading-", StringComparison.InvariantCulture) && int.TryParse(anchor.Substring("heading-".Length), out number)) {
                int lineNumber = this.Document.GetLineNumberForHeadingNumber(number);
                if (lineNumber >= 0) {
                    this.ActiveKezaSheet.ScrollLineToTop(lineNumber);
                } else {
                    logger.Warn(LogMessage.Create($"Heading number {number} does not exist."));
                }
            } else {
                logger.Warn(LogMessage.Create("Invalid anchor: " + anchor));
            }
        }

        public bool OnImageClicked(string address, float x, float y,
                               TextPosition positionAtPoint, int clickCount) {
            return this.KezaWrapperView.OnImageClicked(address, x, y, positionAtPoint, clickCount);
        }

        /// <summary>
        /// Returns the rects covered by the rendered sheet.
        /// </summary>
        /// <returns>The sheet rects.</returns>
        public virtual List<SKRect> GetSheetRects() {
            var result = new List<SKRect>();
            // A single rect spans the sheet's full width and total height, regardless of which
            // part is visible.
            var displayRes = new SKRect(0, 0, this.Width, this.MasterKezaSheet.TotalHeight);
            result.Add(displayRes);
            return result;
        }

        #endregion Find And Replace

        #region HeadingLinesTypes

        /// <summary>
        /// Both maps are replaced by the theme's own dictionaries in ReapplyTheme. Paragraph types
        /// missing from them fall back to HeadingLinesType.None and Justification.Default.
        /// </summary>
        private Dictionary<ParagraphType, HeadingLinesType> HeadingLinesTypeDict = new Dictionary<ParagraphType, HeadingLinesType>();
        private Dictionary<ParagraphType, Justification> JustificationDict = new Dictionary<ParagraphType, Justification>();

        public HeadingLinesType GetHeadingLinesType(ParagraphType paragraphType) {
            if (this.HeadingLinesTypeDict.ContainsKey(paragraphType)) {
                return this.HeadingLinesTypeDict[paragraphType];
            }

            return HeadingLinesType.None;
        }

        public Justification GetJustification(ParagraphType paragraphType) {
            if (this.JustificationDict.ContainsKey(paragraphType)) {
                return this.JustificationDict[paragraphType];
            }

            return Justification.Default;
        }

        public Justification GetTableCellDefaultJustification(TextPosition position) {
            return this.MasterKezaSheet.GetTableCellDefaultJustification(position);
        }

        #endregion HeadingLinesTypes


        #region Particular Methods

        /// <summary>
        /// Searching runs on MasterKezaSheet, while selecting and replacing results go through
        /// ActiveKezaSheet.
        /// </summary>
        public void Search(string targetString, bool searchTags, bool caseSensitive, bool wholeWordsOnly) {
            this.MasterKezaSheet.Search(
                targetString,
                searchTags,
                caseSensitive,
                wholeWordsOnly);
        }

        public void SearchWithRegEx(string regExString, bool searchTags, bool caseSensitive) {
            this.MasterKezaSheet.SearchWithRegEx(
                regExString,
                searchTags,
                caseSensitive);
        }

        public void SelectSearch(SearchDirection direction) {
            this.ActiveKezaSheet.SelectSearch(direction);
        }

        public void ClearSearch() {
            this.MasterKezaSheet.ClearSearch();
        }

        public void ReplaceSelectedSearchResult(string text) {
            this.ActiveKezaSheet.ReplaceSelectedSearchResult(text);
        }

        public void ReplaceAllSearchResults(string text) {
            this.ActiveKezaSheet.ReplaceAllSearchResults(text);
        }

        /// <summary>
        /// Turns the view into a read-only Markdown viewer: markup hidden, caret hidden, spellcheck
        /// off, no hover highlight and an arrow pointer. Setting HideSystemText here also validates
        /// the cursor position.
        /// </summary>
        public void ConfigureForReadonlyMarkdown() {
            this.Document.DocumentType = DocumentType.Markdown;
            this.Document.IsReadOnly = true;
            this.HideSystemText = true;
            this.HideCursor = true;
            this.IsSpellcheckEnabled = false;
            this.DisableLineHighlightOnHover = true;
            this.DoNotShowTextCursor = true;
        }

        public void GetLinkAt(TextPosition position, out string name, out string address, out TextPosition startLinkPosition, out TextPosition endLinkPosition, out bool isImplictLink) {

            this.MasterKezaSheet.GetLinkAt(position, out name, out address,
                out startLinkPosition, out endLinkPosition, out isImplictLink);
        }

        public void ReplaceLinkAt(TextPosition position, string name, string address) {
            this.MasterKezaSheet.ReplaceLinkAt(position, name, address);
        }

        public bool CanInsertLinkAt(TextPosition start, TextPosition end) {
            return this.MasterKezaSheet.CanInsertLinkAt(start, end);
        }

        public void InsertLinkAt(TextPosition start, TextPosition end, string name, string address) {
            this.MasterKezaSheet.InsertLinkAt(start, end, name, address);
        }

        public void ChangeIndent(int delta) {
            this.MasterKezaSheet.ChangeIndent(delta);
        }

        public void MoveSelectionLines(int delta) {
            this.MasterKezaSheet.MoveSelectionLines(delta);
        }

        public SKColor GetBackgroundColorAtPosition(TextPosition pos) {
            return this.MasterKezaSheet.GetBackgroundColorAtPosition(pos);
        }

        public SKColor GetColorAtPosition(TextPosition pos) {
            return this.MasterKezaSheet.GetColorAtPosition(pos);
        }

        public string GetFontFamilyAtPosition(TextPosition pos) {
            return this.MasterKezaSheet.GetFontFamilyAtPosition(pos);
        }

        public float GetTextEmSizeAtPosition(TextPosition pos) {
            return this.MasterKezaSheet.GetTextEmSizeAtPosition(pos);
        }

        /// <summary>
        /// A null theme becomes a default Theme. For print, the colour change is made on a clone of
        /// the theme, not on the object passed in, and the result is applied through ReapplyTheme.
        /// </summary>
        public virtual void SetTheme(Theme theme, bool setBlackOnWhitePage) {
            this.CurrentTheme = theme ?? new Theme();
            if (setBlackOnWhitePage) {
                this.CurrentTheme = this.CurrentTheme.Clone();
                this.CurrentTheme.ModifyColorsForPrint();
            }
            this.ReapplyTheme();
        }

        /// <summary>
        /// Builds new colours and typeface info from the theme and swaps the colour field at once.
        /// The wrapper colour update, the typeface assignment and the line refresh are posted to
        /// the main thread and run later. The static table-control pictures are cleared at the end
        /// so they are not reused with the previous colours.
        /// </summary>
        public virtual void ReapplyTheme() {
            var theme = this.CurrentTheme;
            var kezaColors = new KezaColors();
            var vti = new ViewTypefaceInfo(
                TypefaceManager.Instance.DefaultVariableWidthFontFamily,
                KezaViewConstants.NormalLineWeight);
            if (theme != null) {
                theme.ApplyTo(kezaColors);
                this.HeadingLinesTypeDict = theme.HeadingLinesTypeDict;
                this.JustificationDict = theme.JustificationDict;
                vti.ApplyTheme(theme);
            }
            this.kezaColors = kezaColors;
            this.KezaWrapperView.KezaBeginInvokeOnMainThread(() => {
                this.KezaWrapperView.UpdateColors();
                this.ViewTypefaceInfo = vti;
                this.RefreshVisibleLines();
            });

            TableInsertCommandButton.ClearInsertPicture();
            TableInsertCommandButton.ClearHoveredInsertPicture();
            MainTableControl.ClearColumnControlPicture();
            MainTableControl.ClearRowControlPicture();
            TableButton.ClearPicture();
        }

        public void OnAddedLocalImageAsset(string absolutePath) {
            AddedLocalImageAsset?.Invoke(this, new AddedLocalImageAssetEventArgs(absolutePath));
        }

        public void ShowAnalogCursorAt(SKPoint point) {
            this.ActiveKezaSheet.ShowAnalogCursorAt(point);
        }

        public void HideAnalogCursor() {
            this.ActiveKezaSheet.HideAnalogCursor();
        }

        /// <summary>
        /// True only for a non-blank word when a spell checker exists, spellcheck is on and the
        /// checker reports the word as misspelled.
        /// </summary>
        public bool IsSpellcheckCorrectionAvailable(string word) {
            if (string.IsNullOrWhiteSpace(word)) {
                return false;
            }
            var spellChecker = this.KezaWrapperView.GetSpellChecker();
            return spellChecker != null && this.IsSpellcheckEnabled &&
                !spellChecker.IsSpelledCorrectly(word);
        }

        public Func<string, string> LocateMissingFile { get; set; }
        public DragFeedbackHandler OverrideDragFeedback { get; set; }
        public Action<float, float, TableControl> ShowTableContextMenu { get; set; }
        public Action<float, float, TableControl> TableButtonClicked { get; set; }
        public Func<object, bool> OverrideCompleteDragOperation { get; set; }
        public Func<byte[], string[]> OverrideGetAttachmentsLocationFromBytes { get; set; }
        public Action<long> NotifyUserAddedImageIsTooLarge { get; set; }
        public Func<string, string> ProcessTextBeforeCopyingToClipboardCallback { get; set; }
        public GetLinkPreviewHandler OverrideGetLinkPreview { get; set; }
        #endregion

        #region OCR SUPPORT

        public RecognizedTextInfo GetRecognizedTextInfoAtPosition(TextPosition pos) {

            return this.MasterKezaSheet.GetRecognizedTextInfoAtPosition(pos);
        }
        #endregion

        #region Methods which are moved here from KezaSheet due to the confusion with KezaSheet.SimpleOrganizer

        public void ResetDocumentOutlineStatus() {
            this.DocumentOutlineStatus.Reset();
        }

        public bool IsCollapsed(int logicalLineNumber) {
            return this.DocumentOutlineStatus.IsCollapsed(logicalLineNumber);
        }

        /// <summary>
        /// Flips the line between collapsed and expanded, then validates the cursor so it leaves
        /// any line the collapse hid.
        /// </summary>
        public void ToggleCollapse(int logicalLineNumber, bool animate = true) {
            if (this.IsCollapsed(logicalLineNumber))
                this.DocumentOutlineStatus.ExpandLine(logicalLineNumber, animate);
            else
                this.DocumentOutlineStatus.CollapseLine(logicalLineNumber, animate);

            this.ValidateCursorPosition();
        }
        public int GetMaxHiddenLineForCollapsedLine(int logicalLineNumber) {
            return this.DocumentOutlineStatus.GetMaxHiddenLineForCollapsedLine(logicalLineNumber);
        }

        /// <summary>
        /// Validates both selection ends with the same direction preference. The selection is
        /// replaced only if an end moved and the new start is not TextPosition.Undefined, which
        /// ValidateTextPositionInternal returns once its recursion limit is passed.
        /// </summary>
        public void ValidateCursorPosition(DirectionPreference direction = DirectionPreference.Left) {
            TextPosition start = this.ValidateTextPosition(this.CursorState.SelectionStart, direction, this.ActiveKezaSheet.HideSystemText);
            TextPosition end = this.ValidateTextPosition(this.CursorState.SelectionEnd, direction, this.ActiveKezaSheet.HideSystemText);

            if (start != this.CursorState.SelectionStart || end != this.CursorState.SelectionEnd) {
                if (start != TextPosition.Undefined)
                    this.SetSelection(start, end, false);
            }
        }

        /// <summary>
        /// This is called to automatically minimize the screen clutter.  After minimizing clutter, it ensures the cursor is on a visible line.
        /// </summary>
        public void CollapseAllExcept(int startLine, int endLine) {

            // Walks every line of the section holding startLine. A line is collapsed only if it
            // can collapse others, is neither collapsed nor hidden already, has WillCollapse(j,
            // startLine, endLine) false, and is neither startLine nor endLine.
            var sectionId = this.Document.GetSectionId(startLine);
            TextPosition start, end;
            this.Document.GetSectionRange(sectionId, false, out start, out end);
            for (int j = start.LogicalLineNumber; j <= end.LogicalLineNumber; j++) {
                if (!this.Document.LineCanCollapseOthers(j)) {
                    continue;
                }
                if (!this.DocumentOutlineStatus.IsCollapsed(j) && !this.DocumentOutlineStatus.IsHidden(j, false)) {
                    if (this.DocumentOutlineStatus.WillCollapse(j, startLine, endLine)) {
                        continue;
                    }
                    if (j == startLine || j == endLine) {
                        continue;
                    }
                    this.DocumentOutlineStatus.CollapseLine(j, true);
                }
            }
            this.ValidateCursorPosition();
        }

        /// <summary>
        /// Collapses each line in the section that can collapse others and is neither collapsed nor
        /// hidden, then validates the cursor so it leaves any line that became hidden.
        /// </summary>
        public void CollapseAll(Guid sectionId) {
            TextPosition start, end;
            this.Document.GetSectionRange(sectionId, false, out start, out end);
            for (int j = start.LogicalLineNumber; j <= end.LogicalLineNumber; j++) {
                if (!this.Document.LineCanCollapseOthers(j)) {
                    continue;
                }
                if (!this.DocumentOutlineStatus.IsCollapsed(j) && !this.DocumentOutlineStatus.IsHidden(j, false)) {
                    this.DocumentOutlineStatus.CollapseLine(j, true);
                }
            }
            this.ValidateCursorPosition();
        }
        /// <summary>
        /// Expands every collapsed line in the section. Unlike CollapseAll, it does not validate
        /// the cursor afterward.
        /// </summary>
        public void ExpandAll(Guid sectionId) {
            TextPosition start, end;
            this.Document.GetSectionRange(sectionId, false, out start, out end);
            for (int j = start.LogicalLineNumber; j <= end.LogicalLineNumber; j++) {
                if (this.DocumentOutlineStatus.IsCollapsed(j)) {
                    this.DocumentOutlineStatus.ExpandLine(j, true);
                }
            }
        }
        public void CollapseAllHere(int hereLineNum) {
            this.CollapseOrExpandAllHere(hereLineNum, true);
            this.ValidateCursorPosition();
        }
        public void ExpandAllHere(int hereLineNum) {
            this.CollapseOrExpandAllHere(hereLineNum, false);
        }

        private void CollapseOrExpandAllHere(int hereLineNum, bool collapse) {
            var sectionId = this.Document.GetSectionId(hereLineNum);
            TextPosition start, end;
            this.Document.GetSectionRange(sectionId, false, out start, out end);

            var level = this.Document.GetOutlineLevel(hereLineNum);
            var parentHereLineNum = -1;
            for (int j = hereLineNum; j >= start.LogicalLineNumber; j--) {
                var currLevel = this.Document.GetOutlineLevel(j);
                if (currLevel < level) {
                    parentHereLineNum = j;
                    break;
                }
            }

            if (parentHereLineNum == -1) {
                if (collapse) {
                    this.CollapseAll(sectionId);
                } else {
                    this.ExpandAll(sectionId);
                }
                return;
            }

            for (int j = parentHereLineNum + 1; j <= end.LogicalLineNumber; j++) {
                var currLevel = this.Document.GetOutlineLevel(j);
                if (currLevel < level) {
                    break;
                }
                if (collapse) {
                    if (!this.Document.LineCanCollapseOthers(j)) {
                        continue;
                    }
                    if (!this.DocumentOutlineStatus.IsCollapsed(j) && !this.DocumentOutlineStatus.IsHidden(j, false)) {
                        this.DocumentOutlineStatus.CollapseLine(j, true);
                    }
                } else {
                    if (this.DocumentOutlineStatus.IsCollapsed(j)) {
                        this.DocumentOutlineStatus.ExpandLine(j, true);
                    }
                }
            }
        }

        /// <summary>
        /// Produces the text to copy for the selection, or for the link under a bare cursor, and
        /// returns false with null when there is neither. Math source forces a plain-text copy.
        /// Selected table cells are copied as their cell text, with MultipleFormats narrowed to
        /// MarkdownText. A multi-line selection that starts or ends in a table row is first widened
        /// to whole rows and reselected.
        /// </summary>
        public bool GetSelectedTextAs(CopyType copyType, out string copiedText) {

            string text, fullImageFilePath;
            SKBitmap bitmap;
            string textHtml = null;
            var inMath = this.Document.IsRangeInMathSource(
                this.CursorState.SelectionStart, this.CursorState.SelectionEnd, out var _);
            if (inMath) {
                copyType = CopyType.PlainText;
            }
            this.GetLinkAt(this.CursorState.Left, out var name, out var address, out var startPositionOfLink,
                    out var endPositionOfLink, out var isImplicit);
            bool isLink = !this.CursorState.SelectionExists && address != null;
            if (this.CursorState.SelectionExists || isLink) {
                if (isLink) {
                    text = address;
                } else if (this.AreTableCellsSelected(this.CursorState)) {
                    text = this.GetTextForSelectedTableCells();
                    if (copyType == CopyType.MultipleFormats) {
                        copyType = CopyType.MarkdownText;
                    }
                } else {

                    if (this.CursorState.SelectionStart.LogicalLineNumber !=
                            this.CursorState.SelectionEnd.LogicalLineNumber) {
                        var start = this.CursorState.SelectionStart;
                        var end = this.CursorState.SelectionEnd;
                        var selectionChanged = false;
                        if (this.Document.IsTable(start.LogicalLineNumber)) {
                            start = new TextPosition(start.LogicalLineNumber, 0);
                            selectionChanged = true;
                        }
                        if (this.Document.IsTable(end.LogicalLineNumber)) {
                            end = this.Document.GetLineEnd(end.LogicalLineNumber);
                            selectionChanged = true;
                        }
                        if (selectionChanged) {
                            this.SetSelection(start, end, false);
                        }
                    }

                    text = this.Document.GetTextRange(this.CursorState.SelectionStart,
                        this.CursorState.SelectionEnd,
                        true);
                }

                // Non-plain copies of markdown text build formatted lines, make local image paths
                // absolute, and copy non-URL images to the temp folder; the markdown and HTML
                // versions come from those lines. PlainText copies and non-markdown text take the
                // final else branch.
                bool isMarkdownEnabled = this.Document.IsMarkdownEnabled(this.CursorState.SelectionStart);
                if (copyType != CopyType.PlainText && isMarkdownEnabled) {

                    // For a link, the selection moves to the link name (starting one past the link
                    // start and running the name's length), or to the whole link when there is no
                    // name. The formatted lines are then built from that range.
                    if (isLink) {
                        if (name != null) {
                            this.SetSelection(TextPosition.FromPosition(startPositionOfLink, 1), TextPosition.FromPosition(startPositionOfLink, name.Length + 1), false);
                        } else {
                            this.SetSelection(startPositionOfLink, endPositionOfLink, false);
                        }
                    }

                    List<FormattedTextLine> ftls;
                    if (this.AreTableCellsSelected(this.CursorState)) {
                        ftls = KezaUtilities.ConvertTextToFormattedTextLines(text);
                    } else {
                        ftls = this.FtlHelper.GetFormattedTextLinesInCursorRange(
                            this.CursorState);
                    }

                    this.FtlHelper.ConvertLocalImagePathsToAbsolute(
                        ftls, this.Document.GetBasePath(this.CursorState.SelectionStart));

                    foreach (var ftl in ftls) {
                        foreach (var fo in ftl.FormattedObjects) {
                            if (fo.IsImage && !fo.IsMathImage) {

                                // An address may carry a "#$width=" size suffix, which is cut off
                                // only to test whether it is a URL. A local image is then copied
                                // to the temp folder under a new GUID name with its original
                                // extension, and its address becomes the copy's path plus the
                                // original "#" part. For example, pics/a.png#$width=200 becomes
                                // the temp path, a GUID and .png, followed by #$width=200.
                                var imageInfo = fo.ImageInfo.Value;
                                var imageAddress = imageInfo.Address;
                                if (imageInfo.Address != null && imageInfo.Address.Contains("#$width=")) {
                                    var widthIndex = imageInfo.Address.IndexOf("#$width=");
                                    imageAddress = imageInfo.Address.Substring(0, widthIndex);
                                }

                                if (!KezaUtilities.IsImageUrl(imageAddress, out var _)) {
                                    var hashtag = "";
                                    var adrStr = imageInfo.Address;
                                    if (adrStr.Contains("#")) {
                                        int hashinx = adrStr.IndexOf('#');
                                        hashtag = adrStr.Substring(hashinx);
                                        adrStr = adrStr.Substring(0, hashinx);
                                    }
                                    var methodName = adrStr.IndexOf(".data") >= 0 ? adrStr.Substring(adrStr.IndexOf(".data")) : adrStr;
                                    var ext1 = System.IO.Path.GetExtension(adrStr);
                                    var temp = KezaPreferences.TempFolderPath;

                                    var fileid = System.Guid.NewGuid();
                                    var nu = System.IO.Path.Combine(temp, fileid + ext1);
                                    System.IO.File.Copy(adrStr, nu);
                                    imageInfo.Address = nu + hashtag;

                                    fo.ImageInfo = imageInfo;
                                }
                            }
                        }
                    }

                    CursorState endCursorState;

                    string markdownText = string.Join("\n",
                        this.FtlHelper.GetMarkdownFromFormattedTextLines(ftls, out endCursorState));
                    markdownText = MarkdownParseUtilities.ConvertLocalImagePathsToAbsolute(markdownText, Document.GetBasePath(this.CursorState.SelectionStart));
                    textHtml = KezaUtilities.ConvertMarkdownToHTML(markdownText, false);
                    fullImageFilePath = null;
                    bitmap = null;
                    // When the selected text is a markdown image, the plain text becomes the
                    // image's full local path with any "#" part removed, and if the image is
                    // loaded a bitmap is made and the HTML is dropped. Otherwise the text goes
                    // through clipboard processing and is stripped of markdown, unless markdown
                    // was requested or the cursor is in code.
                    if (MarkdownParseUtilities.IsMarkdownImage(text, out var _)) {
                        MarkdownParseUtilities.FindImageAddresses(text, (index, address) => {

                            Keza.Model.KezaImage image = Keza.Model.KezaImageManager.Instance.GetImageForAddress(address,
                                Document.GetBasePath(this.CursorState.SelectionStart)
                                );

                            if (!KezaUtilities.IsImageUrl(address, out var _)) {
                                fullImageFilePath = Path.Combine(Document.GetBasePath(CursorState.SelectionStart), address);


                                int hashinx = fullImageFilePath.IndexOf('#');
                                if (hashinx != -1)
                                    fullImageFilePath = fullImageFilePath.Remove(hashinx);

                                text = fullImageFilePath;
                                if (image.IsLoaded) {
                                    bitmap = image.GetScaledBitmap(image.ImageWidth, image.ImageHeight);
                                    image.Release();
                                    textHtml = null;
                                }
                            }
                        });
                    } else {
                        text = ProcessTextBeforeCopyingToClipboard(text);
                        this.FtlHelper.GetFormattedTextLineToDetermineFormattingState(
                            this.CursorState, out var lineFormat, out var formattedObject);
                        var copyAsMarkdown = lineFormat.LineIsCodeBlock ||
                            lineFormat.LineIsCodeWithSpacesPrefix ||
                            formattedObject.IsInlineCode;
                        if (copyType != CopyType.MarkdownText && !copyAsMarkdown) {
                            text = KezaUtilities.ConvertMarkdownToText(text, true, true);
                        }

                    }
                    // This branch returns text only for MarkdownText and HtmlSourceText; any other
                    // copy type reaching it throws. Any bitmap made for an image is disposed here.
                    if (copyType == CopyType.MarkdownText) {
                        copiedText = markdownText;
                    } else if (copyType == CopyType.HtmlSourceText) {
                        copiedText = textHtml;
                    } else {
                        throw new Exception($"Unexpected CopyType {copyType}");

                    }
                    bitmap?.Dispose();
                } else {
                    // Math source keeps its raw text with tabs turned into newlines. Other
                    // markdown text is taken from the selection without formatting tags.
                    if (inMath) {
                        text = text.Replace('\t', '\n');
                    }

                    if (isMarkdownEnabled && !inMath) {
                        text = this.FtlHelper.GetTextFromSelectionWithoutFormattingTags(this.CursorState, true);
                        copiedText = text;
                    } else {
                        copiedText = text;
                    }
                }

                return true;
            } else {
                copiedText = null;
                return false;
            }
        }

        private static readonly ILogger logger = LogManager.GetLogger("Keza.View.SimpleKezaOrganizer");

        /// <summary>
        /// A line counts as hidden when outline collapsing hides it, or when the document is
        /// Markdown, system text is hidden and the line is a code-region border.
        /// </summary>
        public bool IsHidden(int logicalLineNumber, bool accountForAnimation = false) {
            return this.DocumentOutlineStatus.IsHidden(logicalLineNumber, accountForAnimation) ||
                (this.Document.IsMarkdown && MarkdownParseUtilities.IsCodeRegionBorder(
                this.Document.GetLogicalLine(logicalLineNumber)) && this.HideSystemText);
        }

        public AutoDisposingList<TextLine> GetTextLines(string text,
                                                        string previousTextInParagraph, string nextTextInParagraph,
                                                        int availableWidth,
                                                        int logicalLineNumber, int startOffset, int groupNumber,
                                                        Justification defaultJustification, bool disableWordWrap,
                                                        int cursorIndexOnLine) {
            return this.MasterKezaSheet.GetTextLines(text, previousTextInParagraph, nextTextInParagraph,
                availableWidth, logicalLineNumber, startOffset, groupNumber, defaultJustification,
                disableWordWrap, cursorIndexOnLine);
        }

        /// <summary>
        /// Validates through the Document first and then moves the position off hidden lines,
        /// starting the recursion count at 0.
        /// </summary>
        public TextPosition ValidateTextPosition(TextPosition position, DirectionPreference direction,
            bool isSystemTextHidden, bool isDeleting = false, bool ignoreOutOfBounds = false, bool allowCursorOutOfBoundsLinks = false) {

            return this.ValidateTextPositionInternal(position, direction, isSystemTextHidden, isDeleting,
                ignoreOutOfBounds, allowCursorOutOfBoundsLinks, 0);
        }

        /// <summary>
        /// After the document validates the position, a hidden result moves to the nearest visible
        /// line. The search goes backward when the original lies after the result, or equals it
        /// with a left preference, and forward otherwise. Deleting reverses the direction unless
        /// preferences allow deleting collapsed text. The found line's start (forward) or end
        /// (backward) is validated again, and at recursion level 3 TextPosition.Undefined is
        /// returned.
        /// </summary>
        private TextPosition ValidateTextPositionInternal(TextPosition position, DirectionPreference direction,
            bool isSystemTextHidden, bool isDeleting = false, bool ignoreOutOfBounds = false, bool allowCursorOutOfBoundsLinks = false, int recursionLevel = 0) {

            if (recursionLevel > 2) {
                return TextPosition.Undefined;
            }
            var newValue = this.Document.ValidateTextPosition(position, direction, isSystemTextHidden, isDeleting,
                ignoreOutOfBounds, allowCursorOutOfBoundsLinks);
            if (!this.IsHidden(newValue.LogicalLineNumber)) {
                return newValue;
            }
            // it's hidden.  continue in the provided direction until you find something that's not hidden
            var line = newValue.LogicalLineNumber;
            int increment;
            if (position > newValue || (position == newValue && direction == DirectionPreference.Left)) {
                increment = -1;
            } else {
                increment = 1;
            }
            if (isDeleting && !KezaPreferences.AllowDeletionOfCollapsedTextViaBackspaceAndDeleteKeys) {
                increment = increment * -1;
            }
            bool wentOutOfBoundsOnce = false;
            while (true) {
                line = line + increment;
                if ((line >= 0 && line < this.Document.LineCount && this.IsHidden(line))) {
                    continue;
                }
                // On passing line 0 or reaching the line count, the search turns around once from the
                // starting line. A second boundary means every line was hidden, and that throws.
                if (line < 0 || line >= this.Document.LineCount) {
                    if (wentOutOfBoundsOnce) {
                        // then it's all hidden.
                        throw new Exception("Can't find a non-hidden line");
                    } else {
                        // go the other direction
                        wentOutOfBoundsOnce = true;
                        increment = increment * -1;
                        // and reset the line
                        line = newValue.LogicalLineNumber;
                    }
                } else {
                    // we have a non-hidden line.  get position at its start or end
                    TextPosition result;
                    if (increment == 1) {
                        result = this.Document.GetLineStart(line);
                    } else {
                        result = this.Document.GetLineEnd(line);
                    }
                    return this.ValidateTextPositionInternal(result,
                        increment < 0 ? DirectionPreference.Left : DirectionPreference.Right,
                        isSystemTextHidden, isDeleting, ignoreOutOfBounds,
                        allowCursorOutOfBoundsLinks, recursionLevel + 1);
                }
            }
        }
        #endregion


        #region Drag and Drop

        public void OnDraggedToDropPosition(TextPosition dragDestination, TextRange sourceTextRange) {
            this.DraggedToDropPosition?.Invoke(this, new DraggedToDropPositionEventArgs(dragDestination, sourceTextRange));
        }

        public void OnDragStarted(TextRange sourceTextRange) {
            this.DragStarted?.Invoke(this, new DragStartedEventArgs(sourceTextRange));
        }

        public bool CompleteInternalDragOperation() {
            return this.ActiveKezaSheet.CompleteInternalDragOperation();
        }

        public void SetDragFeedback(TextPosition showCursorAt, TextRange highlightRange) {
            this.ActiveKezaSheet.SetDragFeedback(showCursorAt, highlightRange);
        }

        public void AnimateOverlayImage(SKImage image, SKRect start, SKRect end, float animateTime) {
            this.ActiveKezaSheet.AnimateOverlayImage(image, start, end, animateTime);
        }

        #endregion Drag and Drop

        /// <summary>
        /// The quote strings used by TrySmartQuotes. They start as English curly quotes and are
        /// switched to the German set when the interface language is de-DE.
        /// </summary>
        string QUOTE_LEFT_SINGLE = "‘";
        string QUOTE_LEFT_DOUBLE = "“";
        string QUOTE_RIGHT_SINGLE = "’";
        string QUOTE_RIGHT_DOUBLE = "”";
        /// <summary>
        /// Replaces a typed straight quote with a curly one unless the preference is off or the
        /// cursor line is code. An opening quote goes at the start of a line or right after a
        /// character the document calls non-quotable; a closing quote goes anywhere else. Returns
        /// true only when a quote was inserted; false means nothing was inserted.
        /// </summary>
        public bool TrySmartQuotes(string straightSingleOrDoubleQuote) {
            if(!KezaPreferences.AutoSmartQuotes ||
                this.Document.IsCode(CursorState.SelectionStart.LogicalLineNumber)
                    || MarkdownParseUtilities.IsCode(this.Document.GetLogicalLine(this.CursorState.SelectionStart.LogicalLineNumber))) {
                return false;
            }

            if(KezaPreferences.InterfaceLanguage == "de-DE") {
                QUOTE_LEFT_SINGLE = "‚";
                QUOTE_LEFT_DOUBLE = "„";
                QUOTE_RIGHT_SINGLE = "‘";
                QUOTE_RIGHT_DOUBLE = "“";
            }

            if (straightSingleOrDoubleQuote == "'") {
                string quote = QUOTE_RIGHT_SINGLE;
                if (this.CursorState.SelectionStart.Offset == 0
                    || this.Document.IsRightOfNonQuotableCharacter(this.CursorState.SelectionStart)) {
                    quote = QUOTE_LEFT_SINGLE;
                }
                this.InsertTextReplacingSelection(quote, out var _);
                return true;
            } else if(straightSingleOrDoubleQuote == "\"") {
                string quote = QUOTE_RIGHT_DOUBLE;
                if (this.CursorState.SelectionStart.Offset == 0
                    || this.Document.IsRightOfNonQuotableCharacter(this.CursorState.SelectionStart)) {
                    quote = QUOTE_LEFT_DOUBLE;
                }
                this.InsertTextReplacingSelection(quote, out var _);
                return true;
            }

            return false;
        }

        #region Table Commands

        /// <summary>
        /// Each table command passes its edit type and a cell position to the sheet. Only the
        /// justify commands carry a value; the rest pass null.
        /// </summary>
        public void TableInsertRow(TextPosition position) {
            this.ActiveKezaSheet.ExecuteTableCommand(position, TableEditCommand.InsertRow, null);
        }

        public void TableDuplicateRow(TextPosition position) {
            this.ActiveKezaSheet.ExecuteTableCommand(position, TableEditCommand.DuplicateRow, null);
        }

        public void TableDeleteRow(TextPosition position) {
            this.ActiveKezaSheet.ExecuteTableCommand(position, TableEditCommand.DeleteRow, null);
        }

        public void TableInsertColumn(TextPosition position) {
            this.ActiveKezaSheet.ExecuteTableCommand(position, TableEditCommand.InsertColumn, null);
        }

        public void TableDuplicateColumn(TextPosition position) {
            this.ActiveKezaSheet.ExecuteTableCommand(position, TableEditCommand.DuplicateColumn, null);
        }

        public void TableDeleteColumn(TextPosition position) {
            this.ActiveKezaSheet.ExecuteTableCommand(position, TableEditCommand.DeleteColumn, null);
        }

        public void TableMoveColumnLeft(TextPosition position) {
            this.ActiveKezaSheet.ExecuteTableCommand(position, TableEditCommand.MoveColumnLeft, null);
        }

        public void TableMoveColumnRight(TextPosition position) {
            this.ActiveKezaSheet.ExecuteTableCommand(position, TableEditCommand.MoveColumnRight, null);
        }

        public void TableMoveRowUp(TextPosition position) {
            this.ActiveKezaSheet.ExecuteTableCommand(position, TableEditCommand.MoveRowUp, null);
        }

        public void TableMoveRowDown(TextPosition position) {
            this.ActiveKezaSheet.ExecuteTableCommand(position, TableEditCommand.MoveRowDown, null);
        }

        public void TableMoveCellLeft(TextPosition position) {
            this.ActiveKezaSheet.ExecuteTableCommand(position, TableEditCommand.MoveCellLeft, null);
        }

        public void TableMoveCellRight(TextPosition position) {
            this.ActiveKezaSheet.ExecuteTableCommand(position, TableEditCommand.MoveCellRight, null);
        }

        public void TableMoveCellUp(TextPosition position) {
            this.ActiveKezaSheet.ExecuteTableCommand(position, TableEditCommand.MoveCellUp, null);
        }

        public void TableMoveCellDown(TextPosition position) {
            this.ActiveKezaSheet.ExecuteTableCommand(position, TableEditCommand.MoveCellDown, null);
        }

        public void TableJustifyColumn(TextPosition position, Justification justification) {
            this.ActiveKezaSheet.ExecuteTableCommand(position, TableEditCommand.JustifyColumn, justification);
        }

        public void TableJustifyRow(TextPosition position, Justification justification) {
            this.ActiveKezaSheet.ExecuteTableCommand(position, TableEditCommand.JustifyRow, justification);
        }

        public void JustifyTable(TextPosition position, Justification justification) {
            this.ActiveKezaSheet.ExecuteTableCommand(position, TableEditCommand.JustifyTable, justification);
        }

        public void SplitTable(TextPosition position) {
            this.ActiveKezaSheet.SplitTable(position);
        }

        #endregion

        #region Merge Tables

        public bool IsMergeableTablesInSelection(out List<int> tableLines, out List<int> emptyLinesBetweenTables) {
            return this.ActiveKezaSheet.IsMergeableTablesInSelection(out tableLines, out emptyLinesBetweenTables);
        }

        public void MergeTablesInSelection() {
            this.ActiveKezaSheet.MergeTablesInSelection();
        }

        #endregion

        #region TableInfo

        public TableInfo GetTableInfo(int logicalLineNumber) {
            return this.ActiveKezaSheet.GetTableInfo(logicalLineNumber);
        }
        
        public void GetSelectedCells(TextPosition startPosition, TextPosition endPosition,
            out int minCol, out int minRow, out int maxCol, out int maxRow) {
            this.ActiveKezaSheet.GetSelectedCells(startPosition, endPosition, out minCol, out minRow, out maxCol, out maxRow);
        }

        #endregion

        #region Markdown Formatting

        public virtual void CleanupCursorLine() {
            this.ActiveKezaSheet.CleanupCursorLine(true, ActionSource.User);
        }

        public void RemoveAllMarkdown(bool ignoreBrainLinks) {
          this.ActiveKezaSheet.RemoveAllMarkdown(ignoreBrainLinks);
        }

        #endregion
    }
}
