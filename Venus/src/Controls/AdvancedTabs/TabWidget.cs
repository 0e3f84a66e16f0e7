/*
 * Renders one tab as a Blazor component. The class properties turn TabInfo flags and the session's
 * touch-device flag into CSS utility strings for the tab, its label, its icon and its close
 * button. The handlers pass context-menu events up to the parent through callbacks. Initialize
 * subscribes to the session's dark-mode event and Dispose removes that subscription, so the two
 * must stay paired.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Core;
using Venus.Controls.Menu;
using Venus.Model;

namespace Venus.Controls.AdvancedTabs;
public partial class TabWidget : VenusComponentBase, IDisposable
{
  [Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;
  [Inject] private VenusSession VenusSession { get; set; } = null!;
  [Parameter] public string BeforeAfterCurvesBottomClasses { get; set; } = "bottom-0";

  /// <summary>
  /// Only used through the null-conditional call in OnMenuItemClickedAsync, so a click while it is
  /// unset just skips hiding.
  /// </summary>
  private ContextPopover? _contextPopover;

  [Parameter] public TabInfo TabInfo { get; set; } = null!;
  public string FAIconClasses => FontAwesomeHelper.GetFAIconClasses(TabInfo.FAIcon);
  [Parameter] public string? ExtraClasses { get; set; }
  [Parameter] public bool EnableContextMenu { get; set; }
  [Parameter] public MenuData? ContextMenuData { get; set; }
  [Parameter] public EventCallback<string> OnContextMenuItemClicked { get; set; }
  [Parameter] public EventCallback<TabInfo> OnContextMenuOpening { get; set; }
  [Parameter] public EventCallback<(TabInfo Tab, double ClientX, double ClientY)> OnExternalContextMenu { get; set; }

  internal string TabClasses
  {
    get
    {
      // Fixed-width tabs take 16rem but may shrink to nothing; flexible tabs grow to share space
      // and stop shrinking at 70px.
      string widthClasses = TabInfo.FixedWidth ? "w-64 shrink min-w-0" : "flex-auto min-w-[70px]";
      string baseClasses = $"flex items-center rounded-md px-[3px] py-0.5 cursor-default lock-y-drag transition-all ease-out duration-150 {widthClasses}";
      // Hover styles are dropped on touch devices, where the active and inactive branches then
      // differ only in background and border colour.
      string hoverBorder = VenusSession.IsTouchDevice ? "" : "hover:border-vapp-border-focus";
      if (TabInfo.IsActive)
      {
        // TabInfo.ExtraClasses comes before the component's own ExtraClasses, so the parameter's
        // classes end the string.
        return $"{baseClasses} bg-vapp-elevated-1 border border-vapp-border-strong {hoverBorder} h-full {TabInfo.ExtraClasses} {ExtraClasses}";
      }
      else
      {
        string unselectedHover = VenusSession.IsTouchDevice ? "" : "hover:bg-vapp-btn-hover";
        return $"{baseClasses} bg-transparent {unselectedHover} border border-transparent {hoverBorder} h-full {TabInfo.ExtraClasses} {ExtraClasses}";
      }
    }
  }

  internal string ContextPopoverClasses
  {
    get
    {
      string justify = TabInfo.FixedWidth ? "justify-between" : "";
      return $"w-full h-full min-w-0 flex items-center gap-1 {justify}";
    }
  }

  internal string LabelClasses
  {
    get
    {
      string visibility = !TabInfo.HideLabel.HasValue
        ? "hidden sm:inline"
        : "inline";

      string textColor = TabInfo.IsActive
        ? "text-vapp-text-primary"
        : "text-vapp-text-muted";

      return $"px-1 {visibility} {textColor} text-ellipsis whitespace-nowrap overflow-hidden text-sm transition ease-out duration-150";
    }
  }

  internal string IconColorClasses => TabInfo.IsActive ? "text-vapp-icon-active" : "text-vapp-icon";

  internal string CloseButtonClasses
  {
    get
    {
      // The close button is always visible on touch devices and on the active tab; otherwise it
      // stays transparent until the pointer hovers an ancestor marked with the group class.
      string visibility = VenusSession.IsTouchDevice || TabInfo.IsActive
        ? "opacity-100"
        : "opacity-0 group-hover:opacity-100";
      return $"shrink-0 cursor-pointer p-1 text-xs text-vapp-text-muted hover:text-vapp-text-primary transition duration-150 ease-out {visibility}";
    }
  }

  protected override void Initialize()
  {
    VenusSession.IsDarkChanged += HandleDarkModeChanged;
  }

  /// <summary>
  /// Ignores the event data and only queues a re-render of the tab.
  /// </summary>
  private Task HandleDarkModeChanged(object? source, EventArgs? eventArgs)
  {
    StateHasChanged();
    return Task.CompletedTask;
  }

  private async Task HandleContextMenuOpening()
  {
    // Invoke the parent's callback for onBeforeShow
    await OnContextMenuOpening.InvokeAsync(TabInfo);
  }

  /// <summary>
  /// Per-element oncontextmenu handler.
  /// Captures the click coordinates and invokes the parent's callback.
  /// </summary>
  private async Task HandleExternalContextMenuClick(MouseEventArgs e)
  {
    if (OnExternalContextMenu.HasDelegate)
    {
      await OnExternalContextMenu.InvokeAsync((TabInfo, e.ClientX, e.ClientY));
    }
  }

  /// <summary>
  /// The popover is hidden before the parent's callback runs, so it closes even if the callback is
  /// slow or throws.
  /// </summary>
  private async Task OnMenuItemClickedAsync(string commandId)
  {
    // Hide the popover when a menu item is clicked
    _contextPopover?.HidePopover();

    await OnContextMenuItemClicked.InvokeAsync(commandId);
  }

  public void Dispose()
  {
    VenusSession.IsDarkChanged -= HandleDarkModeChanged;
  }
}
