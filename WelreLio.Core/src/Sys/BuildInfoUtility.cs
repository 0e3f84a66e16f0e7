using System.Reflection;

namespace WelreLio.Sys;

public static class BuildInfoUtility
{
    /// <summary>
    /// The build date from the assembly's "BuildDate" metadata if it has one, else the time the
    /// assembly file was written (UTC).
    /// </summary>
    public static DateTime GetBuildDate(Assembly assembly)
    {
        var value = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildDate")?.Value;
        if (value != null && DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var date))
            return date;

        var location = assembly.Location;
        return string.IsNullOrEmpty(location) || !File.Exists(location) ? DateTime.MinValue : File.GetLastWriteTimeUtc(location);
    }
}
