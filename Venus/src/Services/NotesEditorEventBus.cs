using Venus.Controls.Dialogs;
using WelreLio.Sys;

namespace Venus.Services;

/// <summary>
/// Encapsulates parameters for Find/Replace operations.
/// </summary>
public class FindReplaceParameters
{
    /// <summary>The text to search for.</summary>
    public string FindText { get; set; }
    /// <summary>The replacement text.</summary>
    public string ReplaceText { get; set; }
    /// <summary>Whether the search is case-sensitive.</summary>
    public bool CaseSensitive { get; set; }
    /// <summary>Whether to match whole words only.</summary>
    public bool WholeWord { get; set; }
    /// <summary>Whether to treat find text as a regular expression.</summary>
    public bool UseRegex { get; set; }
    /// <summary>The specific operation to perform.</summary>
    public FindReplaceDialog.FindReplaceAction Action { get; set; }
}

/// <summary>
/// Event bus for NotesEditor to communicate between the app and the editor component.
/// The app uses this to trigger editor actions, and the editor reports its status back
/// (paragraph style, colors, text alignment, table selection, text scale, focus and command states),
/// so the UI can reflect, for example, whether a toggle command is on or off.
/// </summary>
public sealed class NotesEditorEventBus
{
  #region Command events (bus → editor)

  public event Func<string, Task>? OnParagraphStyleChangeRequested;
  public event Func<string, Task>? OnForeColorChangeRequested;
  public event Func<Task>? OnRemoveForeColorRequested;
  public event Func<string, Task>? OnBackColorChangeRequested;
  public event Func<Task>? OnRemoveBackColorRequested;
  public event Func<string, Task>? OnTextAlignChangeRequested;
  /// <summary>
  /// The two ints are passed as the number of rows and the number of columns, in that order.
  /// </summary>
  public event Func<int, int, Task>? OnInsertTableRequested;
  public event Func<FindReplaceParameters, Task>? OnFindReplaceRequested;
  public event Func<Task>? OnCreateDocumentRequested;
  public event Func<Task>? OnPrintNotesRequested;
  public event Func<double, Task>? OnTextScaleChangeRequested;
  public event Func<double, Task>? OnTextScaleFinalizeRequested;

  /// <summary>
  /// Event bus for command execution.
  /// Only commands with CommandExecutionFlags.Bus are routed through this event.
  /// Commands with CommandExecutionFlags.Editor execute directly in the editor.
  /// </summary>
  public event Func<string, Task>? OnExecuteCommandRequested;

  public IReadOnlyDictionary<string, bool> CommandStates => _commandStates;

  /// <summary>
  /// Clamped to at least 1, so a count of zero or a negative count from the editor reads as a
  /// single row or column.
  /// </summary>
  public void UpdateTableSelectionCounts(int rows, int cols)
  {
    SelectedRowCount = Math.Max(1, rows);
    SelectedColumnCount = Math.Max(1, cols);
  }

  public int SelectedRowCount { get; private set; } = 1;
  public int SelectedColumnCount { get; private set; } = 1;

  #endregion

  #region Command triggers (bus → editor, one per MenuBarCommand)

  public Task ChangeParagraphStyleAsync(string style) =>
      OnParagraphStyleChangeRequested.RaiseParallelAsync(style);
  public Task ChangeForeColorAsync(string color) =>
      OnForeColorChangeRequested.RaiseParallelAsync(color);
  public Task RemoveForeColorAsync() =>
      OnRemoveForeColorRequested.RaiseParallelAsync();
  public Task ChangeBackColorAsync(string color) =>
      OnBackColorChangeRequested.RaiseParallelAsync(color);
  public Task RemoveBackColorAsync() =>
      OnRemoveBackColorRequested.RaiseParallelAsync();
  public Task ChangeTextAlignAsync(string align) =>
      OnTextAlignChangeRequested.RaiseParallelAsync(align);
  public Task InsertTableAsync(int numRows, int numCols) =>
      OnInsertTableRequested.RaiseParallelAsync(numRows, numCols);
  public Task ExecuteFindReplaceAsync(string findText,
                                      string replaceText,
                                      bool caseSensitive,
                                      bool wholeWord,
                                      bool useRegex,
                                      FindReplaceDialog.FindReplaceAction action) =>
      OnFindReplaceRequested.RaiseParallelAsync(new FindReplaceParameters
      {
        FindText = findText,
        ReplaceText = replaceText,
        CaseSensitive = caseSensitive,
        WholeWord = wholeWord,
        UseRegex = useRegex,
        Action = action
      });
  public Task CreateDocumentAsync() =>
      OnCreateDocumentRequested.RaiseParallelAsync();
  public Task PrintNotesAsync() =>
      OnPrintNotesRequested.RaiseParallelAsync();
  public Task ChangeTextScaleAsync(double scalePercent) =>
      OnTextScaleChangeRequested.RaiseParallelAsync(scalePercent);
  public Task FinalizeTextScaleAsync(double scalePercent) =>
      OnTextScaleFinalizeRequested.RaiseParallelAsync(scalePercent);

