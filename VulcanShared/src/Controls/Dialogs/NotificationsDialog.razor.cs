/*
 * Shows the client's notifications in a dialog, with a clear-all button, and re-renders whenever
 * ClientInfo raises NotificationsChanged. It subscribes to that event in Initialize and
 * unsubscribes in Dispose. When any notification predates today the list is split into per-day
 * sections, otherwise it is one flat list. Deleting one cancellable notification, or clearing
 * while any is cancellable, first asks for confirmation through a VenusSession alert. Every
 * removal path both drops the entry from ClientInfo and calls the notification's own
 * NotificationRemoved.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Core;
using WelreLio.Sys;
using VulcanShared.Model;
using Venus;
using Venus.Model;

namespace VulcanShared.Controls.Dialogs;

public class NotificationsDialog : VenusComponentBase, IDisposable
{
    [Inject] private VenusSession VenusSession { get; set; }
    [Inject] private CoreConfiguration CoreConfiguration { get; set; }
    [Inject] private ILocalizer Localizer { get; set; }
    [Inject] private VulcanClientInfo ClientInfo { get; set; }
    [Inject] private NavigationManager NavigationManager { get; set; }

    /// <summary>
    /// Assigned by the reference capture in BuildRenderTree once the dialog has rendered; Show
    /// relies on it.
    /// </summary>
    private Venus.Controls.Dialogs.BaseDialog _baseDialog;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Venus.Controls.Dialogs.BaseDialog>(0);
        __builder.AddComponentParameter(1, "Title", (string)(Localizer["NotificationsDialog.Title"]));
        __builder.AddComponentParameter(2, "ShowCloseDialogButton", (bool)(true));
        __builder.AddComponentParameter(3, "Settings", (object)(new Venus.Controls.Dialogs.BaseDialog.DialogSettings { IsFullPageWidthWhenNarrow = true, IsDraggable = true }));
        __builder.AddAttribute(4, "ChildContent", (RenderFragment)((__builder2) =>
        {
            // With no notifications only a fixed-width placeholder text is rendered, so the clear
            // button and list are absent.
            if (ClientInfo.HasNotifications)
            {
                __builder2.OpenElement(5, "div");
                __builder2.AddAttribute(6, "class", "flex p-2");
                __builder2.AddMarkupContent(7, "<div class=\"flex-1\"></div>\n            ");
                __builder2.OpenComponent<Venus.Controls.CompactButton>(8);
                __builder2.AddComponentParameter(9, "FAIcon", "trash");
                __builder2.AddComponentParameter(10, "Label", Localizer["NotificationsDialog.ClearAll"]);
                __builder2.AddComponentParameter(11, "ShowLabel", true);
                // Creating the callback with this as receiver makes Blazor re-render this
                // component after ClearNotificationsAndCancelIfNeeded returns.
                __builder2.AddComponentParameter(12, "OnClickCallback", RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, ClearNotificationsAndCancelIfNeeded)));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(13, "\n        ");
                __builder2.OpenElement(14, "div");
                __builder2.AddAttribute(15, "class", "flex flex-col gap-4 w-[500px]");
                // Day headers appear only if some notification is older than today; if every
                // notification was updated today, one list is shown without a header.
                if (HasNotificationsBeforeToday())
                {
                    foreach (var group in GetNotificationsByDay())
                    {
                        __builder2.OpenElement(16, "div");
                        __builder2.OpenElement(17, "div");
                        __builder2.AddAttribute(18, "class", "font-semibold text-vapp-text-primary mb-2");
                        __builder2.AddContent(19, WelreLio.Core.CoreUtilities.GetRelativeDateString(group.Key));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(20, "\n                        ");
                        __builder2.OpenComponent<Venus.Controls.NotificationsListControl>(21);
                        __builder2.AddComponentParameter(22, "Notifications", group.Value);
                        __builder2.AddComponentParameter(23, "IsInsideDialog", true);
                        // OnCancel requests cancellation immediately, while OnDelete goes through
                        // the confirmation in DismissNotificationAndCancelIfNeeded.
                        __builder2.AddComponentParameter(24, "OnCancel", (Action<VenusNotification>)((notification) => { CancelNotification(notification); }));
                        __builder2.AddComponentParameter(25, "OnHide", (Action<VenusNotification>)ToggleRead);
                        __builder2.AddComponentParameter(26, "OnDelete", (Action<VenusNotification>)((notification) => { DismissNotificationAndCancelIfNeeded(notification); }));
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                    }
                }
                else
                {
                    __builder2.OpenComponent<Venus.Controls.NotificationsListControl>(27);
                    __builder2.AddComponentParameter(28, "Notifications", ClientInfo.Notifications);
                    __builder2.AddComponentParameter(29, "IsInsideDialog", true);
                    __builder2.AddComponentParameter(30, "OnCancel", (Action<VenusNotification>)((notification) => { CancelNotification(notification); }));
                    __builder2.AddComponentParameter(31, "OnHide", (Action<VenusNotification>)ToggleRead);
                    __builder2.AddComponentParameter(32, "OnDelete", (Action<VenusNotification>)((notification) => { DismissNotificationAndCancelIfNeeded(notification); }));
                    __builder2.CloseComponent();
                }
                __builder2.CloseElement();
            }
            else
            {
                __builder2.OpenElement(33, "div");
                __builder2.AddAttribute(34, "class", "w-[500px]");
                __builder2.AddContent(35, Localizer["NotificationsDialog.NoNotifications"]);
                __builder2.CloseElement();
            }
        }));
        __builder.AddComponentReferenceCapture(36, (__value) => { _baseDialog = (Venus.Controls.Dialogs.BaseDialog)__value; });
        __builder.CloseComponent();
    }

    protected override void Initialize()
    {
        // Paired with the unsubscribe in Dispose, which keeps ClientInfo from holding this
        // component alive after it is removed.
        ClientInfo.NotificationsChanged += NotificationsChangedHandler;
    }

    public void Show()
    {
        _baseDialog.Show();
    }

    private void NotificationsChangedHandler(object sender, EventArgs e)
    {
        // The event may be raised off the renderer's thread, so the re-render is dispatched
        // through InvokeAsync.
        InvokeAsync(StateHasChanged);
    }

    private void DismissNotificationAndCancelIfNeeded(VenusNotification notification)
    {
        // A cancellable notification gets a Yes/No alert; Yes cancels and dismisses, No carries a
        // null action and leaves the notification in place.
        if (notification.IsCancellable)
        {
            VenusSession.DisplayAlert(Localizer["NotificationsDialog.CancelBackgroundProcess"], null, [Localizer["Button.Yes"], Localizer["Button.No"]], [async () => { CancelNotification(notification); }, null]);
        }
        else
        {
            DismissNotification(notification);
        }
    }

    private void CancelNotification(VenusNotification notification)
    {
        // The cancel request is not awaited; its task is handed to EnableExceptionLogging under
        // this method's tag, and the dismissal proceeds at once.
        notification.CancelRequestedAsync().EnableExceptionLogging("NotificationsDialog.CancelNotification");
        DismissNotification(notification);
    }
    
    private void DismissNotification(VenusNotification notification)
    {
        // The entry is removed from ClientInfo by Id before the notification itself is told it was
        // removed.
        ClientInfo.DismissNotification(notification.Id);
        notification.NotificationRemoved();
    }

    private Task ClearNotificationsAndCancelIfNeeded()
    {
        // One confirmation covers all cancellable notifications; on Yes, ClearNotifications
        // removes every notification but calls NotificationRemoved rather than
        // CancelRequestedAsync on them.
        var cancellableNotifications = ClientInfo.Notifications.Where(n => n.IsCancellable).ToList();
        if (cancellableNotifications.Count > 0)
        {
            VenusSession.DisplayAlert(
                Localizer["NotificationsDialog.CancelBackgroundProcesses"],
                null,
                [Localizer["Button.Yes"], Localizer["Button.No"]],
                [async () => { ClearNotifications(); }, null]);
        }
        else
        {
            ClearNotifications();
        }
        // The work is synchronous or deferred to the alert, so an already completed task is
        // returned.
        return Task.CompletedTask;
    }

    private void ToggleRead(VenusNotification notification)
    {
        ClientInfo.ToggleNotificationRead(notification.Id);
    }

    private bool HasNotificationsBeforeToday()
    {
        var today = DateTime.Today;
        // Compares local calendar dates, so a notification updated yesterday at 23:00 counts as
        // before today even if it is only an hour old.
        return ClientInfo.Notifications.Any(n => n.UpdatedAt.Date < today);
    }

    private List<KeyValuePair<DateTime, IReadOnlyList<VenusNotification>>> GetNotificationsByDay()
    {
        // Groups by the date part of UpdatedAt, newest day first; within a day the order of
        // ClientInfo.Notifications is kept, and each group is copied into its own list.
        return ClientInfo.Notifications
            .GroupBy(n => n.UpdatedAt.Date)
            .OrderByDescending(g => g.Key)
            .Select(g => new KeyValuePair<DateTime, IReadOnlyList<VenusNotification>>(g.Key, g.ToList()))
            .ToList();
    }

    private void ClearNotifications()
    {
        // NotificationRemoved is called while the items are still in ClientInfo.Notifications,
        // before ClearNotifications empties it.
        foreach (var not in ClientInfo.Notifications)
        {
            not.NotificationRemoved();
        }
        ClientInfo.ClearNotifications(true);
    }


    public void Dispose()
    {
        ClientInfo.NotificationsChanged -= NotificationsChangedHandler;
    }
}
