/*
 * Connects a tab list to browser drag-and-drop script through JS interop. After the first render
 * it initialises the drag area and registers a .NET reference, exposing DragStarted,
 * StartFloatingTab, ReorderTabs, StopFloatingTab and DragEnded for the script to call. ReorderTabs
 * moves entries in the shared Tabs list in place. A drag that ends without a reorder is reported
 * as an out-of-bounds drop at the cursor. Flags set during a drag are acted on in the next
 * OnAfterRenderAsync, and cleanup is deferred to the next render.
 */
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using WelreLio.Core;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus.Services;
using VulcanShared.Services;

namespace Venus.Controls.AdvancedTabs;

partial class VerticalTabBarWidget
{
  private static readonly ILogger logger = LogManager.GetLogger(nameof(Venus) + "." + nameof(Controls) + "." + nameof(VerticalTabBarWidget));

  [Inject] private IServiceProvider ServiceProvider { get; set; } = default!;
  [Inject] private VenusJS VenusJS { get; set; } = default!;

  [Parameter] public List<TabInfo> Tabs { get; set; } = [];
  [Parameter] public string Class { get; set; } = "";
  [Parameter] public string? DragAreaId { get; set; }
  [Parameter] public EventCallback<TabReorderInfo> OnTabReordered { get; set; }
  [Parameter] public EventCallback<TabFloatInfo> OnTabDropped { get; set; }
  [Parameter] public EventCallback<TabFloatInfo> OnTabDragged { get; set; }

  protected string _id = Guid.NewGuid().ToString();
  private DotNetObjectReference<VerticalTabBarWidget>? _objRef;
  /// <summary>
  /// Set by DragEnded and cleared by the next OnAfterRenderAsync, which then asks the script to
  /// reset tab transforms after the list has rendered.
  /// </summary>
  private bool _isClearTransformsPending;
  /// <summary>
  /// Reset in DragStarted and set by any ReorderTabs call that passes its first guard, even one
  /// later ignored for sub-tabs; DragEnded reports a floating drop only while it is false.
  /// </summary>
  private bool _tabsReorderedDuringDrag;
  /// <summary>
  /// Written by StartFloatingTab and read by HandleCursorMoved, so cursor events before the first
  /// StartFloatingTab carry a null id.
  /// </summary>
  private string _draggedTabId = null!;
  /// <summary>
  /// Falls back to this instance's id when DragAreaId is null or empty; init, registration,
  /// transform clearing and cleanup all use this value.
  /// </summary>
  private string DragAreaIdInternal => !string.IsNullOrEmpty(DragAreaId) ? DragAreaId! : _id;

  protected override async Task OnAfterRenderAsync(bool firstRender)
  {
    try
    {
      if (firstRender)
      {
        _objRef = DotNetObjectReference.Create(this);
        await VenusJS.VenusUtilsInvokeVoidAsync("initTabDragDrop", DragAreaIdInternal, _id);
        await VenusJS.VenusUtilsInvokeVoidAsync("registerTabDragDotNetHandler", [_objRef, DragAreaIdInternal]);
      }
      if (_isClearTransformsPending)
      {
        _isClearTransformsPending = false;
        await VenusJS.VenusUtilsInvokeVoidAsync("clearTabTransforms", DragAreaIdInternal);
      }
    }
    catch (ObjectDisposedException) { }
  }

  [JSInvokable, Obfuscation(Exclude = true)]
  public async Task ReorderTabs(string draggedTabId, string targetTabId, string position)
  {
    if (Tabs == null || Tabs.Count <= 1 || draggedTabId == targetTabId) return;

    _tabsReorderedDuringDrag = true;
    TabInfo? draggedTab = FindTabById(draggedTabId);
    TabInfo? targetTab = FindTabById(targetTabId);
    if (draggedTab == null || targetTab == null) return;
    if (draggedTab.IsSubTab || targetTab.IsSubTab) return;

    // Example: with Tabs [A,B,C,D], dragging A after C gives startIndex 0; removal leaves [B,C,D],
    // C sits at 1, and "after" makes 2. Insertion yields [B,C,A,D], and the parent receives (0,
    // 2), with the target measured after removal.
    int startIndex = Tabs.IndexOf(draggedTab);
    Tabs.Remove(draggedTab);
    int targetIndex = Tabs.IndexOf(targetTab);
    if (position == "after") targetIndex++;

    Tabs.Insert(targetIndex, draggedTab);
    await OnTabReordered.InvokeAsync(new TabReorderInfo(startIndex, targetIndex));
    StateHasChanged();
  }

  /// <summary>
  /// Searches top-level tabs first, then one level of SubTabs; the first id match wins, and deeper
  /// nesting is not searched.
  /// </summary>
  private TabInfo? FindTabById(string tabId)
  {
    TabInfo? tab = Tabs.FirstOrDefault(t => t.Id == tabId);
    if (tab != null) return tab;
    foreach (TabInfo t in Tabs)
    {
      TabInfo? subTab = t.SubTabs?.FirstOrDefault(st => st.Id == tabId);
      if (subTab != null) return subTab;
    }
    return null;
  }

