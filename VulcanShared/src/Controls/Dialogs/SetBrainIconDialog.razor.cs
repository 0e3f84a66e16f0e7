/*
 * Lets the user pick an image through an attachment upload dialog and sets it as the icon of
 * ActionBrain. File picking can be replaced through a parameter. The photo library and camera
 * helpers return a one-path array, or an empty array after showing a settings alert when access is
 * refused. SetBrainIconAsync initialises a resolved BrainContext, checks the first path, that the
 * file exists and its size, then sets the icon and hides the dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using WelreLio.Client;
using WelreLio.Sys.Logging;
using Venus.Model;
using Maui = Microsoft.Maui;

namespace VulcanShared.Controls.Dialogs;

public partial class SetBrainIconDialog
{
	private static readonly WelreLio.Sys.Logging.ILogger logger = WelreLio.Sys.Logging.LogManager.GetLogger ("VulcanShared.Pages.BrainView.BrainPage");

	private AttachmentUploadDialog _baseDialog = null!;

	[Parameter]
	public ExtendedBrainInfo ActionBrain { get; set; } = null!;

	[Parameter]
	public Action? OnSubmit { get; set; }

	[Parameter]
	public Func<Maui.Storage.PickOptions, bool, bool, Task<string[]>>? OnFilePickerOverrideAsync { get; set; }

	string[] IconImageFileTypes => [".png", ".jpg", ".jpeg", ".gif", ".webp"];
	/// <summary>
	/// Windows filters by file extension, while the other platforms use MIME types or uniform type
	/// identifiers for the same image formats.
	/// </summary>
	Maui.Storage.PickOptions IconFilePickOptions
		=> new()
		{
			FileTypes = new Maui.Storage.FilePickerFileType (new Dictionary<Maui.Devices.DevicePlatform, IEnumerable<string>>
			{
				{ Maui.Devices.DevicePlatform.WinUI, IconImageFileTypes },
				{ Maui.Devices.DevicePlatform.Android, ["image/jpeg", "image/png", "image/gif", "image/webp"] },
				{ Maui.Devices.DevicePlatform.iOS, ["public.jpeg", "public.png", "com.compuserve.gif", "org.webmproject.webp"] },
				{ Maui.Devices.DevicePlatform.macOS, ["public.jpeg", "public.png", "com.compuserve.gif", "org.webmproject.webp"] },
				{ Maui.Devices.DevicePlatform.MacCatalyst, ["public.jpeg", "public.png", "com.compuserve.gif", "org.webmproject.webp"] },
			})
		};

	/// <summary>
	/// Only the first entry of uploadPaths is used, and the context is disposed when the using
	/// block ends, including on each early return.
	/// </summary>
	private async Task SetBrainIconAsync (List<string> uploadPaths, bool isFolderUpload = false)
	{
		using (var brainContext = DependencyResolver.Resolve<BrainContext>())
		{
			await brainContext.InitAsync (ClientInfo.UserId, ActionBrain, VulcanConfiguration.PastedNotesImagesDirectory, false);

  			// User selected a file to upload.
			var filePath = uploadPaths[0];

			if (filePath.Length == 0) // If the user cancels the file picker dialog, we get an empty string.
				return;

			if (!File.Exists (filePath))
			{
				logger.Error (LogMessage.Create ("File does not exist: " + filePath), 67);
				return;
			}

			var fileInfo = new FileInfo (filePath);
			// The limit is in bytes, and the warning shows it in whole megabytes: 20_000_000 /
			// 1_000_000 = 20, formatted as "20 MB".
			var maxFileSizeBytes = 20_000_000; 
			if (fileInfo.Length > maxFileSizeBytes)
			{
				var cnotif = new VenusNotification (NotificationType.Warning)
				{
					Title = Localizer["SetBrainIconDialog.SelectAFileLessThanNotifTitle"],
					Description = Localizer.Format ("SetBrainIconDialog.SelectAFileLessThanNotifDesc", ((maxFileSizeBytes / 1_000_000).ToString ("N0") + " MB"))
				};
				await ClientInfo.ShowNotificationAndAutoDismissAsync (cnotif, 5000);
				return;
			}

			await brainContext.SetOrChangeBrainIconAsync (filePath);
		}

		// Reached only after the icon was set, so every early return above leaves the dialog open.
		_baseDialog.Hide();
	}

	private async Task<string[]> HandleOpenPhotoPickerAsync()
	{
		// Item1 holds the photo path and Item2 is set when access was refused; the alert offers
		// Settings, which opens the app settings, and Cancel, which has no action.
		var photoResult = await PlatformUtilities.OpenPhotoPickerAsync();

		if (photoResult.Item2) // Handle no photo library access.
		{
			VenusSession.DisplayAlert (
				Localizer["AttachmentUploadDialog.AllowFullAccessToPhotosLibraryDesc"],
				Localizer["AttachmentUploadDialog.AllowFullAccessToPhotosLibrary"],
				[Localizer["Button.Settings"], Localizer["Button.Cancel"]],
				[async () => { Maui.ApplicationModel.AppInfo.Current.ShowSettingsUI(); }, null]
				);

			return [];
		}
		else
			return [photoResult.Item1];
	}

	/// <summary>
	/// Same flow as the photo picker, but for the camera and its access message.
	/// </summary>
	private async Task<string[]> HandleTakePhotoAsync()
	{
		var photoResult = await PlatformUtilities.TakePhotoAsync();

		if (photoResult.Item2) // Handle no camera access.
		{
			VenusSession.DisplayAlert (
				Localizer["AttachmentUploadDialog.AllowCameraAccessDesc"],
				Localizer["AttachmentUploadDialog.AllowCameraAccess"],
				[Localizer["Button.Settings"], Localizer["Button.Cancel"]],
				[async () => { Maui.ApplicationModel.AppInfo.Current.ShowSettingsUI(); }, null]
				);

			return [];
		}
		else
			return [photoResult.Item1];
	}

	public void Show ()
		=> _baseDialog.Show();
}
