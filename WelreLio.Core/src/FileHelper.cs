namespace WelreLio.Core;

public static class FileHelper
{
    /// <summary>
    /// Added to the name of an attachment file that is stored encrypted.
    /// </summary>
    public const string EncryptedFileExtension = ".brenc";
}
