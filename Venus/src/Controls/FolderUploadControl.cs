/*
 * Lets a user pick or drop a folder, then either copies the browser-supplied files into a fresh
 * directory under UploadPath or passes native file-system paths straight to the parent. With no
 * click override, a transparent folder-mode InputFile covers the drop box. JavaScript reports each
 * file's relative path through CallbackOnFolderUploadAsync, and StartUploadAsync uses those
 * records to rebuild subfolders under _basePath before the Uploader transfers the files. With a
 * click override, clicks go to the override picker and native drops arrive as JSON; both send
 * paths to UploadsCompletedAsync without copying. Clear and Dispose queue the current _basePath
 * for deletion.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Newtonsoft.Json;
using SkiaSharp;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus.Controls;
using Venus.Model;

namespace Venus.Controls {

public class FolderUploadControl : VenusComponentBase, IDisposable {
	private static readonly ILogger logger = LogManager.GetLogger();

	/// <summary>
	/// Drop-hover glow: the transparent base values let the transition animate when the
	/// drop-hovered class is toggled.
	/// </summary>
	const string FeedbackStyles = "<style>\n\t.upload-control-feedback {\n\t\tbox-shadow: inset 0 0 48px 0px transparent, 0 0 34px 0px transparent;\n\t\toutline-style: solid;\n\t\toutline-color: transparent;\n\t\toutline-offset: -1px;\n\t}\n\n\t.upload-control-feedback.drop-hovered {\n\t\tbox-shadow: inset 0 0 48px 0px rgb(var(--vapp-accent-primary) / 0.32), 0 0 34px 0px rgb(var(--vapp-accent-primary) / 0.53);\n\t\tborder-color: rgb(var(--vapp-accent-primary));\n\t\toutline-style: solid;\n\t\toutline-color: rgb(var(--vapp-accent-primary));\n\t}\n</style>\n\n";
	const string FeedbackClass = "upload-control-feedback bg-vapp-surface-1 border border-vapp-border-subtle rounded-xl transition-all duration-150 ease-out";
	const string BoxStyle = "width:200px;height:150px;";

	[Inject]
	private TempFileDeletionHelper TempFileDeletionHelper { get; set; } = default!;

	[Inject]
	private IJSRuntime JSRuntime { get; set; } = default!;

	[Inject]
	private VenusJS VenusJS { get; set; } = default!;


	[Parameter]
	public string ElementId { get; set; } = "folder-upload-control";
	[Parameter]
	public string UploadPath { get; set; } = default!;
	[Parameter]
	public Action? UploadsStarted { get; set; }
	[Parameter]
	public Func<List<string>, bool, Task>? UploadsCompletedAsync { get; set; }
	[Parameter]
	public bool WithBorder { get; set; } = false;
	[Parameter]
	public bool DisableDragDrop { get; set; }
	[Parameter] // Path to file/folder, Return a single element, {"folder:filePath"}
	public Func<Microsoft.Maui.Storage.PickOptions?, bool, bool, Task<string[]>>?
		OnClickOverrideAsync { get; set; } = default!;

	/// <summary>
	/// True while StartUploadAsync runs; it disables the rendered InputFile so a second selection
	/// cannot start during a transfer.
	/// </summary>
	public bool UploadStarted { get; private set; }

	/// <summary>
	/// Accumulates across selections until Clear empties it; the same list is shown by
	/// UploadStatusControl and handed to the Uploader.
	/// </summary>
	List<Upload> _uploads = [];
	/// <summary>
	/// Names both the per-session upload directory and the InputFile element id that the JavaScript
	/// setup calls receive, so Clear gives each session a new value for both.
	/// </summary>
	Guid _guid;
	string? _basePath;
	Uploader _uploader = default!;

	string Description => "Select folder to upload";

	/// <summary>
	/// One record per file reported by JavaScript, used only to recover each file's relative folder
	/// path.
	/// </summary>
	List<FolderUploadInfo> _folderUploadInfos = [];

	protected override void BuildRenderTree(RenderTreeBuilder builder) {
		builder.AddMarkupContent(0, FeedbackStyles);
		builder.OpenElement(1, "div");
		builder.AddAttribute(2, "id", ElementId);
		builder.AddAttribute(3, "class", "upload-control drop-zone-enabled flex flex-col gap-4");
		builder.OpenElement(4, "div");
		builder.AddAttribute(5, "class", (WithBorder ? "border border-vapp-border rounded-md" : "") + " p-4");
		builder.OpenElement(6, "div");
		builder.AddAttribute(7, "class", "grid place-items-center pb-4");
		builder.OpenElement(8, "div");
		builder.AddAttribute(9, "class", "mx-auto cursor-pointer");

		// A click override replaces the InputFile with a plain clickable box. The two branches use
		// disjoint sequence numbers so the renderer never confuses their elements.
		if (OnClickOverrideAsync != null) {
			builder.OpenElement(10, "div");
			builder.AddAttribute(11, "class", FeedbackClass);
			builder.AddAttribute(12, "style", BoxStyle);
			builder.AddAttribute(13, "data-upload-control-id", ElementId);
			builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleOnClickOverrideAsync));
			builder.OpenElement(15, "div");
			builder.AddAttribute(16, "class", "grid place-items-center");
			builder.AddAttribute(17, "style", "height:150px;");
			builder.OpenElement(18, "div");
			builder.AddAttribute(19, "class", "text-center");
			builder.AddMarkupContent(20, "<span class=\"text-5xl\"><i class=\"fas fa-file-upload\"></i></span>\n\t\t\t\t\t\t\t\t");
			builder.OpenElement(21, "div");
			builder.AddAttribute(22, "class", "pt-1");
			builder.AddContent(23, Description);
			builder.CloseElement();
			if (!DisableDragDrop) {
				builder.AddMarkupContent(24, "<div class=\"text-vapp-text-muted\">or use drag and drop</div>");
			}
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}
		else {
			builder.OpenElement(25, "div");
			builder.AddAttribute(26, "class", "relative");
			builder.AddAttribute(27, "style", BoxStyle);
			builder.OpenElement(28, "div");
			builder.AddAttribute(29, "class", FeedbackClass);
			builder.AddAttribute(30, "style", BoxStyle);
			builder.OpenElement(31, "div");
			builder.AddAttribute(32, "class", "grid place-items-center");
			builder.AddAttribute(33, "style", "height:150px;");
			builder.OpenElement(34, "div");
			builder.AddAttribute(35, "class", "text-center");
			builder.AddMarkupContent(36, "<span class=\"text-5xl\"><i class=\"fas fa-file-upload\"></i></span>\n\t\t\t\t\t\t\t\t\t");
			builder.OpenElement(37, "div");
			builder.AddAttribute(38, "class", "pt-1");
			builder.AddContent(39, Description);
			builder.CloseElement();
			if (!DisableDragDrop) {
				builder.AddMarkupContent(40, "<div class=\"text-vapp-text-muted\">or use drag and drop</div>");
			}
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.AddMarkupContent(41, "\n\t\t\t\t\t\t");
			// Stretched over the box at zero opacity, so clicks and drops on the box land on the
			// file input. webkitdirectory and mozdirectory make the picker choose whole folders.
			builder.OpenComponent<InputFile>(42);
			builder.AddComponentParameter(43, "id", _guid);
			builder.AddComponentParameter(44, "style", "position:absolute; top:0; left:0; width:100%; height:100%; opacity:0; cursor:pointer;");
			builder.AddComponentParameter(45, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnInputFileChange));
			builder.AddComponentParameter(46, "webkitdirectory", true);
			builder.AddComponentParameter(47, "mozdirectory", true);
			builder.AddComponentParameter(48, "disabled", UploadStarted);
			builder.CloseComponent();
			builder.CloseElement();
		}

		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(49, "\n\n\t\t");
		builder.OpenComponent<UploadStatusControl>(50);
		builder.AddComponentParameter(51, "Uploads", _uploads);
		builder.AddComponentParameter(52, "OnCancelUpload", (Action<Upload>)CancelUpload);
		builder.CloseComponent();
		builder.CloseElement();
		builder.CloseElement();
	}

	protected override void Initialize() {
		_uploader = new Uploader(TempFileDeletionHelper);

		// UploadPath must already be set here; Clear then derives _basePath from it.
		Directory.CreateDirectory(UploadPath);
		Clear();
	}

	protected override async Task OnAfterRenderAsync(bool firstRender) {
		if (firstRender) {
			var dotNetReference = DotNetObjectReference.Create(this);

			// Not awaited; it passes the element id and a .NET reference so the script can call
			// CallbackOnFolderUploadAsync.
			_ = VenusJS.VenusUtilsInvokeVoidAsync("setupFolderUploadElement", _guid, dotNetReference);
			if (!DisableDragDrop && OnClickOverrideAsync != null) {
				try {
					// Only JS errors that mention an undefined blazorNativeDropHandler are caught
					// below; any other JSException still propagates out of this method.
					await JSRuntime.InvokeVoidAsync("window.blazorNativeDropHandler.registerUploadControl", ElementId, dotNetReference);
				}
				catch (JSException e) when (e.Message.Contains("blazorNativeDropHandler") && e.Message.Contains("undefined")) {
					// Expected in contexts where drop-zones.js is not loaded (iframes, sub-pages, etc.)
					logger.Debug(LogMessage.Create($"Native drop handler not available for upload control {ElementId} - drag/drop will not be enabled"));
				}
			}
			else if (!DisableDragDrop && OnClickOverrideAsync == null) {
				await JSRuntime.InvokeVoidAsync("window.dragAndDropHelper.initUploadControlFeedback", _guid.ToString());
			}
		}
	}

	public List<string> GetSuccessfulUploadPaths() {
		return _uploads.Where(u => u.UploadStatus == UploadStatus.Complete).Select(u => u.LocalPath).ToList();
	}

	public void Clear() {
		// Queues the previous session's directory for deletion before _basePath is replaced, so an
		// old directory is not left behind.
		RemoveBaseDirectory();
		_uploads.Clear();

		_guid = Guid.NewGuid();
		_basePath = Path.Combine(UploadPath, _guid.ToString());

		_folderUploadInfos = [];

		StateHasChanged();
	}

	public void Dispose() {
		// If a transfer is still running, the directory is left in place here; the Uploader was
		// given RemoveBaseDirectory as a callback in StartUploadAsync.
		_uploader.CancellationTokenSource.Cancel();

		if (!_uploader.IsUploading) {
			RemoveBaseDirectory();
		}
	}

	void RemoveBaseDirectory() {
		if (_basePath != null)
			TempFileDeletionHelper.QueueForDeletion(_basePath, false);
	}

	async Task OnInputFileChange(InputFileChangeEventArgs e) {
		// More than 10000 files are dropped silently with no feedback, matching the limit passed
		// to GetMultipleFiles.
		if (e.FileCount > 10000) {
			return;
		}

		var uploadedFiles = e.GetMultipleFiles(10000);
		await StartUploadAsync(uploadedFiles);
	}

	[JSInvokable]
	[System.Reflection.Obfuscation(Exclude = true)]
	public async Task CallbackOnFolderUploadAsync(string[] names, string[] types, long[] sizes, string[] relativePaths, long[] lastModifiedTimes) {
		// The three arrays are read by index up to names.Length, so they are expected to be
		// parallel arrays of at least that length. Nothing here is awaited.
		_folderUploadInfos.Clear();

		for (int i = 0; i < names.Length; i++) {
			_folderUploadInfos.Add(new() {
				Name = names[i],
				Type = types[i],
				Size = sizes[i],
				RelativePath = relativePaths[i],
				LastModified = lastModifiedTimes[i]
			});
		}
	}

	async Task StartUploadAsync(IReadOnlyList<IBrowserFile> uploadedFiles) {
		foreach (var file in uploadedFiles) {
			// Note file.ContentType is always "application/octet-stream" when drag and dropping a folder
			var folderUploadInfo = _folderUploadInfos
				.FirstOrDefault(f => f.Name == file.Name && f.Type == file.ContentType && f.Size == file.Size && DateTimeOffset.FromUnixTimeMilliseconds(f.LastModified) == file.LastModified);

			Upload upload;

			if (folderUploadInfo != null) {
				// Strips the file name and its separator from the relative path. For example,
				// "Photos/2020/a.jpg" with name "a.jpg" loses 6 characters, giving "Photos/2020"
				// under _basePath.
				var localFilePath = Path.Combine(_basePath!, folderUploadInfo.RelativePath.Remove(folderUploadInfo.RelativePath.Length - (file.Name.Length + 1)));
				localFilePath = Utils.NormalizeDirectorySeparators(localFilePath);

				// A relative path with ".." segments that resolves outside _basePath puts the file
				// directly in _basePath instead.
				upload = IsWithinDirectory(localFilePath, _basePath!)
					? new Upload(file, localFilePath)
					: new Upload(file, _basePath!);
			}
			else {
				upload = new Upload(file, _basePath!);
			}

			// Ignore hidden files
			if (!upload.Name.StartsWith('.')) {
				_uploads.Add(upload);
			}
		}

		try {
			UploadStarted = true;
			UploadsStarted?.Invoke();

			await _uploader.TransferPendingUploads(_uploads, StateHasChanged, RemoveBaseDirectory);

			var uploadedFilePaths = _uploads.Where(u => u.UploadStatus == UploadStatus.Complete).Select(u => u.LocalPath).ToList();

			var rootUploadedPaths = new List<string>();
			foreach (var filePath in uploadedFilePaths) {
				// Searching from _basePath.Length + 2 skips the separator after the base and at
				// least one character. For base "/u/g", "/u/g/Photos/a.jpg" yields "/u/g/Photos",
				// while "/u/g/a.jpg" has no later separator and stays whole.
				var separatorIndex = filePath.IndexOf(Path.DirectorySeparatorChar, _basePath!.Length + 2);
				var pathPart = separatorIndex >= 0 ? filePath.Remove(separatorIndex) : filePath;
				// Several files in the same top-level folder collapse to one entry, so the parent
				// gets each top-level item once.
				if (!rootUploadedPaths.Contains(pathPart)) {
					rootUploadedPaths.Add(pathPart);
				}
			}

			if (UploadsCompletedAsync != null) {
				await UploadsCompletedAsync(rootUploadedPaths, true);
			}
		}
		catch (Exception ex) {
			logger.Error(LogMessage.Create($"Error uploading files. \nException:{ex}"));
		}
		finally { 
			UploadStarted = false;
		}
	}

	private void CancelUpload(Upload upload) {
		// Clears the flag so the InputFile becomes enabled again on the next render, even if other
		// uploads are still running.
		UploadStarted = false;
		upload.Cancel();
	}

	private static bool IsWithinDirectory(string path, string baseDirectory) {
		var fullBase = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		// Appending the separator stops a sibling such as "/u/g2" from matching base "/u/g"; the
		// comparison is ordinal and case-sensitive.
		return fullPath.Equals(fullBase, StringComparison.Ordinal)
			|| fullPath.StartsWith(fullBase + Path.DirectorySeparatorChar, StringComparison.Ordinal);
	}

	async Task HandleOnClickOverrideAsync(MouseEventArgs arg) {
		try {
			if (OnClickOverrideAsync == null) {
				return;
			}
			// Whatever paths the override returns go to the parent as-is; nothing is copied into
			// _basePath or tracked in _uploads.
			var filePaths = await OnClickOverrideAsync(null, true, false);

			if (UploadsCompletedAsync != null) {
				await UploadsCompletedAsync(filePaths.ToList(), true);
			}
		}
		catch (Exception ex) {
			logger.Error(LogMessage.Create($"Error using File Picker to select file/folder. \nException: {ex}"));
		}
	}

	/// <summary>
	/// Handles native file drop events from drop-zones.js.
	/// Called when files are dropped on this upload control via Windows native drag-drop.
	/// </summary>
	[JSInvokable]
	[System.Reflection.Obfuscation(Exclude = true)]
	public async Task HandleNativeDropAsync(string dropDataJson) {
		try {
			var dropData = JsonConvert.DeserializeObject<NativeDropData>(dropDataJson);
			if (dropData == null || !dropData.HasContent) {
				return;
			}

			logger.Info(LogMessage.Create($"HandleNativeDropAsync called with {dropData.Files?.Count ?? 0} files, {dropData.Folders?.Count ?? 0} folders"));

			// Combine files and folders - the upload logic will handle both
			var allPaths = new List<string>();

			// Add folders first (for disk_folder uploads)
			if (dropData.Folders != null && dropData.Folders.Count > 0) {
				// Folders are placed before files in the list passed to the parent. As with the
				// click override, the paths are not copied here.
				allPaths.AddRange(dropData.Folders);
			}

			// Add files (for disk_file uploads)
			if (dropData.Files != null && dropData.Files.Count > 0) {
				allPaths.AddRange(dropData.Files);
			}

			if (allPaths.Count == 0) {
				logger.Warn(LogMessage.Create("No paths provided to HandleNativeDropAsync"));
				return;
			}

			// Notify the parent component with the dropped paths
			if (UploadsCompletedAsync != null) {
				await UploadsCompletedAsync(allPaths, true);
			}
		}
		catch (Exception ex) {
			logger.Error(LogMessage.Create($"Error in HandleNativeDropAsync: {ex}"));
		}
	}


	#region FolderUploadInfo
	class FolderUploadInfo {
		internal string Name { get; set; } = default!;
		internal string Type { get; set; } = default!;
		internal long Size { get; set; }
		internal string RelativePath { get; set; } = default!;
		/// <summary>
		/// Unix milliseconds, converted with FromUnixTimeMilliseconds before comparing with
		/// IBrowserFile.LastModified.
		/// </summary>
		internal long LastModified { get; set; }
	}

	#endregion        
}
}
