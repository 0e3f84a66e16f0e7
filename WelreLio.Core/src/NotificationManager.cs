using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelreLio.Sys.Logging;

namespace WelreLio.Core
{
	public class NotificationManager
	{
        static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.NotificationManager");

		Dictionary<Guid, List<Func<Alert, Task<string>>>> AlertHandlers = new Dictionary<Guid, List<Func<Alert, Task<string>>>>();
		object alertHandlerLock = new object();
        private readonly HashSet<Guid> activeNetworkIndicatorRequests = new HashSet<Guid>();

		public void StartHandlingAlerts(Guid clientId, Func<Alert, Task<string>> handler)
		{
			lock (alertHandlerLock) {
				if (!AlertHandlers.ContainsKey(clientId)) {
					AlertHandlers[clientId] = new List<Func<Alert, Task<string>>>();
				}

				AlertHandlers[clientId].Add(handler);
            }
		}

		public void StopHandlingAlerts(Guid clientId, Func<Alert, Task<string>> handler)
		{
			lock (alertHandlerLock) {
				if (!AlertHandlers.ContainsKey(clientId)) {
                    logger.Warn($"Alert handler is not registered for {clientId}");
					return;
				}

				AlertHandlers[clientId].Remove(handler);

				if (AlertHandlers[clientId].Count == 0) {
					AlertHandlers.Remove(clientId);
				}
			}
		}

		public event EventHandler<Notification> NotificationReceived;
		public event EventHandler<bool> NetworkStatusIndicatorVisibilityChanged;

        /// <summary>
        /// Asynchronously raise an alert with a single "OK" button which defaults to returning "OK"
        /// Respond to this alert by calling start handling alerts.
        /// </summary>
        /// <returns>The value of the button tapped by the user.</returns>
        /// <param name="clientId">Client id string.</param>
        /// <param name="title">Message title.</param>
        /// <param name="message">Message body text.</param>
        public async Task<string> RaiseAlertAsync(Guid clientId, string title, string message)
        {
            return await RaiseAlertAsync(
				clientId, 
				title, 
				message, 
				Localization.GetText("Button.OK")
            );
        }

        /// <summary>
        /// Asynchronously raise an alert. Respond to this alert by calling start handling alerts.
        /// </summary>
        /// <returns>The value of the button tapped by the user.</returns>
        /// <param name="title">Message title</param>
        /// <param name="message">Message body text.</param>
        /// <param name="actions">Buttons on the alert.</param>
        public async Task<string> RaiseAlertAsync(Guid clientId, string title, string message, params string[] actions)
		{
			Func<Alert, Task<string>> handler = null;

			lock (alertHandlerLock) {
				if (AlertHandlers.ContainsKey(clientId)) {
					// The last registered handler is the most relevant
					handler = AlertHandlers[clientId][AlertHandlers[clientId].Count - 1];
				}
			}

			if (handler != null) {
				var alert = new Alert(title, message, actions);
				return await handler(alert);
			}
            
			logger.Warn($"Alert raised but is no alert handler. Title: {title}. Message: {message}. ClientId: {clientId}.");
			return null;
		}

        public void SetShouldShowNetworkIndicatorForId(Guid guid, bool visible)
        {
            if(visible)
            {
                var oldCount = this.activeNetworkIndicatorRequests.Count;
                this.activeNetworkIndicatorRequests.Add(guid);
                var newCount = this.activeNetworkIndicatorRequests.Count;

                if (oldCount == 0 && newCount > 0)
                {
                    this.NetworkStatusIndicatorVisibilityChanged?.Invoke(this, true);
                }
            }
            else if(!visible)
            {
                var oldCount = this.activeNetworkIndicatorRequests.Count;
                if (this.activeNetworkIndicatorRequests.Contains(guid))
                {
                    this.activeNetworkIndicatorRequests.Remove(guid);
                }
                var newCount = this.activeNetworkIndicatorRequests.Count;

                if (newCount != oldCount && newCount == 0)
                {
                    this.NetworkStatusIndicatorVisibilityChanged?.Invoke(this, false);
                }
            }
        }
		
        public void BroadcastNotification(Notification notification)
		{
			NotificationReceived?.Invoke(this, notification);
		}
	}
}
