using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;

namespace VulcanShared;

/// <summary>
/// Runs import converters against the job's sync data store, and pastes text outlines into a brain.
/// </summary>
public class ConversionManager
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.ConversionManager");
    private readonly ISyncDataStore _syncDataStore;

    public ConversionManager(ISyncDataStore syncDataStore)
    {
        _syncDataStore = syncDataStore;
    }

    /// <summary>
    /// A converter that throws gives a failed result carrying the exception's message; a
    /// cancellation is passed on.
    /// </summary>
    public async Task<ConversionResult> ConvertAsync(ConverterBase converter, string sourcePath, Guid jobId, Guid userId,
        bool intoExistingBrain, Guid brainId, Guid thoughtId, CancellationToken cancellationToken, Action<string>? progress)
    {
        try
        {
            return await converter.ConvertAsync(_syncDataStore, sourcePath, jobId, userId, intoExistingBrain, brainId, thoughtId, cancellationToken, progress);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.Error(LogMessage.Create($"Conversion of {sourcePath} with {converter.GetType().Name} failed: {ex}"));
            return ConversionResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Pastes the outline under the active thought the way an imported text file is pasted: the
    /// outline becomes a clipboard bundle (one thought per line, children under the line above
    /// them), which is pasted as a text outline.
    /// </summary>
    public async Task<GenericResponse<ThoughtPasteResponseData>> PasteTextOutlineAsync(DesktopBrainContext brainContext, string text, Action<string>? progress)
    {
        var jobId = Guid.NewGuid();
        var conversion = await ConvertAsync(new PlainTextConverter(brainContext, false), text, jobId, brainContext.Brain.UserId,
            true, brainContext.BrainId, brainContext.ActiveThoughtId, CancellationToken.None, progress);
        if (!conversion.DidSucceed)
            return GenericResponse<ThoughtPasteResponseData>.CreateError(conversion.Message);

        var bundle = await brainContext.CreateThoughtClipboardBundleAsync(jobId, Guid.NewGuid());
        return await brainContext.PasteThoughtsAsync(brainContext.ActiveThoughtId, bundle, true, false);
    }
}
