using System;
using System.Globalization;
 
namespace WelreLio.Cloud.Core.Model;
 
public static class AppleDateParser
{
    /// <summary>
    /// Returns default(DateTime) for null or empty input, so callers cannot tell a missing date
    /// from that value. Any other format throws FormatException.
    /// </summary>
    public static DateTime ParseAppleDate(string appleDateString)
    {
        if (string.IsNullOrEmpty(appleDateString))
            return default;
 
        // Apple dates are in format "2023-09-30 15:32:45 Etc/GMT" - this show as UTC (Etc/GMT = UTC)
        return DateTime.ParseExact(
            appleDateString,
            "yyyy-MM-dd HH:mm:ss 'Etc/GMT'",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    }
}
