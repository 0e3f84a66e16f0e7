/*
 * Shows a fixed-position popup of notifications from the injected client info. Only notifications
 * that are not low priority, and that belong to no owner or to this control's OwnerId, are shown.
 * The component subscribes to the client info's change event on initialisation, re-renders
 * whenever it fires, and detaches the handler on disposal. Cancel, hide and delete actions from
 * the nested list go back to the client info, and cancel and delete also notify the notification
 * itself.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Core;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Model;
using WelreLio.Sys.Logging;
using VulcanShared.Model;

namespace VulcanShared.Controls;

public class NotificationsPopupControl : VenusComponentBase, IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("Vulcan.Controls.NotificationsPopupControl");

    [Inject]
    private VenusSession VenusSession { get; set; }

    [Inject]
    private BackendPlatformInfo BackendPlatformInfo { get; set; }

    [Parameter]
    public VulcanClientInfo ClientInfo { get; set; }

    [Parameter]
    public Guid OwnerId { get; set; }

    /// <summary>
    /// Recomputed on each access. A notification whose OwnerId is null always passes the owner
    /// check; one whose OwnerId is a different Guid is dropped even if it is not low priority.
    /// </summary>
    private IReadOnlyList<VenusNotification> FilteredNotifications =>
        ClientInfo.Notifications
            .Where(n => !n.IsLowPriority && (n.OwnerId == null || n.OwnerId == OwnerId))
            .ToList();

    private bool HasFilteredNotifications => FilteredNotifications.Count > 0;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing is rendered on shared pages or when the filtered list is empty.
        if (HasFilteredNotifications && !ClientInfo.IsSharedPage)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "fixed hidden sm:grid gap-4 w-[30rem] max-w-[98vw]");
            // The high z-index keeps the popup above the page; the offset after it depends on the
            // platform.
            builder.AddAttribute(2, "style", "z-index: 9999; " + GetContainerPos());
            builder.OpenComponent<NotificationsListControl>(3);
            builder.AddComponentParameter(4, "Notifications", FilteredNotifications);
            builder.AddComponentParameter(5, "OnCancel", new Action<VenusNotification>(notification => CancelNotification(notification)));
            builder.AddComponentParameter(6, "OnHide", new Action<VenusNotification>(notification => HideNotification(notification)));
            builder.AddComponentParameter(7, "OnDelete", new Action<VenusNotification>(notification => DismissNotification(notification)));
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    protected override void Initialize()
    {
        ClientInfo.NotificationsChanged += NotificationsChangedHandler;
    }

    private void NotificationsChangedHandler(object sender, EventArgs e)
    {
        // The event can be raised outside the renderer's context, so the re-render is marshalled
        // through InvokeAsync and is not awaited.
        _ = InvokeAsync(StateHasChanged);
    }

    private void DismissNotification(VenusNotification notification)
    {
        ClientInfo.DismissNotification(notification.Id);

        notification.NotificationRemoved();
    }

    private void CancelNotification(VenusNotification notification)
    {
        // The cancel request is started but not awaited, and any exception it throws is logged
        // under this tag. The notification is dismissed right away without waiting for the
        // request.
        notification.CancelRequestedAsync().EnableExceptionLogging("NotificationsPopupControl.CancelNotification");
        DismissNotification(notification);
    }

    private void HideNotification(VenusNotification notification)
    {
        // Unlike dismissal, hiding does not call NotificationRemoved on the notification.
        ClientInfo.HideNotification(notification.Id);
    }

    private string GetContainerPos()
    {
        // IsDeku selects a 1.5rem inset from the top right corner; otherwise the popup sits 3.5rem
        // down and 0.5rem from the right.
        if (BackendPlatformInfo.IsDeku)
            return "right: 1.5rem; top: 1.5rem;";

        return "right: 0.5rem; top: 3.5rem;";
    }

    public void Dispose()
    {
        // Detaching stops the client info from holding this component and from calling
        // StateHasChanged after disposal.
        ClientInfo.NotificationsChanged -= NotificationsChangedHandler;
    }
}