  /// <summary>
  /// Executes a command via the event bus.
  /// Only commands with CommandExecutionFlags.Bus are routed through this method.
  /// Commands with CommandExecutionFlags.Editor execute directly in the editor.
  /// </summary>
  /// <param name="commandId">The command ID to execute.</param>
  public Task ExecuteCommandAsync(string commandId) =>
      OnExecuteCommandRequested.RaiseParallelAsync(commandId);

  /// <summary>
  /// Updates the command state for a toggle command and notifies UI of the change.
  /// </summary>
  /// <param name="commandId">The command ID to update.</param>
  /// <param name="isChecked">The new state (true for on, false for off).</param>
  public void UpdateCommandState(string commandId, bool isChecked)
  {
    if (string.IsNullOrEmpty(commandId))
      return;

    // Only a real change raises the event. The first report for an id always raises it, even when
    // the value is false.
    if (_commandStates.TryGetValue(commandId, out var prev) && prev == isChecked)
      return;

    _commandStates[commandId] = isChecked;
    // The event is raised synchronously on the calling thread, unlike the async command events.
    CommandStateChanged?.Invoke(commandId, isChecked);
  }

  public event Action<string, bool>? CommandStateChanged;

  /// <summary>
  /// Command ids are compared case-insensitively, so "Bold" and "bold" share one state.
  /// </summary>
  private readonly Dictionary<string, bool> _commandStates = new(StringComparer.OrdinalIgnoreCase);

  /// <summary>
  /// Updates Find/Replace match info display.
  /// </summary>
  /// <param name="currentIndex">Current match index (1-based), 0 if no matches.</param>
  /// <param name="totalMatches">Total number of matches.</param>
  public void UpdateFindReplaceMatchInfo(int currentIndex, int totalMatches)
  {
    FindReplaceMatchInfoChanged?.Invoke(currentIndex, totalMatches);
  }

  /// <summary>
  /// Shows regex error message in Find/Replace bar.
  /// </summary>
  /// <param name="errorMessage">The error message to display.</param>
  public void ShowFindReplaceRegexError(string errorMessage)
  {
    FindReplaceRegexErrorOccurred?.Invoke(errorMessage);
  }

  /// <summary>
  /// Toggles the Find/Replace bar visibility (opens if closed, closes if open).
  /// </summary>
  /// <param name="selectedText">Text to pre-fill in find field when opening.</param>
  public void ToggleFindReplaceBar(string selectedText = "")
  {
    FindReplaceBarToggleRequested?.Invoke(selectedText);
  }

  #endregion

  #region Status updates (editor → bus)

  private string _currParagraphStyleButtonLabel;
  public string CurrParagraphStyleButtonLabel
  {
    get => _currParagraphStyleButtonLabel;
    internal set
    {
      // Each status setter below raises its event only when the value actually changes, so
      // repeated editor reports do not cause re-renders.
      if (value == _currParagraphStyleButtonLabel) return;
      _currParagraphStyleButtonLabel = value;
      ParagraphStyleButtonLabelChanged?.Invoke(value);
    }
  }
  public event Action<string>? ParagraphStyleButtonLabelChanged;

  private string _currParagraphStyleFAIcon;
  public string CurrParagraphStyleFAIcon
  {
    get => _currParagraphStyleFAIcon;
    internal set
    {
      if (value == _currParagraphStyleFAIcon) return;
      _currParagraphStyleFAIcon = value;
      ParagraphStyleFAIconChanged?.Invoke(value);
    }
  }
  public event Action<string>? ParagraphStyleFAIconChanged;

