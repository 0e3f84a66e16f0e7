using System.Security.Cryptography;
using System.Text;
using WelreLio.Core.FileSystem;

namespace VulcanShared.Services;

/// <summary>
/// Decrypted copies of encrypted attachments, kept in a folder under the temp root so they can be
/// previewed and opened; each encrypted file has its own subfolder (named from a hash of its
/// path) holding the copy under the file's name without its encrypted extension.
/// </summary>
public static class EncryptedAttachmentCache
{
    private const string CacheDirectoryName = "DecryptedAttachments";
    private const string ReadMeFileName = "README.txt";

    private static string GetCacheRoot(CoreFilePathResolver coreFilePathResolver) =>
        Path.Combine(coreFilePathResolver.ResolveTempRoot(), CacheDirectoryName);

    private static string GetCacheDirectory(CoreFilePathResolver coreFilePathResolver, string encryptedPath)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(encryptedPath)));
        return Path.Combine(GetCacheRoot(coreFilePathResolver), Convert.ToHexString(hash, 0, 16));
    }

    /// <summary>Where the decrypted copy of the file is (or would be) kept, e.g. ".../report.pdf" for "report.pdf.x".</summary>
    public static string GetDecryptedTempPath(CoreFilePathResolver coreFilePathResolver, string encryptedPath) =>
        Path.Combine(GetCacheDirectory(coreFilePathResolver, encryptedPath), Path.GetFileNameWithoutExtension(encryptedPath));

    public static bool IsDecrypted(CoreFilePathResolver coreFilePathResolver, string encryptedPath) =>
        File.Exists(GetDecryptedTempPath(coreFilePathResolver, encryptedPath));

    /// <summary>Deletes the decrypted copy of one file, if there is one.</summary>
    public static void ClearDecryptionCache(CoreFilePathResolver coreFilePathResolver, string encryptedPath)
    {
        var directory = GetCacheDirectory(coreFilePathResolver, encryptedPath);
        if (Directory.Exists(directory))
            Directory.Delete(directory, recursive: true);
    }

    public static bool HasDecryptedCopies(CoreFilePathResolver coreFilePathResolver)
    {
        var root = GetCacheRoot(coreFilePathResolver);
        return Directory.Exists(root) && Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Any(f => Path.GetFileName(f) != ReadMeFileName);
    }

    /// <summary>Deletes every decrypted copy; returns how many were deleted.</summary>
    public static int ClearAllDecryptedCopies(CoreFilePathResolver coreFilePathResolver)
    {
        var root = GetCacheRoot(coreFilePathResolver);
        if (!Directory.Exists(root))
            return 0;
        var count = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Count(f => Path.GetFileName(f) != ReadMeFileName);
        Directory.Delete(root, recursive: true);
        return count;
    }

    /// <summary>Puts a note beside a decrypted copy saying what it is and that it will be removed.</summary>
    public static void WriteReadMe(string decryptedPath)
    {
        var directory = Path.GetDirectoryName(decryptedPath);
        if (string.IsNullOrEmpty(directory))
            return;
        File.WriteAllText(Path.Combine(directory, ReadMeFileName),
            "This folder holds a temporary decrypted copy of an encrypted attachment. " +
            "Changes made here are not saved back to the attachment, and the copy is deleted when decrypted copies are cleared.");
    }
}
