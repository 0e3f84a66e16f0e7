using WelreLio.Core;

namespace Deku;

/// <summary>
/// Helper class for managing beta release expiration logic.
/// Applies to desktop platforms only (Mac, Windows, Linux).
/// </summary>
public static class BetaReleaseHelper
{
    /// <summary>
    /// Indicates if this is a beta release. True for desktop platforms (Mac, Windows, Linux).
    /// </summary>
    public static bool IsBetaRelease => !BackendPlatformInfo.IsAndroid && !BackendPlatformInfo.IsIos;

    /// <summary>
    /// The date when the beta release expires.
    /// </summary>
    public static DateTime ExpiryDate => new DateTime(2026, 9, 15);

    /// <summary>
    /// Calculates the number of days until the beta release expires.
    /// Returns int.MaxValue for non-beta releases (no expiration).
    /// </summary>
    public static int DaysUntilExpiration
    {
        get
        {
            // Mobile builds never expire; int.MaxValue keeps AppIsExpired false.
            if (!IsBetaRelease)
                return int.MaxValue; // No expiration for non-beta releases

            // Adding 0.5 before rounding biases toward the next whole day, e.g. 2.2 days left
            // gives 2.7, which rounds to 3.
            var daysUntilExpiration = ExpiryDate.Subtract(DateTime.Now).TotalDays + 0.5;
            return (int)Math.Round(daysUntilExpiration);
        }
    }

    /// <summary>
    /// Determines if the current date has passed the beta expiration date.
    /// </summary>
    public static bool AppIsExpired
    {
        get
        {
            // True from the day the rounded count reaches zero, which can be slightly before the
            // expiry moment.
            return DaysUntilExpiration <= 0;
        }
    }
}