  // Both text colors and foreground colors are "Web Colors" so they will be in the HEX, can't be CSS variable
  // to avoid "pasting problems" (pun intended). If KEZARTF is enhanced for colors, we can always revisit this.
  private string _currentForeColor;

  public string CurrentForeColor
  {
    get => _currentForeColor;
    internal set
    {
      if (value == _currentForeColor) return;
      _currentForeColor = value;
      ForeColorChanged?.Invoke(value);
    }
  }
  public event Action<string>? ForeColorChanged;

  private string _currentBackColor;

  public string CurrentBackColor
  {
    get => _currentBackColor;
    internal set
    {
      if (value == _currentBackColor) return;
      _currentBackColor = value;
      BackColorChanged?.Invoke(value);
    }
  }
  public event Action<string>? BackColorChanged;

  private string _defaultForeColor;
  public string DefaultForeColor
  {
    get => _defaultForeColor;
    internal set
    {
      if (value == _defaultForeColor) return;
      _defaultForeColor = value;
      DefaultForeColorChanged?.Invoke(value);
    }
  }
  public event Action<string>? DefaultForeColorChanged;

  private string _defaultBackColor;
  public string DefaultBackColor
  {
    get => _defaultBackColor;
    internal set
    {
      if (value == _defaultBackColor) return;
      _defaultBackColor = value;
      DefaultBackColorChanged?.Invoke(value);
    }
  }
  public event Action<string>? DefaultBackColorChanged;

  private string _currTextAlignIcon;
  public string CurrTextAlignIcon
    {
    get => _currTextAlignIcon;
    internal set
    {
      if (value == _currTextAlignIcon) return;
      _currTextAlignIcon = value;
      TextAlignIconChanged?.Invoke(value);
    }
  }
  public event Action<string>? TextAlignIconChanged;

  /// <summary>
  /// Raised when the Find/Replace match info changes.
  /// </summary>
  public event Action<int, int>? FindReplaceMatchInfoChanged;

  /// <summary>
  /// Raised when a Find/Replace regex error message should be displayed.
  /// </summary>
  public event Action<string>? FindReplaceRegexErrorOccurred;

  /// <summary>
  /// Raised to open or close the Find/Replace bar.
  /// </summary>
  public event Action<string>? FindReplaceBarToggleRequested;

  /// <summary>
  /// The scale is a percentage, so 100 means unscaled.
  /// </summary>
  private double _currentTextScale = 100.0;
  public double CurrentTextScale
  {
    get => _currentTextScale;
    internal set
    {
      // Because the threshold is double.Epsilon, this is in effect an exact equality check, so any
      // real difference raises the event.
      if (Math.Abs(value - _currentTextScale) < double.Epsilon) return;
      _currentTextScale = value;
      TextScaleChanged?.Invoke(value);
    }
  }
  public event Action<double>? TextScaleChanged;

  /// <summary>
  /// This starts as true, so before the first report the editor is treated as focused.
  /// </summary>
  private bool _isEditorFocused = true;
  public bool IsEditorFocused
  {
    get => _isEditorFocused;
    internal set
    {
      if (value == _isEditorFocused) return;
      _isEditorFocused = value;
      EditorFocusChanged?.Invoke(value);
    }
  }
  public event Action<bool>? EditorFocusChanged;

  /// <summary>
  /// Updates editor focus state.
  /// </summary>
  public void UpdateEditorFocusState(bool isFocused)
  {
    IsEditorFocused = isFocused;
  }

  /// <summary>
  /// Maps a paragraph style to its icon and updates CurrParagraphStyleFAIcon.
  /// </summary>
  public void SetParagraphStyle(string style)
  {
    // Any style not listed here, including null, maps to the paragraph icon.
    var faIcon = style switch
    {
      "header1" => "fa-h1",
      "header2" => "fa-h2",
      "header3" => "fa-h3",
      "header4" => "fa-h4",
      "header5" => "fa-h5",
      "header6" => "fa-h6",
      "list-bullet" => "fa-list-ul",
      "list-ordered" => "fa-list-ol",
      "list-check" => "fa-check-square",
      "code-block" => "fa-rectangle-code",
      _ => "fa-paragraph"
    };
    CurrParagraphStyleFAIcon = faIcon;
  }

  #endregion
}
