using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using VulcanShared.Services;
using WelreLio.Core;
using WelreLio.Sys.Logging;

namespace Deku.Platforms.Android;

public class FileOpener : IFileOpener
{
    /// <summary>
    /// This logger name says Windows although the class is the Android opener.
    /// </summary>
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Platforms.Windows.FileOpener");

    public async Task<FileOpenResult> OpenFileAsync(string path)
    {
        // Directories count as existing too, and they are passed to the launcher like files.
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return FileOpenResult.NoFileFound;
        }

        var mimeType = MimeTypeLookup.GetMimeType(Path.GetFileName(path), "*/*");

        try
        {
            await Launcher.Default.OpenAsync(new OpenFileRequest
            {
                File = new ReadOnlyFile(path, mimeType)
            });
            return FileOpenResult.Success;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Exception when attempting to open {path}:\n{ex}"));
            return FileOpenResult.Exception;
        }
    }
}
