/*
 * Shows a floating image that follows the mouse during a drag, while subclasses supply the
 * platform window, the cursor reading and the window moves. StartDragFeedbackAsync creates the
 * window, starts a dispatcher timer and marks the feedback active. Each tick reads the cursor and
 * moves the window only when the position has changed. StopDragFeedback stops the timer and
 * destroys the window. GetImagePathAsync separately finds a thumbnail path for a dragged tab.
 */
using Deku.Model;
using WelreLio.Client;
using WelreLio.Core.FileSystem;
using Venus.Controls.AdvancedTabs;
using VulcanShared.Model;
using VulcanShared.Services;
using WelreLio.Sys.Logging;

namespace Deku.Services;

// Cross-platform drag feedback; subclasses provide the platform window
public abstract class DragFeedbackService(
    CoreFilePathResolver coreFilePathResolver,
    IClientLogic clientLogic,
    BrainProvider brainProvider) : IDragFeedbackWrapper
{
    ILogger logger = LogManager.GetLogger("Deku.Services.DragFeedbackService");

    // Settings
    const int X_OFFSET = -20;
    const int Y_OFFSET = -20;
    /// <summary>
    /// Passed to CreatePlatformWindowAsync as the largest size the preview may take.
    /// </summary>
    const double MAX_SIZE = 256;

    // State
    IDispatcherTimer? _timer;
    /// <summary>
    /// Set only after the platform window exists and tracking has started, so ticks before that
    /// return without moving anything.
    /// </summary>
    bool _isActive = false;

    protected Size ImageSize = Size.Zero;

    public bool IsActive => _isActive;

    public Task<(double X, double Y)> GetCursorPositionAsync()
    {
        var cursor = GetCursorPosition();
        return Task.FromResult((cursor.X, cursor.Y));
    }

    /// <summary>
    /// Returns an empty string for anything that is not a TabInfo holding a BrainTab, or when the
    /// brain cannot be found; otherwise returns the client's thumbnail path for that brain.
    /// </summary>
    public async Task<string> GetImagePathAsync(object draggedObjectInfo)
    {
        if (draggedObjectInfo is TabInfo tabInfo)
        {
            if (tabInfo.Data is not BrainTab tab)
            {
                logger.Warn(LogMessage.Create("GetImagePath: Tab not found for ID: {0}", tabInfo.Id));
                return "";
            }

            var brain = await brainProvider.TryGetBrainAsync(tab.UserId, tab.BrainId);
            if (brain == null)
            {
                logger.Warn(LogMessage.Create("GetImagePath: Brain not found for UserId: {0}, BrainId: {1}", tab.UserId, tab.BrainId));
                return "";
            }
            return await clientLogic.GetBrainThumbnailPathAsync(brain);
        }

        return "";
    }

    public async Task StartDragFeedbackAsync(ImageSource imageSource)
    {
        // A start while already active is ignored, so a second call does not create a second
        // window.
        if (_isActive) return;

        // Create platform-specific window and UI
        await CreatePlatformWindowAsync(imageSource, MAX_SIZE);

        // Start cursor tracking
        StartCursorTracking();


        _isActive = true;
    }

    public Task StartDragFeedbackAsync(string imageSourcePath)
    {
        var imageSource = ImageSource.FromFile(imageSourcePath);

        return StartDragFeedbackAsync(imageSource);
    }

    public void StopDragFeedback()
    {
        // Runs before the active check, so the timer is stopped even when the feedback never
        // became active.
        StopCursorTracking();

        if (!_isActive) return;

        // Destroy platform-specific window
        DestroyPlatformWindow();


        _isActive = false;
    }

    public Task StopDragFeedbackAsync()
    {
        StopDragFeedback();
        return Task.CompletedTask;
    }

    void StopCursorTracking()
    {
        if (_timer != null)
        {
            _timer.Stop();
            _timer.Tick -= OnTimerTick;
            _timer = null;
        }
    }

    void StartCursorTracking()
    {
        if (_timer == null)
        {
            _timer = Application.Current!.Dispatcher.CreateTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(8); // ~120Hz update
            _timer.Tick += OnTimerTick;
            _timer.Start();
        }

        // Clearing the last position makes the first tick move the window even if the cursor has
        // not moved since the previous drag.
        _lastCursorPosition = null;
    }

    void OnTimerTick(object? sender, EventArgs e)
    {
        if (!_isActive)
        {
            return;
        }

        PositionAtCursor();
    }

    Point? _lastCursorPosition = null;

    protected void PositionAtCursor()
    {
        var cursorPosition = GetCursorPosition();

        // A null last position forces the first move. After that, unchanged positions are skipped:
        // a cursor resting at (100, 40) for several 8 ms ticks moves the window once.
        if (_lastCursorPosition == null || cursorPosition != _lastCursorPosition.Value)
        {
            _lastCursorPosition = cursorPosition;
            UpdateWindowPosition(cursorPosition);
        }
    }

    protected abstract Task CreatePlatformWindowAsync(ImageSource imageSource, double maxSize);
    protected abstract void DestroyPlatformWindow();

    /// <summary>
    /// Gets the cursor position in screen coordinates (DIPs)
    /// </summary>
    protected abstract Point GetCursorPosition();

    /// <summary>
    /// Updates the window position based on cursor position
    /// </summary>
    protected abstract void UpdateWindowPosition(Point cursorPosition);
}