  [JSInvokable, Obfuscation(Exclude = true)]
  public Task DragStarted(string draggedTabId)
  {
    _tabsReorderedDuringDrag = false;
    ICursorTracker? cursorTracker = ServiceProvider.GetService<ICursorTracker>();
    if (cursorTracker != null)
    {
      cursorTracker.RequestTracking();
      cursorTracker.OnCursorMove += HandleCursorMoved;
    }
    return Task.CompletedTask;
  }

  [JSInvokable, Obfuscation(Exclude = true)]
  public async Task DragEnded(string draggedTabId)
  {
    // The cursor position becomes an out-of-bounds drop only when no reorder happened and the drag
    // feedback service is registered.
    TabFloatInfo? dropInfo = null;
    if (!_tabsReorderedDuringDrag)
    {
      IDragFeedbackWrapper? dragFeedback = ServiceProvider.GetService<IDragFeedbackWrapper>();
      if (dragFeedback != null)
      {
        (double X, double Y) cursorPos = await dragFeedback.GetCursorPositionAsync();
        dropInfo = new TabFloatInfo(draggedTabId, cursorPos.X, cursorPos.Y, isOutOfBounds: true);
      }
    }
    // Feedback is stopped before the parent hears about the drop, and cursor tracking is released
    // after it.
    await StopFloatingTab(draggedTabId);
    if (dropInfo != null) await OnTabDropped.InvokeAsync(dropInfo);
    _isClearTransformsPending = true;
    ICursorTracker? cursorTracker = ServiceProvider.GetService<ICursorTracker>();
    if (cursorTracker != null)
    {
      cursorTracker.ReleaseTracking();
      cursorTracker.OnCursorMove -= HandleCursorMoved;
    }
    StateHasChanged();
  }

  /// <summary>
  /// The event handler is not awaited, so the work is dispatched through InvokeAsync, and
  /// EnableExceptionLogging logs any exception instead of letting it surface.
  /// </summary>
  void HandleCursorMoved(object? sender, ICursorTracker.MouseMoveEventArgs e)
  {
    IDragFeedbackWrapper? dragFeedbackService = ServiceProvider.GetService<IDragFeedbackWrapper>();
    if (dragFeedbackService == null) return;
    InvokeAsync(async () =>
    {
      (double X, double Y) cursorPos = await dragFeedbackService.GetCursorPositionAsync();
      await OnTabDragged.InvokeAsync(new TabFloatInfo(_draggedTabId, cursorPos.X, cursorPos.Y, e.IsOutOfBounds));
    }).EnableExceptionLogging("VerticalTabBarWidget.HandleCursorMoved");
  }

  [JSInvokable, Obfuscation(Exclude = true)]
  public async Task StartFloatingTab(string draggedTabId)
  {
    _draggedTabId = draggedTabId;
    IDragFeedbackWrapper? dragFeedbackService = ServiceProvider.GetService<IDragFeedbackWrapper>();
    // Feedback starts only when none is active, so repeated calls during one drag do not restart
    // it; the id is stored before this check either way.
    if (dragFeedbackService != null && !dragFeedbackService.IsActive)
    {
      TabInfo? tabInfo = FindTabById(draggedTabId);
      if (tabInfo == null)
      {
        logger.Warn("StartFloatingTab - Tab not found for ID: " + draggedTabId);
        return;
      }
      string imagePath = await dragFeedbackService.GetImagePathAsync(tabInfo);
      await dragFeedbackService.StartDragFeedbackAsync(imagePath);
    }
  }

  [JSInvokable, Obfuscation(Exclude = true)]
  public async Task StopFloatingTab(string draggedTabId)
  {
    IDragFeedbackWrapper? dragFeedbackService = ServiceProvider.GetService<IDragFeedbackWrapper>();
    if (dragFeedbackService != null)
    {
      await dragFeedbackService.StopDragFeedbackAsync();
    }
  }

  public class TabReorderInfo
  {
    public int StartingIndex { get; }
    public int TargetIndex { get; }

    public TabReorderInfo(int startingIndex, int targetIndex)
    {
      StartingIndex = startingIndex;
      TargetIndex = targetIndex;
    }
  }

  public class TabFloatInfo
  {
    public string TabId { get; }
    public double CursorX { get; }
    public double CursorY { get; }
    public bool IsOutOfBounds { get; }

    public TabFloatInfo(string tabId, double cursorX, double cursorY, bool isOutOfBounds)
    {
      TabId = tabId;
      CursorX = cursorX;
      CursorY = cursorY;
      IsOutOfBounds = isOutOfBounds;
    }
  }

  public void Update()
  {
    this.InvokeAsync(() => StateHasChanged());
  }

  /// <summary>
  /// Ids are copied to locals before queuing. The script cleanup and the release of the .NET
  /// reference then run on the next render, with the reference released after the cleanup call.
  /// </summary>
  public async ValueTask DisposeAsync()
  {
    string instanceId = _id;
    string dragAreaId = DragAreaIdInternal;

    VenusJS.QueueActionOnNextRender(async () =>
    {
      await VenusJS.VenusUtilsInvokeVoidAsync("cleanupTabDragDrop", dragAreaId, instanceId);
      _objRef?.Dispose();
    });
  }
}
