/*
 * Locates note recovery files for the commands that show and clear them. The files are those
 * matching note-recovery-*.json in the folder that holds the configured log file. Both lookups
 * treat a missing folder as having no files. A failed enumeration is logged and likewise reported
 * as having no files, so enumeration errors reach callers only as an empty result.
 */
using System.IO.Compression;
using CommunityToolkit.Maui.Core;
using DotNet.Globbing;
using HtmlAgilityPack;
using ICSharpCode.SharpZipLib.Zip;
using SkiaSharp;
using WelreLio.Client.Model;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.UserManagement;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Core;
using WelreLio.Search;
using WelreLio.SkiaCommon;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Model;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Plugin.StoreReview;
using VulcanShared.Pages;
using ICircuitMessageBus = VulcanShared.Services.ICircuitMessageBus;
using CircuitMessageSource = VulcanShared.Services.CircuitMessageSource;
using ICircuitContext = VulcanShared.Services.ICircuitContext;

namespace VulcanShared.Commands;

internal static class NoteRecoveryFileLocator
{
    public const string SearchPattern = "note-recovery-*.json";

    public static string? GetRecoveryDirectory(VulcanInteractionManager interactionManager)
    {
        CoreConfiguration config = interactionManager.DependencyResolver.Resolve<CoreConfiguration>();
        // Path.GetDirectoryName returns null for a root path or a null input, and the callers
        // below treat null as having no files.
        return Path.GetDirectoryName(config.LogFilePath);
    }

    public static bool HasRecoveryFiles(VulcanInteractionManager interactionManager)
    {
        string? directory = GetRecoveryDirectory(interactionManager);
        if (directory == null || !Directory.Exists(directory))
        {
            return false;
        }

        try
        {
            // EnumerateFiles is lazy, so Any stops at the first match instead of listing the whole
            // folder.
            return Directory.EnumerateFiles(directory, SearchPattern).Any();
        }
        catch (Exception ex)
        {
            logger.Warn($"Failed to enumerate note recovery files in {directory}: {ex}");
            return false;
        }
    }

    public static string[] GetRecoveryFiles(VulcanInteractionManager interactionManager)
    {
        string? directory = GetRecoveryDirectory(interactionManager);
        if (directory == null || !Directory.Exists(directory))
        {
            return Array.Empty<string>();
        }

        try
        {
            // GetFiles returns the full path of every match, and an empty array also means that
            // none were found.
            return Directory.GetFiles(directory, SearchPattern);
        }
        catch (Exception ex)
        {
            logger.Warn($"Failed to list note recovery files in {directory}: {ex}");
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Although it is declared after the methods, this static field is initialized before its first
    /// use by any of them.
    /// </summary>
    private static readonly ILogger logger = LogManager.GetLogger(
        "VulcanShared.Commands.NoteRecoveryFileLocator"
    );
}
