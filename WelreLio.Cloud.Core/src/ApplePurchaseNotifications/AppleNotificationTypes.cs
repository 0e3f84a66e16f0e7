/*
 * String constants for the notificationType values in Apple's App Store Server Notifications V2
 * payloads. Code can compare an incoming type against these, such as a new subscription, a
 * renewal, a recovery, a refund, a revoke or a test notification.
 */
namespace WelreLio.Cloud.Core.ApplePurchaseNotifications
{
    /// <summary>
    /// Apple Server Notification V2 notificationType values.
    /// Reference: https://developer.apple.com/documentation/appstoreservernotifications/notificationtype
    /// </summary>
    public static class AppleNotificationTypes
    {
        public const string Subscribed = "SUBSCRIBED";
        public const string DidRenew = "DID_RENEW";
        public const string DidRecover = "DID_RECOVER";
        public const string Refund = "REFUND";
        public const string Revoke = "REVOKE";
        public const string Test = "TEST";
    }
}
