/*
 * Serves files bundled in the app package as streams; it checks that the file exists first, so a
 * missing file yields null instead of an open attempt.
 */
using System.IO;
using Deku.Services.Platform;
using Microsoft.Maui.Storage;

namespace Deku.Platform;

public class MauiBundledResourceProvider : IBundledResourceProvider
{
    public async Task<Stream> GetStreamAsync(string resourceName)
    {
        if (!await ExistsAsync(resourceName))
        {
            return null;
        }

        return await FileSystem.OpenAppPackageFileAsync(resourceName);
    }

    public async Task<bool> ExistsAsync(string resourceName)
    {
        return await FileSystem.AppPackageFileExistsAsync(resourceName);
    }
}
