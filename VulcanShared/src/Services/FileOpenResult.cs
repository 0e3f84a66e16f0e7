namespace VulcanShared.Services;

public enum FileOpenResult
{
    /// <summary>
    /// Initial state of the result
    /// </summary>
    Undefined,

    /// <summary>
    /// File was successfully opened
    /// </summary>
    Success,

    /// <summary>
    /// An unknown failure while trying to open the file
    /// </summary>
    UnknownFailure,
    /// <summary>
    /// These values give a specific reason the open failed, so the caller can show a more exact
    /// message than UnknownFailure.
    /// </summary>
    FileNotFound,
    NoApplicationAssociated,
    EncryptedFile,
}
