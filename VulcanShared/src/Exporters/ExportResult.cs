/*
 * Immutable outcome of an export, holding a success flag and a message, built only through the two
 * factory methods because the constructor is private.
 */
namespace VulcanShared.Exporters;

public sealed class ExportResult
{
    public bool DidSucceed { get; }
    public string Message { get; }
    
    private ExportResult(bool didSucceed, string message)
    {
        DidSucceed = didSucceed;
        Message = message;
    }
    
    public static ExportResult CreateSuccess(string? message = null) => new ExportResult(true, message);
    public static ExportResult CreateError(string errorMessage) => new ExportResult(false, errorMessage);
}
