using System.Globalization;

namespace WelreLio.Cloud.Core;

public static class SalesApiConnectorExtensions
{
   /// <summary>
   /// Sender and receiver must share this exact pattern, since parsing is exact; "zzz" carries the
   /// offset as "+hh:mm", e.g. "2024-01-05 09:30:00.250 @+02:00".
   /// </summary>
   private static readonly string DateTransportFormat = "yyyy-MM-dd HH:mm:ss.fff @zzz";

   public static DateTimeOffset ParseDateTransportString(this string dateString)
   {
      // Throws FormatException when the text does not match the pattern exactly, and
      // ArgumentNullException on null.
      return DateTimeOffset.ParseExact(dateString, DateTransportFormat, CultureInfo.InvariantCulture);
   }

   public static string ToDateTransportString(this DateTimeOffset dateTimeOffset)
   {
      // Uses the invariant culture, like the parse, so the output matches what
      // ParseDateTransportString accepts.
      return dateTimeOffset.ToString(DateTransportFormat, CultureInfo.InvariantCulture);
   }
}
