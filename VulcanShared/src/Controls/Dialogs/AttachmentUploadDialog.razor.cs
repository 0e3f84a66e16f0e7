/*
 * Renders a draggable dialog where the user picks attachments through a file or folder upload
 * control or, when BackendPlatformInfo.IsDekuMobile is set, through photo-library and camera
 * buttons. The chosen paths go to OnUploadsCompletedAsync. BuildRenderTree wraps BaseDialog around
 * BuildDialogContent. That method reads _isFileUpload to pick which upload control to render and
 * captures a reference to it, so IsUploading can ask it about progress. HandleToggleView sets
 * _isFileUpload from the switch and rerenders; while an upload runs, the switch is dimmed and
 * ignores clicks. Show and Hide use the BaseDialog reference captured during rendering, so they
 * need a completed first render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Core;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;
using Microsoft.Maui.Storage;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace VulcanShared.Controls.Dialogs
{
	public class AttachmentUploadDialog : ComponentBase
	{
		[Parameter]
		public string UploadPath { get; set; }

		/// <summary>
		/// if null, will use a default title string in "<see cref="Title"/>" based on if <see cref="AllowMultipleAttachmentsUpload"/> is <see langword="true"/> or <see langword="false"/>.
		/// Localized using <see cref="Localizer"/>.
		/// </summary>
		[Parameter]
		public string? TitleOverride { get; set; } = null;

		[Parameter]
		public string ElementId { get; set; } = "file-upload-control";

		/// <summary>
		/// Action to take when user has chosen attachments to upload, called with their paths.
		/// </summary>
		[Parameter]
		public Func<List<string>,bool, Task>? OnUploadsCompletedAsync { get; set; }

		[Parameter]
		public bool AllowMultipleAttachmentsUpload { get; set; }

		[Parameter]
		public bool AllowFolderAttachmentsUpload { get; set; }
		
		[Parameter]
		public bool DisableFileFolderUpload { get; set; }

		[Parameter]
		public bool DisablePhotoUpload { get; set; }

		[Parameter]
		public PickOptions? FilePickOptions { get; set; }
		
		[Parameter]
		public string[]? FileTypeLimits { get; set; }

		[Parameter]
		public int? ZIndex { get; set; }

		/// <summary>
		/// Passed unchanged to whichever upload control is rendered, as its OnClickOverrideAsync
		/// parameter.
		/// </summary>
		[Parameter]
		public Func<PickOptions, bool, bool, Task<string[]>>? OnFilePickerClickedOverrideAsync { get; set; }

		/// <summary>
		/// Invoked by the photo-library button; when null, a click only logs an error.
		/// </summary>
		[Parameter]
		public Func<Task<string[]>>? OnPhotoPickerClickedAsync { get; set; }

		[Parameter]
		public Func<Task<string[]>>? OnTakePhotoClickedAsync { get; set; }
		
		/// <summary>
		/// Optional text to show at the bottom of the dialog, below the file/folder upload area.
		/// When <see langword="null" />, empty or whitespace, the footer area is not rendered.
		/// </summary>
		[Parameter]
		public string? FooterHintText { get; set; } = null;

		[Inject]
		private ILocalizer Localizer { get; set; }

		/// <summary>
		/// Only a null TitleOverride falls back to the localized title, so an empty string is shown
		/// as an empty title.
		/// </summary>
		private string Title => TitleOverride ?? (AllowMultipleAttachmentsUpload ? Localizer["AttachmentUploadDialog.Title", 1] : Localizer["AttachmentUploadDialog.Title", 0]);
		private string FileViewString => Localizer["AttachmentUploadDialog.File", 0];
		private string FolderViewString => Localizer["AttachmentUploadDialog.Folder", 0];

		[Inject]
		private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;

		private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.Dialogs.AttachmentUploadDialog");

		/// <summary>
		/// True renders FileUploadControl and false renders FolderUploadControl; it starts in file
		/// mode.
		/// </summary>
		private bool _isFileUpload = true;

		private FolderUploadControl? _uploadControl;
		private FileUploadControl? _fileUploadControl;
		private FolderUploadControl? _folderUploadControl;

		// Dialog Control
		private BaseDialog? _baseDialog;

		/// <summary>
		/// Sequence numbers 0 to 51 are shared between this method and BuildDialogContent. Each
		/// must stay unique and fixed to its position so render diffing matches frames correctly.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<BaseDialog>(0);
			builder.AddComponentParameter(1, "Title", Title);
			builder.AddComponentParameter(2, "ZIndex", ZIndex);
			builder.AddComponentParameter(3, "Settings", new BaseDialog.DialogSettings { IsDraggable = true });
			builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildDialogContent);
			// The reference is assigned after rendering; Show and Hide depend on it.
			builder.AddComponentReferenceCapture(51, value => _baseDialog = (BaseDialog)value);
			builder.CloseComponent();
		}

		private void BuildDialogContent(RenderTreeBuilder builder)
		{
			builder.OpenElement(5, "div");
			builder.AddAttribute(6, "class", "overflow-y-auto");
			builder.AddAttribute(7, "style", "max-height:70vh;");

			if (!DisableFileFolderUpload)
			{
				// Without the switch (mobile, or folders not allowed) the dialog stays in whatever
				// mode _isFileUpload holds, which is file mode by default.
				if (!BackendPlatformInfo.IsDekuMobile && AllowFolderAttachmentsUpload)
				{
					builder.OpenElement(8, "div");
					// IsUploading is read only at render time; the UploadsStarted callbacks below
					// trigger the rerender that applies this class once uploads begin.
					builder.AddAttribute(9, "class", "transition-opacity ease-out duration-150 " + (IsUploading() ? "disabled pointer-events-none" : ""));
					builder.OpenComponent<SwitchToggleControl>(10);
					builder.AddComponentParameter(11, "Option1", FileViewString);
					builder.AddComponentParameter(12, "Option2", FolderViewString);
					// Passing the current mode keeps the switch consistent with _isFileUpload on
					// every rerender.
					builder.AddComponentParameter(13, "InitialOption", _isFileUpload ? FileViewString : FolderViewString);
					builder.AddComponentParameter(14, "OnSelectionChanged", new Action<string>(HandleToggleView));
					builder.CloseComponent();
					builder.CloseElement();
				}

				builder.OpenElement(15, "div");
				builder.AddAttribute(16, "class", "flex flex-col p-1 gap-4");
				if (_isFileUpload)
				{
					builder.OpenComponent<FileUploadControl>(17);
					builder.AddComponentParameter(18, "UploadPath", UploadPath);
					// Rerendering this dialog when uploads start is what disables the mode switch.
					builder.AddComponentParameter(19, "UploadsStarted", new Action(StateHasChanged));
					builder.AddComponentParameter(20, "OnClickOverrideAsync", OnFilePickerClickedOverrideAsync);
					builder.AddComponentParameter(21, "UploadsCompletedAsync", OnUploadsCompletedAsync);
					builder.AddComponentParameter(22, "AllowMultiple", AllowMultipleAttachmentsUpload);
					// Drag and drop is turned off on the mobile platform.
					builder.AddComponentParameter(23, "DisableDragDrop", BackendPlatformInfo.IsDekuMobile);
					builder.AddComponentParameter(24, "FilePickOptions", FilePickOptions);
					builder.AddComponentParameter(25, "FileTypeExtensions", FileTypeLimits);
					builder.AddComponentParameter(26, "ElementId", ElementId);
					builder.AddComponentReferenceCapture(27, value => _fileUploadControl = (FileUploadControl)value);
					builder.CloseComponent();
				}
				else
				{
					// The folder control gets no AllowMultiple, pick options or file-type limits;
					// those apply only in file mode.
					builder.OpenComponent<FolderUploadControl>(28);
					builder.AddComponentParameter(29, "UploadPath", UploadPath);
					builder.AddComponentParameter(30, "UploadsStarted", new Action(StateHasChanged));
					builder.AddComponentParameter(31, "OnClickOverrideAsync", OnFilePickerClickedOverrideAsync);
					builder.AddComponentParameter(32, "UploadsCompletedAsync", OnUploadsCompletedAsync);
					builder.AddComponentParameter(33, "DisableDragDrop", BackendPlatformInfo.IsDekuMobile);
					builder.AddComponentReferenceCapture(34, value => _folderUploadControl = (FolderUploadControl)value);
					builder.CloseComponent();
				}
				builder.CloseElement();
			}

			// The photo buttons do not depend on DisableFileFolderUpload, so the dialog can show
			// both the upload controls and the photo buttons, or neither.
			if (BackendPlatformInfo.IsDekuMobile && !DisablePhotoUpload)
			{
				builder.OpenElement(35, "div");
				builder.AddAttribute(36, "class", "flex flex-col gap-2");

				builder.OpenElement(37, "div");
				builder.AddAttribute(38, "class", "btn-quiet text-sm");
				builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleOnPhotoPickerClickedOverrideAsync));
				builder.AddMarkupContent(40, "<i class=\"fas fa-image pr-2\"></i>");
				builder.AddContent(41, Localizer["AttachmentUploadDialog.UploadPhoto", 0]);
				builder.CloseElement();

				builder.OpenElement(43, "div");
				builder.AddAttribute(44, "class", "btn-quiet text-sm");
				builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleOnTakePhotoClickedOverrideAsync));
				builder.AddMarkupContent(46, "<i class=\"fas fa-camera pr-2\"></i>");
				builder.AddContent(47, Localizer["AttachmentUploadDialog.TakePhoto", 0]);
				builder.CloseElement();

				builder.CloseElement();
			}

			if (!string.IsNullOrWhiteSpace(FooterHintText))
			{
				builder.OpenElement(48, "p");
				builder.AddAttribute(49, "class", "text-xs text-vapp-text-secondary text-center pt-3");
				builder.AddContent(50, FooterHintText);
				builder.CloseElement();
			}

			builder.CloseElement();
		}

		public void Show()
		{
			// The null-forgiving access throws if this is called before the first render has
			// captured the dialog.
			_baseDialog!.Show();
		}

		public void Hide()
		{
			_baseDialog!.Hide();
		}

		private void HandleToggleView(string viewOption)
		{
			// Matching is case-insensitive against the localized File label; any other value,
			// including the Folder label, selects folder mode.
			_isFileUpload = string.Equals(viewOption, FileViewString, StringComparison.InvariantCultureIgnoreCase);

			StateHasChanged();
		}		

		private bool IsUploading()
		{
			if (_isFileUpload)
			{
				// A control whose reference hasn't been captured yet counts as not uploading. The
				// file control reports IsUploading, the folder control UploadStarted.
				return _fileUploadControl is not null && _fileUploadControl.IsUploading;
			}
			else
			{
				return _folderUploadControl is not null && _folderUploadControl.UploadStarted;
			}
		}

		private void UseFileUploadControl()
		{
			// Refuses to swap controls while an upload is running, so the active control stays
			// rendered.
			if (IsUploading()) return;

			_isFileUpload = true;
			StateHasChanged();
		}

		private void UseFolderUploadControl()
		{
			if (IsUploading()) return;

			_isFileUpload = false;
			StateHasChanged();
		}

		/// <summary>
		/// The picked paths go to OnUploadsCompletedAsync as a list, with false as the second
		/// argument. An exception from the picker or from the completion callback is only logged,
		/// and the caller gets no signal.
		/// </summary>
		private async Task HandleOnPhotoPickerClickedOverrideAsync(MouseEventArgs arg)
		{
			try
			{
				if (OnPhotoPickerClickedAsync == null)
				{
					logger.Error("OnPhotoPickerClickedAsync is not set.");
					return;
				}
				var photoPaths = await OnPhotoPickerClickedAsync();
				if (OnUploadsCompletedAsync != null)
				{
					await OnUploadsCompletedAsync(photoPaths.ToList(), false);
				}
			}
			catch (Exception ex)
			{
				logger.Error($"Error using Photo Picker to select photo. \nException: {ex}");
			}
		}

		/// <summary>
		/// Same flow as the photo picker, but using the camera handler; a missing handler or any
		/// exception ends in a log entry only.
		/// </summary>
		private async Task HandleOnTakePhotoClickedOverrideAsync(MouseEventArgs arg)
		{
			try
			{
				if (OnTakePhotoClickedAsync == null)
				{
					logger.Error("OnTakePhotoClickedAsync is not set.");
					return;
				}

				var photoPaths = await OnTakePhotoClickedAsync();
				if (OnUploadsCompletedAsync != null)
				{
					await OnUploadsCompletedAsync(photoPaths.ToList(), false);
				}
			}
			catch (Exception ex)
			{
				logger.Error($"Error taking photo. \nException: {ex}");
			}
		}
	}
}
