/*
 * Event args holding one application status notification kind, taken from the nested EventType and
 * fixed at construction.
 */
namespace WelreLio.Core
{
    /// <summary>
    /// Event args for the Global Init event handler.
    /// </summary>
    public class GlobalStatusEventArgs
    {
        /// <summary>
        /// Undefined comes first, so it is the default value.
        /// </summary>
        public enum EventType
        {
            Undefined,
            DidEnterBackground,
            WillEnterForeground,
            WillExitApplication,
            DidImportUsers,
            STARTUP_COMPLETED,
            SHUTDOWN_COMPLETED,
            LicenseInfoChanged
        }

        public EventType Type { get; private set; }

        public GlobalStatusEventArgs(EventType type)
        {
            Type = type;
        }
    }
}
