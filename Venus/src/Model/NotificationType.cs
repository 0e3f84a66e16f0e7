/*
 * Notification kinds: Info, Warning, Error and Success.
 */
namespace Venus.Model
{
    public enum NotificationType
    {
        Info,
        Warning,
        Error,
        Success,
    }
}
