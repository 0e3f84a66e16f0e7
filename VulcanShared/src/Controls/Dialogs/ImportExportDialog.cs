using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Storage;
using Venus;
using Venus.Controls.Dialogs;
using VulcanShared.Exporters;
using VulcanShared.Model;
using VulcanShared.Services;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace VulcanShared.Controls.Dialogs;

/// <summary>
/// Import (upload files, queued on the Importer: a text outline into the open brain, at its active
/// thought; the other formats each into a new brain) or export of ActionBrain (the archive backup
/// control, or one of the exporters into a chosen folder). Show picks the format of each direction
/// and which one is open first.
/// </summary>
public class ImportExportDialog : VenusComponentBase
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.Dialogs.ImportExportDialog");

    [Parameter] public ExtendedBrainInfo ActionBrain { get; set; }

    /// <summary>The platform's picker, which a folder upload goes through where the page has one.</summary>
    [Parameter] public Func<PickOptions, bool, bool, Task<string[]>> OnFilePickerOverrideAsync { get; set; }

    /// <summary>The brain page the dialog was opened from; none on the brains list.</summary>
    [CascadingParameter] public IInteractionContext InteractionContext { get; set; }

    [Inject] private ILocalizer Localizer { get; set; }
    [Inject] private VulcanClientInfo ClientInfo { get; set; }
    [Inject] private VulcanConfiguration VulcanConfiguration { get; set; }
    [Inject] private Importer Importer { get; set; }
    [Inject] private IFileOpener FileOpener { get; set; }
    [Inject] private IDependencyResolver DependencyResolver { get; set; }
    [Inject] private VenusSession VenusSession { get; set; }

    private BaseDialog _baseDialog;
    private BackupToBrainArchiveControl _backupControl;
    private ImportType _importType;
    private ExportType _exportType;
    private bool _isExport;
    private bool _isExporting;

    public void Show(ImportType importType, ExportType exportType, bool isExport)
    {
        _importType = importType;
        _exportType = exportType;
        _isExport = isExport;
        _baseDialog.Show();
        StateHasChanged();
    }

    public void Hide() => _baseDialog.Hide();

    private IBrainDataExporter CreateExporter() => _exportType switch
    {
        ExportType.Folders => new FolderBrainDataExporter(null),
        ExportType.MarkdownFiles => new MarkdownFilesBrainDataExporter(),
        ExportType.TextOutline => new TextOutlineBrainDataExporter(),
        ExportType.JsonFiles => new JsonBrainDataExporter(DependencyResolver.Resolve<UserImportExport>()),
        _ => null
    };

    private Task HandleUploadsCompletedAsync(List<string> paths, bool isFolderUpload)
    {
        // Queued, not run: the Importer reports progress and the result itself. The upload control
        // deletes its folder once the dialog closes, so each upload first moves into a folder of
        // its own, which the import keeps (by name) until the Importer cleans it up.
        paths = paths.Select(path =>
        {
            var ownPath = Path.Combine(VulcanConfiguration.UploadTempDirectory, Guid.NewGuid().ToString(), Path.GetFileName(path));
            Directory.CreateDirectory(Path.GetDirectoryName(ownPath)!);
            if (Directory.Exists(path))
                Directory.Move(path, ownPath);
            else
                File.Move(path, ownPath);
            return ownPath;
        }).ToList();
        if (paths.Count > 0)
            Importer.QueueImports(ClientInfo.ClientId, ClientInfo.UserId, _importType, null,
                _importType == ImportType.TextFile ? InteractionContext?.BrainContext : null, paths, Localizer);
        Hide();
        return Task.CompletedTask;
    }

    private async Task ExportAsync(IBrainDataExporter exporter)
    {
        var folder = await FileOpener.PickFolderAsync();
        if (string.IsNullOrEmpty(folder) || ActionBrain == null) return;

        _isExporting = true;
        StateHasChanged();
        try
        {
            using var brainContext = DependencyResolver.Resolve<BrainContext>();
            await brainContext.InitAsync(ClientInfo.ClientId, ActionBrain, VulcanConfiguration.PastedNotesImagesDirectory, false);
            // A single-file export is written to a file named after the brain in the chosen folder.
            var path = exporter.IsSingleFile ? Path.Combine(folder, ActionBrain.Name.FilterIllegalFilenameCharacters() + "." + exporter.FileExtension) : folder;
            var result = await exporter.ExportAsync(brainContext, Guid.NewGuid(), path, false, null, CancellationToken.None, (_, _) => { });
            Hide();
            VenusSession.DisplayAlert(result.DidSucceed ? Localizer["Export.Complete"] : result.Message ?? Localizer["Export.ErrorDuringExport"]);
        }
        catch (Exception e)
        {
            logger.Error(LogMessage.Create("Export failed: " + e));
            VenusSession.DisplayAlert(Localizer["Export.ErrorDuringExport"]);
        }
        finally
        {
            _isExporting = false;
            StateHasChanged();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BaseDialog>(0);
        builder.AddComponentParameter(1, "Title", Localizer[_isExport ? "Commands.Brain.ExportBrain" : "Commands.Brain.ImportBrain"]);
        builder.AddComponentParameter(2, "ShowCloseDialogButton", true);
        builder.AddComponentParameter(3, "Settings", new BaseDialog.DialogSettings { IsFullPageWidthWhenNarrow = true, IsDraggable = true });
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildContent);
        builder.AddComponentReferenceCapture(5, value => _baseDialog = (BaseDialog)value);
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col gap-4 max-w-[30rem]");

        // The two directions as tabs; the one Show asked for is open first. Export acts on
        // ActionBrain, so without one (the brains list) there is only import.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex flex-row gap-2");
        foreach (var export in ActionBrain == null ? new[] { false } : new[] { false, true })
        {
            builder.OpenElement(4, "button");
            builder.SetKey(export);
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "class", "px-2 py-1 rounded " + (export == _isExport ? "bg-vapp-btn-active" : "hover:bg-vapp-btn-hover"));
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _isExport = export));
            builder.AddContent(8, Localizer[export ? "Commands.Brain.ExportBrain" : "Commands.Brain.ImportBrain"]);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (!_isExport)
        {
            // Folder formats take a folder, the others files.
            var isFolderFormat = _importType is ImportType.Folders or ImportType.MarkdownFiles or ImportType.ObsidianVault;
            if (isFolderFormat)
                builder.OpenComponent<Venus.Controls.FolderUploadControl>(9);
            else
                builder.OpenComponent<Venus.Controls.FileUploadControl>(9);
            builder.AddComponentParameter(10, "UploadPath", VulcanConfiguration.UploadTempDirectory);
            builder.AddComponentParameter(11, "UploadsStarted", (Action)StateHasChanged);
            builder.AddComponentParameter(12, "UploadsCompletedAsync", (Func<List<string>, bool, Task>)HandleUploadsCompletedAsync);
            if (!isFolderFormat)
                builder.AddComponentParameter(13, "AllowMultiple", true);
            else if (OnFilePickerOverrideAsync != null)
                builder.AddComponentParameter(32, "OnClickOverrideAsync", OnFilePickerOverrideAsync);
            builder.CloseComponent();
        }
        else if (_exportType == ExportType.BrainArchive)
        {
            builder.OpenComponent<BackupToBrainArchiveControl>(14);
            builder.AddComponentParameter(15, "ActionBrain", ActionBrain);
            builder.AddComponentParameter(16, "OnUpdate", (Action)StateHasChanged);
            builder.AddComponentParameter(17, "OnCancel", (Action)Hide);
            builder.AddComponentReferenceCapture(26, value => _backupControl = (BackupToBrainArchiveControl)value);
            builder.CloseComponent();
            // The control reports progress and the finished archive itself.
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "type", "button");
            builder.AddAttribute(29, "class", "btn-quiet w-fit");
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _backupControl.BackupToBrainArchive(); Hide(); }));
            builder.AddContent(31, Localizer["Commands.Brain.BackupToBrainArchive"]);
            builder.CloseElement();
        }
        else if (CreateExporter() is { } exporter)
        {
            builder.OpenElement(18, "div");
            builder.AddContent(19, exporter.Description);
            builder.CloseElement();
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "type", "button");
            builder.AddAttribute(22, "class", "btn-quiet w-fit");
            builder.AddAttribute(23, "disabled", _isExporting);
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportAsync(exporter)));
            builder.AddContent(25, exporter.DisplayName);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
