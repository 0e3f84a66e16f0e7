using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace Venus.Controls;

public partial class FileUploadControl : VenusComponentBase, IDisposable
{
	private static readonly ILogger logger = LogManager.GetLogger("Venus.Controls.FileUploadControl");

	[Inject] private IJSRuntime JSRuntime { get; set; }

	[Inject] private TempFileDeletionHelper TempFileDeletionHelper { get; set; }

	[Parameter] public RenderFragment CustomFragment { get; set; }

	[Parameter] public string UploadPath { get; set; }

	[Parameter] public bool ClearAfterCompletion { get; set; } = true;

	[Parameter] public string ElementId { get; set; } = "file-upload-control";

	[Parameter] public Func<IBrowserFile, bool> AcceptUpload { get; set; }

	[Parameter] public Action UploadsStarted { get; set; }

	[Parameter] public Func<List<string>, bool, Task> UploadsCompletedAsync { get; set; }

	[Parameter] public bool WithBorder { get; set; }

	[Parameter] public bool AllowMultiple { get; set; }

	/// <summary>
	/// List of allowed file extensions including `.`, e.g `{".pdf", ".docx"}' or `{".png"}`.
	/// <remarks>
	/// This field is case-insensitive.
	/// MAUI Issue:
	/// - When using the browser file picker this will find all files matching where the start of the extension does not match.
	/// - This means "test.pdfs" will also present itself to the user despite ".pdf" not being selected.
	/// - Secondarily, w.r.t. the above "test.pdfs" will be uploaded to the system despite not being expected to.
	/// </remarks>
	/// </summary>
	[Parameter] public string[] FileTypeExtensions { get; set; }

	[Parameter] public PickOptions FilePickOptions { get; set; }

	public bool IsUploading => _uploads.Any(u => u.UploadStatus is UploadStatus.Pending or UploadStatus.Transferring);
	[Parameter] public bool IsHidden { get; set; }
	[Parameter] public bool HideDragTarget { get; set; }
	private string Description => AllowMultiple ? "Select files to upload" : "Select file to upload";
	[Parameter] public bool DisableDragDrop { get; set; }

	[Parameter] public Func<PickOptions, bool, bool, Task<string[]>> OnClickOverrideAsync { get; set; }

	public EventHandler UploadProgressing;

	Guid _guid;
	string _basePath;
	string _inputFileId;
	private List<Upload> _uploads = new();
	private List<Uploader> _uploaders = new();
	public InputFile _inputFile;

	protected override void Initialize()
	{
		// UploadPath must exist before Clear builds the per-batch subfolder path under it.
		Directory.CreateDirectory(UploadPath);
		Clear();
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (firstRender)
		{
			// Register with native drop handler
			var objRef = DotNetObjectReference.Create(this);
			if (!DisableDragDrop)
			{
				try
				{
					await JSRuntime.InvokeVoidAsync("window.blazorNativeDropHandler.registerUploadControl", ElementId, objRef);
				}
				catch (JSException ex) when (ex.Message.Contains("blazorNativeDropHandler") && ex.Message.Contains("undefined"))
				{
					logger.Debug(LogMessage.Create($"Native drop handler not available for upload control {ElementId} - drag/drop will not be enabled"));
				}
			}

			// Only initialize drag-and-drop feedback if default file picker is active
			if (OnClickOverrideAsync is null)
			{
				if (!DisableDragDrop)
				{
					try
					{
						await JSRuntime.InvokeVoidAsync("window.dragAndDropHelper.initUploadControlFeedback", _inputFileId);
					}
					catch (JSException ex) when (ex.Message.Contains("dragAndDropHelper") && ex.Message.Contains("undefined"))
					{
						logger.Debug(LogMessage.Create($"Drag-and-drop helper not available for upload control {_inputFileId}"));
					}
				}
			}
		}
	}

	public List<string> GetSuccessfulUploadPaths()
	{
		return _uploads
			.Where(u => u.UploadStatus == UploadStatus.Complete)
			.Select(u => u.LocalPath)
			.ToList();
	}

	public void Clear()
	{
		// This queues the previous batch folder before _basePath is replaced; on the first call
		// _basePath is null and nothing is queued.
		RemoveBaseDirectory();

		_uploads.Clear();

		// Append guid to have unique folder when this component is cleared, i.e a new upload.
		_guid = Guid.NewGuid();
		_basePath = Path.Combine(UploadPath, _guid.ToString());
		_inputFileId = $"file-upload-input-{_guid}";

		StateHasChanged();
	}

	public void Dispose()
	{
		foreach (var uploader in _uploaders)
			uploader.CancellationTokenSource.Cancel();

		// Cancellation is only requested above, so the folder is kept while any upload is still
		// Pending or InProgress.
		if (!IsUploading) RemoveBaseDirectory();
	}

	void RemoveBaseDirectory()
	{
		if (_basePath == null) return;
		TempFileDeletionHelper.QueueForDeletion(_basePath, false);
	}

