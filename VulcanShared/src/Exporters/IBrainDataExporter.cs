using WelreLio.Client;
using WelreLio.Core.Model;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace VulcanShared.Exporters;

/// <summary>
/// Defines the contract for an exporter that can be detected and registered
/// by the application. Exporters can be for full brain exports or
/// selection-based exports.
/// </summary>
internal interface IBrainDataExporter
{
    /// <summary>
    /// A string representing the icon for the exporter (e.g. image file name), which will be shown
    /// in the menu items. Can be an empty string to indicate no icon.
    /// </summary>
    public string Icon { get; }

    /// <summary>
    /// A friendly name for the exporter, which can be shown in the app's menu.
    /// </summary>
    public string DisplayName { get; }

    /// <summary>
    /// A longer textual description for the exporter, which could be used for
    /// documentation or UI tooltips.
    /// </summary>
    public string Description { get; }

    /// <summary>
    /// Distinguishes full-brain exports from selection-based exports when exporters are registered.
    /// </summary>
    public ExportType ExportType { get; }

    /// <summary>
    /// Some exports are broken-out into many files (e.g. one file per thought).
    /// Those will have this set to false. If true, the exporter can imply that
    /// the exported data goes into its own, pre-determined and calculated,
    /// path (which was passed to the constructor).
    /// </summary>
    public bool IsSingleFile { get; }

    /// <summary>
    /// True for exports that can only export the entire brain (not just a selection of thoughts)
    /// </summary>
    public bool IsWholeBrainOnly { get; }

    /// <summary>
    /// The file extension that the exported file(s) should have (without the period).
    /// Empty string if none.
    /// </summary>
    public string FileExtension { get; }

    /// <summary>
    /// This should encapsulate the entire process of exporting to a file. It 
    /// should open and close any database connections, but should otherwise
    /// assume that the checks have been made for the validity of the export
    /// (e.g. for the export path, and any selected thoughts)
    /// </summary>
    public Task<ExportResult> ExportAsync(BrainContext brainContext,
                                           Guid jobId,
                                           string path,
                                           bool limitToSelection,
                                           List<Guid> selectedThoughtIds,
                                           CancellationToken cancellationToken,
                                           Action<string, double> progressDelegate);
}

/// <summary>
/// How links between thoughts are written in exported output.
/// </summary>
public enum ThoughtLinkFormat
{
    Relative,
    BrainProtocol,
    WebUrls
}
