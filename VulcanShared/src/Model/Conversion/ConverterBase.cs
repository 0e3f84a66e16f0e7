using WelreLio.Core.Data;
using WelreLio.Core.Model;

namespace VulcanShared;

/// <summary>
/// One import format: reads a source file or folder and writes its thoughts and links into the
/// import job's sync data store, where the importer (BrainProvider.TryImportBrainAsync) takes them.
/// </summary>
public abstract class ConverterBase
{
    /// <summary>True when the source is another format that is converted, not a brain archive.</summary>
    public virtual bool IsConversion => true;

    public abstract Task<ConversionResult> ConvertAsync(ISyncDataStore syncDataStore, string sourcePath, Guid jobId, Guid userId,
        bool intoExistingBrain, Guid brainId, Guid thoughtId, CancellationToken cancellationToken, Action<string>? progress);
}

/// <summary>What a conversion produced; Message tells why it failed.</summary>
public class ConversionResult
{
    public bool DidSucceed { get; init; }
    public string Message { get; init; } = "";
    public Guid BrainId { get; init; }
    public IEnumerable<CoreBrainAccessEntry> BrainAccessEntries { get; init; } = new List<CoreBrainAccessEntry>();
    public int OrphanedAttachmentCount { get; init; }

    public static ConversionResult Failed(string message) => new() { DidSucceed = false, Message = message };
}
