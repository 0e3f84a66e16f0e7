/*
 * Logs unhandled exceptions as a block that starts with the app version and operating system name,
 * then a UTC timestamp, the origin, the entry-assembly flag and the terminal flag, and then the
 * exception. AppVersion and OperatingSystemName are static settings that callers set beforehand;
 * otherwise the header shows "unknown" and an empty name.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using WelreLio.Sys.Logging;

namespace Deku.Services;

public static class DekuUtilities
{
	static readonly ILogger logger = LogManager.GetLogger("Deku.Services.DekuUtilities");

	public static string OperatingSystemName { get; set; } = "";
	public static Version? AppVersion { get; set; }

	/// <summary>
	/// If building or writing the report itself throws, a fallback message naming that secondary
	/// exception's type is written to the console and the log, and the secondary exception is
	/// rethrown.
	/// </summary>
	public static void HandleUnhandledException(string origin, Exception exception, bool isTerminal)
	{
		try
		{
			HandleUnhandledExceptionInternal(origin, exception, isTerminal);
		}
		catch (Exception ex)
		{
			var message =
				$"{ex.GetType().FullName} thrown while handling unhandled exception. \nOrigin: {origin}, IsTerminal: {isTerminal}, \nException: \n{exception}";
			Console.WriteLine(message);
			logger.Error(LogMessage.Create($"\n**\n**\n****** Unhandled exception ******\n{message}================================\n\n"));
			throw;
		}
	}

	static void HandleUnhandledExceptionInternal(string origin, Exception exception, bool isTerminal)
	{
		var builder = new StringBuilder();
		var versionString = AppVersion?.ToString() ?? "unknown";
		builder.Append("WelreLio " + versionString + " - " + OperatingSystemName + Environment.NewLine);
		// Recorded as a flag in the report; GetEntryAssembly can return null, for example when the
		// process was not started from a managed executable.
		var isEntryAssemblyNull = System.Reflection.Assembly.GetEntryAssembly() == null;
		// Uses a fixed 24-hour UTC format, so timestamps do not depend on the local culture or
		// time zone.
		builder.Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine);
		builder.Append("Origin: " + origin + " IsEntryAssemblyNull: " + isEntryAssemblyNull.ToString() + " Terminal: " + isTerminal.ToString() + Environment.NewLine);
		builder.Append(exception + Environment.NewLine);

		logger.Error(LogMessage.Create($"\n**\n**\n****** Unhandled exception ******\n{builder}================================\n\n"));
	}
}
