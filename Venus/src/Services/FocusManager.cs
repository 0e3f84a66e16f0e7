using WelreLio.Sys;
using static WelreLio.Sys.Extensions;
using WelreLio.Sys.Logging;
using Venus.Model;
using System;

namespace Venus.Services;

// The concept of focus is important in Venus. At any point there is an area that has "focus". This manager
// is the central point that keeps track of which area has focus which helps when we implement keyboard
// shortcuts and need to decide what to do when Ctrl+F is clicked.
//
// A question is: what about the logic that determines if a ClearNotes button is enabled or disabled based
// on which area has focus? Why should that logic not be in the FocusManager? Well, changing the status
// of the button requires re-render of that button in its component, and unless we use an EventBus or some
// similar mechanism, that component has to be notified.
public class FocusManager(VenusJS venusJS)
{
  private static readonly ILogger logger = LogManager.GetLogger("Venus.Services.FocusManager");

  public event Func<FocusedArea, bool, bool, Task>? OnFocusChanged;
  public event Func<bool, Task>? OnSearchUIShowingChanged;
  public event Func<bool, Task>? OnDialogShowingChanged;

  public FocusedArea FocusedArea { get; private set; }
  public bool IsSearchUIShowing { get; private set; } = false;

  // Tracks whether any dialog/modal is currently showing (uses a counter for nested dialogs)
  private int _dialogCount = 0;
  /// <summary>
  /// Dialogs can nest, so visibility is a count: each push needs a matching pop, and the dialog is
  /// showing while the count is above zero.
  /// </summary>
  public bool IsDialogShowing => _dialogCount > 0;
  public int DialogCount => _dialogCount;

  private VenusJS VenusJS { get; } = venusJS;

  public bool IsContentAreaFocused => FocusedArea is FocusedArea.ContentAreaNotes or FocusedArea.ContentAreaProperties;

  /// <summary>
  /// The area is assigned before handlers run, so a handler reading FocusedArea already sees the
  /// new value. The returned task lets the caller await every handler.
  /// </summary>
  public Task ChangeFocusAsync(FocusedArea newFocusedArea, bool autoFocusEditor = false, bool scrollIntoView = false)
  {
    FocusedArea = newFocusedArea;
    return OnFocusChanged.RaiseParallelAsync(newFocusedArea, autoFocusEditor, scrollIntoView);
  }

  public void SetSearchUIShowing(bool isShowing)
  {
    IsSearchUIShowing = isShowing;
    // Fire-and-forget: the caller does not wait for handlers, and their exceptions are only
    // logged.
    OnSearchUIShowingChanged.RaiseParallelAsync(isShowing).EnableExceptionLogging();
  }

  public bool PushDialogShowing()
  {
    _dialogCount++;
    logger.Debug(LogMessage.Create($"PushDialogShowing: count is now {_dialogCount}"));
    // Only the change from zero to one dialog raises the event. Nested pushes just count, and the
    // return value tells the caller whether the state flipped.
    if (_dialogCount == 1)
    {
      OnDialogShowingChanged.RaiseParallelAsync(true).EnableExceptionLogging();
      return true;
    }
    return false;
  }

  public bool PopDialogShowing()
  {
    // An unmatched pop is ignored rather than letting the count go negative, which would keep
    // IsDialogShowing false through the next push.
    if (_dialogCount <= 0)
    {
      logger.Warn(LogMessage.Create("PopDialogShowing called when count is already 0 - ignoring to prevent negative count"));
      return false;
    }

    _dialogCount--;
    logger.Debug(LogMessage.Create($"PopDialogShowing: count is now {_dialogCount}"));
    // Only the last pop raises the event. For example, two pushes then two pops give one true and
    // one false notification.
    if (_dialogCount == 0)
    {
      OnDialogShowingChanged.RaiseParallelAsync(false).EnableExceptionLogging();
      return true;
    }
    return false;
  }

  public void ResetDialogCount()
  {
    // This is a recovery path for lost pops. It notifies only when the count was above zero, so a
    // reset at zero raises nothing.
    if (_dialogCount > 0)
    {
      logger.Warn(LogMessage.Create($"ResetDialogCount: resetting count from {_dialogCount} to 0"));
      _dialogCount = 0;
      OnDialogShowingChanged.RaiseParallelAsync(false).EnableExceptionLogging();
    }
  }
}
