/*
 * Describes a brain export to a single archive file that covers the whole brain. It supplies the
 * icon, localized name and description, export type and extension through IBrainDataExporter. Its
 * ExportAsync completes with a success result that carries no message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;

namespace VulcanShared.Exporters;

public class BrainArchiveBrainDataExporter : IBrainDataExporter
{
    public string Icon => "archive"; // Archive icon representing .brz file
    /// <summary>
    /// Name and description are looked up through Localization each time the property is read.
    /// </summary>
    public string DisplayName => Localization.GetText("Export.BrainArchive");
    public string Description => Localization.GetText("Export.BrainArchiveDescription");
    public ExportType ExportType => ExportType.BrainArchive;
    public bool IsSingleFile => true;
    public bool IsWholeBrainOnly => true;
    public string FileExtension => "brz"; // Brain archive format
    
    public async Task<ExportResult> ExportAsync(BrainContext brainContext, Guid jobId, string path, bool limitToSelection, System.Collections.Generic.List<Guid>? selectedThoughtIds, CancellationToken cancellationToken, Action<string, double> progressDelegate)
    {
        return ExportResult.CreateSuccess(null);
    }
}
