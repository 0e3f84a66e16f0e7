using Microsoft.AspNetCore.Components;
using System;
using System.Threading.Tasks;
using System.Text.Json.Serialization;

namespace Venus.Model
{
    public class VenusNotification
    {
        /// <summary>
        /// Set only by constructors, so it stays fixed after creation.
        /// </summary>
        public Guid Id { get; private set; }
        public DateTime UpdatedAt { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public bool IsCancellable { get; set; }
        public bool IsRead { get; set; }
        public bool IsHidden { get; set; }

        /// <summary>
        /// If true, this notification will represent a single progress notification.
        /// It usually should be used by software loading things for instance
        /// </summary>
        public bool IsProgressNotification { get; set; }
        /// <summary>
        /// If true, the notification will be displayed and have an effect on the CSS, but will not get a notification item to be displayed in the drop down
        /// </summary>
        public bool IsLowPriority { get; set; }
        /// <summary>
        /// Null means no owner.
        /// </summary>
        public Guid? OwnerId { get; set; }
        public string Url { get; set; } = null;
        /// <summary>
        /// If set this overrides the type and will set a specific icon for the notification
        /// </summary>
        public string CustomIcon { get; set; } = null;

        [JsonIgnore, Newtonsoft.Json.JsonIgnore]
        public RenderFragment CustomRenderFragment { get; set; }

        [JsonIgnore, Newtonsoft.Json.JsonIgnore]
        public RenderFragment? BottomCustomRenderFragment { get; set; } = null;

        [JsonIgnore, Newtonsoft.Json.JsonIgnore]
        public Func<string, Task>? CustomLinkOpenActionAsync { get; set; } = null;

        public NotificationType Type { get; set; }

        /// <summary>
        /// Raised by NotificationRemoved; with no subscribers it does nothing.
        /// </summary>
        public event Action OnNotificationRemoved;
        /// <summary>
        /// A public field rather than an event, so assigning it replaces any earlier handler. Kept
        /// out of the stored notifications (the client cache writes them with Newtonsoft).
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Func<Task> OnCancelRequestedAsync;

        /// <summary>
        /// Called when the user clicks the cancellation button (if the notification is cancellable)
        /// </summary>
        public virtual async Task CancelRequestedAsync()
        {
            // The hook runs only while IsCancellable is true; otherwise the request is silently
            // ignored.
            if (IsCancellable && OnCancelRequestedAsync != null)
            {
                await OnCancelRequestedAsync();
            }
        }

        /// <summary>
        /// Called when a notification is removed from the notification service
        /// </summary>
        public virtual void NotificationRemoved()
        {
            OnNotificationRemoved?.Invoke();
        }

        /// <summary>
        /// Creates a VenusNotification with a automatic generated id
        /// </summary>
        public VenusNotification()
        {
            // Info is the default type when none is given.
            Type = NotificationType.Info;
            Id = Guid.NewGuid();
            // Local time, not UTC, so comparisons with UTC values will be off by the time zone
            // offset.
            UpdatedAt = DateTime.Now;
        }

        /// <summary>
        /// Creates a VenusNotification of the given type with a automatic generated id
        /// </summary>
        public VenusNotification(NotificationType type)
        {
            Type = type;
            Id = Guid.NewGuid();
            UpdatedAt = DateTime.Now;
        }

        /// <summary>
        /// Creates a VenusNotification with a specific Id
        /// </summary>
        public VenusNotification(NotificationType type, Guid id)
        {
            // The caller supplies the id, so reusing an id gives two notifications the same
            // identity.
            Type = type;
            Id = id;
            UpdatedAt = DateTime.Now;
        }
    }
}
