using MimeTypes = WelreLio.Core.MimeTypes;

namespace WelreLio.Sys;

/// <summary>
/// File name extensions and MIME types, from the MimeTypes table.
/// </summary>
public static class MimeTypeLookup
{
    /// <summary>
    /// The usual extension (with its dot) for the MIME type, or "" when it is unknown.
    /// </summary>
    public static string GetExtension(string mimeType)
    {
        if (string.IsNullOrWhiteSpace(mimeType))
            return "";
        var type = mimeType.Split(';')[0].Trim();
        var extension = MimeTypes.GetMimeTypeExtensions(type).FirstOrDefault();
        return extension == null ? "" : "." + extension.TrimStart('.');
    }

    public static string GetMimeType(string fileName, string defaultMimeType = "application/octet-stream") =>
        MimeTypes.TryGetMimeType(fileName, out var mimeType) ? mimeType : defaultMimeType;
}
