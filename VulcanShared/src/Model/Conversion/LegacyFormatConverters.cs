// Stand-in: the version-8 brain formats (ImportType.WelreLio8Brain / WelreLio8XML) are not described
// anywhere in this tree, so these two converters can't read them and report the import as failed.
using WelreLio.Core.Data;

namespace VulcanShared;

public class BrainXMLConverter : ConverterBase
{
    public override Task<ConversionResult> ConvertAsync(ISyncDataStore syncDataStore, string sourcePath, Guid jobId, Guid userId,
        bool intoExistingBrain, Guid brainId, Guid thoughtId, CancellationToken cancellationToken, Action<string>? progress) =>
        Task.FromResult(ConversionResult.Failed("Version 8 brains can't be imported here."));
}

public class JavaBrainConverter : BrainXMLConverter
{
}