	public void Update()
	{
		UploadProgressing?.Invoke(this, EventArgs.Empty);
		StateHasChanged();
	}

	private async Task OnInputFileChangeAsync(InputFileChangeEventArgs e)
	{
		const int maxNumberOfFiles = 10_000;

		try
		{
			// Might happen when using dropzone
			if (e.FileCount > maxNumberOfFiles)
				return;

			foreach (var browserFile in e.GetMultipleFiles(maxNumberOfFiles))
			{
				Upload upload = new(browserFile, _basePath);
				// && binds tighter than ||, so each clause is a separate reason to reject: the
				// custom check, a leading dot, or an extension not in the list.
				if (AcceptUpload is not null && !AcceptUpload(upload.BrowserFile) // custom check
					|| upload.Name.StartsWith('.') // temp files
					|| FileTypeExtensions != null && !FileTypeExtensions.Contains(Path.GetExtension(upload.Name), StringComparer.OrdinalIgnoreCase)) // extension
					upload.UploadStatus = UploadStatus.Rejected;

				// Rejected uploads are still added so the status list can show them; only Pending
				// ones are transferred.
				_uploads.Add(upload);
			}

			if (_uploads.Any(u => u.UploadStatus == UploadStatus.Pending))
			{
				UploadsStarted?.Invoke();

				// An idle uploader is reused so a batch started during another's transfer gets its
				// own uploader.
				Uploader uploader = _uploaders.FirstOrDefault(e => !e.IsUploading);
				if (uploader == null)
					_uploaders.Add(uploader = new Uploader(TempFileDeletionHelper));
				else
				{
					uploader.CancellationTokenSource.TryReset();
				}

				await uploader.TransferPendingUploads(_uploads, Update, RemoveBaseDirectory);

				// Only Complete paths are reported; rejected and cancelled uploads are left out.
				if (UploadsCompletedAsync is not null)
					await UploadsCompletedAsync(_uploads.Where(u => u.UploadStatus == UploadStatus.Complete).Select(e => e.LocalPath).ToList(),
						false);
				// Another batch may have started during the awaits above, so clearing waits until
				// nothing is Pending or InProgress.
				if (!IsUploading && ClearAfterCompletion)
				{
					_uploads.RemoveAll(upload => upload.UploadStatus == UploadStatus.Complete);
					Clear();
				}
			}
			else
				StateHasChanged();
		}
		catch (Exception ex)
		{
			logger.Error(LogMessage.Create($"Exception in OnInputFileChangeAsync : {ex}"));
		}
	}

	public List<Upload> GetUploads()
	{
		return _uploads;
	}

	private void CancelUpload(Upload upload)
	{
		upload.Cancel();

		// The cancelled entry stays visible for 3000 ms, then it is dropped and listeners get an
		// empty list.
		_ = Utils.SetOneShotTimer(() =>
		{
			_uploads.Remove(upload);
			UploadsCompletedAsync?.Invoke(new(), false).EnableExceptionLogging();
		}, 3000);
	}

	private async Task HandleOnClickOverrideAsync(MouseEventArgs arg)
	{
		try
		{
			if (OnClickOverrideAsync is null)
				return;

			// Picker results go straight to the completion callback, without the extension,
			// hidden-file or AcceptUpload checks.
			string[] files = await OnClickOverrideAsync(FilePickOptions, false, AllowMultiple);
			if (UploadsCompletedAsync is not null)
				await UploadsCompletedAsync(files.ToList(), false);
		}
		catch (Exception e)
		{
			logger.Error(LogMessage.Create($"Error using File Picker to select file/folder. \nException: {e}"));
		}
	}

	/// <summary>
	/// Native drop handler - called from JavaScript on a native drop event.
	/// This provides actual file system paths.
	/// Files are already in place (no copying needed since we have the actual paths).
	/// </summary>
	[JSInvokable]
	[Obfuscation(Exclude = true)]
	public async Task HandleNativeDropAsync(string dropDataJson)
	{
		try
		{
			var dropData = JsonConvert.DeserializeObject<NativeDropData>(dropDataJson);
			// A null result or a drop with no content returns without logging.
			if (dropData is not { HasContent: true })
				return;

			if (dropData.Files == null || dropData.Files.Count == 0)
			{
				logger.Warn(LogMessage.Create("No file paths provided to HandleNativeDropAsync"));
				return;
			}

			// Limit files if not allowing multiple
			var files = dropData.Files.Take(AllowMultiple ? 10000 : 1).ToList();

			logger.Info(LogMessage.Create($"HandleNativeDropAsync called with {dropData.Files.Count} files, {dropData.Folders.Count} folders"));

			// For native drag-drop, we get actual file system paths!
			// Files are already in place, no copying needed.
			// Just pass them directly to the completion handler.
			if (UploadsCompletedAsync is { } uploadsCompleted)
			{
				await UploadsCompletedAsync(files, false);
			}
		}
		catch (Exception ex)
		{
			logger.Error(LogMessage.Create($"Error in HandleNativeDropAsync: {ex}"));
		}
	}
}
