/*
 * Renders the body of a dialog that exports one brain to a .brz archive, and runs that export on a
 * background task. Initialize picks a starting folder and, for a synced brain on Deku, subscribes
 * to full-sync changes. SetupControl then works out whether light-synced attachments remain, and
 * IsBackupDisabled reports that to the host through Update. BackupToBrainArchive captures the
 * brain's values, builds a unique dated path and posts a cancellable progress notification. The
 * background task calls BrainProvider, relays throttled progress under the same notification id,
 * copies a temp file through FileSaver on mobile Deku, and finally posts a finished notification
 * under that id. Dispose removes the full-sync subscription.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Model;
using VulcanShared.Commands;
using VulcanShared.Control;
using VulcanShared.Pages;
using VulcanShared.Services;
using VulcanShared.Model;
using CommunityToolkit.Maui.Storage;

namespace VulcanShared.Controls
{
	/// <summary>
	/// Dialog body for writing welrelio to a .brz archive. On Deku it offers restore access and,
	/// on desktop, a folder choice. Otherwise it writes into the configured archive directory and
	/// offers a download link. The export runs on a background task with one notification id reused
	/// from start to finish.
	/// </summary>
	public class BackupToBrainArchiveControl : VenusComponentBase, IDisposable
	{
		#region UserSettings

		[Inject]
		private IDeviceSettings DeviceSettings { get; set; }

		#endregion

		#region Services

		[Inject]
		private IFileOpener FileOpener { get; set; }

		#endregion

		#region Constructors

		private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.Dialogs.BackupToBrainArchiveDialog");

		#endregion

		#region Injected Members

		[Inject]
		private VulcanInteractionManager InteractionManager { get; set; }

		[Inject]
		private VulcanCommandManager VulcanCommandManager { get; set; }

		[Inject]
		private IClientLogic ClientLogic { get; set; }

		[Inject]
		private CoreFilePathResolver CoreFilePathResolver { get; set; }

		[Inject]
		private BackendPlatformInfo BackendPlatformInfo { get; set; }

		[Inject]
		private VulcanConfiguration VC { get; set; }

		[Inject]
		private NotificationManager NotificationManager { get; set; }

		[Inject]
		private FileDownloadManager FileDownloadManager { get; set; }

		[Inject]
		private VulcanConfiguration VulcanConfiguration { get; set; }

		[Inject]
		private BrainProvider BrainProvider { get; set; }

		[Inject]
		private IDependencyResolver DependencyResolver { get; set; }

		[Inject]
		private ILocalizer Localizer { get; set; }

		[Inject]
		private VulcanClientInfo ClientInfo { get; set; }

		#endregion

		#region Fields

		/// <summary>
		/// Folder that receives the archive on Deku. Initialize seeds it, the text box and folder
		/// picker change it, and on desktop Deku IsValidExportPath requires it to be non-blank.
		/// </summary>
		private string _userSelectedFilePath;
		/// <summary>
		/// Passed to BrainProvider when the background task runs. On Deku it is loaded from user
		/// settings and saved back on each change; elsewhere SetupControl forces it to false.
		/// </summary>
		private bool _allowAnyoneToRestore;
		/// <summary>
		/// While true, IsBackupDisabled returns true and Deku shows the light-sync warning. Reset
		/// sets it true for a synced Deku brain, and the asynchronous check in SetupControl or the
		/// full-sync handler clears it.
		/// </summary>
		private bool _hasLightSyncedAttachments;
		/// <summary>
		/// Non-null only when Initialize subscribed to it, on Deku for a synced brain. SetupControl
		/// treats that as the signal to run the attachment check, and Dispose uses it to
		/// unsubscribe.
		/// </summary>
		private LightSyncedBrainAttachmentHelper.Factory _lightSyncedBrainAttachmentHelperFactory;
		/// <summary>
		/// When set on Deku and the map below is non-empty, BuildRenderTree shows the failure list
		/// in place of every other section.
		/// </summary>
		private bool _showFailedAttachmentsFeedback;
		/// <summary>
		/// Maps each attachment that failed to sync to the thought it belongs to.
		/// ShowFailedAttachmentFeedback fills it and Reset clears it.
		/// </summary>
		private Dictionary<Attachment, Thought> _failedLightSyncedAttachments = new Dictionary<Attachment, Thought>();

		#endregion

		#region Parameters

		[Parameter]
		public ExtendedBrainInfo ActionBrain { get; set; }

		#endregion

		#region Actions

		[Parameter]
		public Action OnUpdate { get; set; }

		[Parameter]
		public Action OnCancel { get; set; }

		#endregion

		[CascadingParameter]
		public IPageContext PageContext { get; set; }

		private bool IsDeku => BackendPlatformInfo.IsDeku;

		#region Rendering

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "flex flex-col gap-4");
			builder.OpenElement(2, "div");
			builder.AddAttribute(3, "class", "max-w-[30rem]");

			// All three conditions are needed. A flag set with an empty map falls through to the
			// normal layout.
			if (IsDeku && _showFailedAttachmentsFeedback && _failedLightSyncedAttachments.Count > 0)
			{
				BuildFailedAttachmentsFeedback(builder);
			}
			else
			{
				if (IsDeku && _hasLightSyncedAttachments)
				{
					BuildLightSyncWarning(builder);
				}

				if (IsDeku)
				{
					BuildAccessControl(builder);
				}
				else
				{
					// Off Deku there are no access radio buttons or folder choice, only a
					// permissions notice.
					builder.OpenElement(64, "div");
					builder.AddAttribute(65, "class");
					builder.AddContent(66, Localizer["BackupToBrainArchiveDialog.PermissionsWarning"]);
					builder.CloseElement();
				}

				// The location picker appears on desktop Deku only. Mobile Deku saves through
				// FileSaver, and elsewhere the configured archive directory is used.
				if (IsDeku && BackendPlatformInfo.OsType != OsType.Ios && BackendPlatformInfo.OsType != OsType.Android)
				{
					BuildLocationSelection(builder);
				}
			}

			builder.CloseElement();
			builder.CloseElement();
		}

		private void BuildFailedAttachmentsFeedback(RenderTreeBuilder builder)
		{
			builder.OpenElement(4, "div");
			builder.AddAttribute(5, "class", "flex flex-col gap-4 mb-2");

			builder.OpenElement(6, "div");
			builder.AddAttribute(7, "class", "text-vapp-accent-danger");
			builder.AddContent(8, Localizer["BackupToBrainArchiveDialog.FailedAttachmentsWarning"]);
			builder.CloseElement();

			builder.OpenElement(10, "div");
			builder.AddAttribute(11, "class", "flex flex-col px-2 py-1 overflow-y-auto max-h-40 rounded-lg bg-vapp-surface-3 border border-vapp-border");
			// One row per failed attachment, showing its name, with the owning thought's name as a
			// hover title.
			foreach (var failed in _failedLightSyncedAttachments)
			{
				builder.OpenElement(12, "div");
				builder.AddAttribute(13, "class", "hover:bg-vapp-btn-hover px-1 py-1 rounded-lg break-all");
				builder.AddAttribute(14, "title", "Thought: " + failed.Value.Name);
				builder.AddContent(15, failed.Key.Name);
				builder.CloseElement();
			}
			builder.CloseElement();

			builder.OpenElement(17, "div");
			builder.AddAttribute(18, "class");
			builder.OpenElement(19, "span");
			builder.AddAttribute(20, "class", "font-bold");
			builder.AddContent(21, Localizer["BackupToBrainArchiveDialog.FilesNotIncludedWarning"]);
			builder.CloseElement();
			builder.OpenElement(23, "span");
			builder.AddContent(24, Localizer["BackupToBrainArchiveDialog.ProceedAnywaysQuestion"]);
			builder.CloseElement();
			builder.CloseElement();

			builder.CloseElement();

			builder.OpenElement(25, "button");
			builder.AddAttribute(26, "class", "btn-quiet my-4");
			// PerformDataIntegrityScan opens the scan dialog on the current page and then closes
			// this dialog.
			builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PerformDataIntegrityScan));
			builder.AddContent(28, Localizer["Commands.Brain.PerformDataIntegrityScan"]);
			builder.CloseElement();
		}

		private void BuildLightSyncWarning(RenderTreeBuilder builder)
		{
			builder.OpenElement(29, "div");
			builder.AddAttribute(30, "class", "mb-2 text-vapp-accent-warning");
			builder.AddContent(31, Localizer["BackupToBrainArchiveDialog.LightSyncedAttachmentsDetectedWarning"]);
			builder.CloseElement();

			builder.OpenElement(33, "div");
			builder.AddAttribute(34, "class", "mb-4 flex flex-row justify-center gap-2");
			builder.OpenElement(35, "div");
			builder.AddAttribute(36, "class", "btn-quiet w-fit");
			// DisableLightSync runs the light-sync command for the brain and closes this dialog.
			builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DisableLightSync));
			builder.AddContent(38, Localizer["AttachmentSyncHelper.DisableLightSync"]);
			builder.CloseElement();
			builder.CloseElement();
		}

		private void BuildAccessControl(RenderTreeBuilder builder)
		{
			builder.OpenElement(39, "div");
			builder.AddAttribute(40, "class", "flex flex-col gap-2");

			builder.OpenElement(41, "div");
			builder.AddAttribute(42, "class", "font-bold");
			builder.AddContent(43, Localizer["BackupToBrainArchiveDialog.AccessControl"]);
			builder.CloseElement();

			builder.OpenElement(45, "div");
			builder.AddAttribute(46, "class", "ml-4");

			builder.OpenElement(47, "label");
			builder.AddAttribute(48, "class", "radio-check-label");
			builder.OpenElement(49, "input");
			builder.AddAttribute(50, "type", "radio");
			builder.AddAttribute(51, "value", "false");
			// Both radios share ValidateAccessControlValue, which parses their "false"/"true"
			// value strings with bool.Parse.
			builder.AddAttribute(52, "checked", !_allowAnyoneToRestore);
			builder.AddAttribute(53, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ValidateAccessControlValue));
			builder.CloseElement();
			builder.AddContent(54, Localizer["BackupToBrainArchiveDialog.OnlyAllowPermittedUsers"]);
			builder.CloseElement();

			builder.OpenElement(56, "label");
			builder.AddAttribute(57, "class", "radio-check-label");
			builder.OpenElement(58, "input");
			builder.AddAttribute(59, "type", "radio");
			builder.AddAttribute(60, "value", "true");
			builder.AddAttribute(61, "checked", _allowAnyoneToRestore);
			builder.AddAttribute(62, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ValidateAccessControlValue));
			builder.CloseElement();
			builder.AddContent(63, Localizer["BackupToBrainArchiveDialog.AllowAnyoneToRestore"]);
			builder.CloseElement();

			builder.CloseElement();
			builder.CloseElement();
		}

		private void BuildLocationSelection(RenderTreeBuilder builder)
		{
			builder.OpenElement(67, "div");
			builder.AddAttribute(68, "class", "flex flex-col gap-2 mt-4");

			builder.OpenElement(69, "div");
			builder.AddAttribute(70, "class", "font-bold");
			builder.AddContent(71, Localizer["BackupToBrainArchiveDialog.Location"]);
			builder.CloseElement();

			builder.OpenElement(73, "div");
			builder.AddAttribute(74, "class", "flex flex-row gap-2 ml-4");

			builder.OpenElement(75, "input");
			builder.AddAttribute(76, "spellcheck", "false");
			builder.AddAttribute(77, "type", "text");
			builder.AddAttribute(78, "placeholder", Localizer["BackupToBrainArchiveDialog.FilePathPlaceholder"]);
			builder.AddAttribute(79, "class", "text-input truncate");
			// oninput stores the path on every keystroke, so IsValidExportPath sees the latest
			// text.
			builder.AddAttribute(80, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, UpdateFilePath));
			builder.AddAttribute(81, "value", _userSelectedFilePath);
			builder.CloseElement();

			builder.OpenElement(83, "div");
			builder.AddAttribute(84, "class", "btn-quiet w-min");
			// ShowFilePicker opens a folder picker starting at the current path.
			builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowFilePicker));
			builder.AddContent(86, Localizer["BackupToBrainArchiveDialog.Change"]);
			builder.CloseElement();

			builder.CloseElement();
			builder.CloseElement();
		}

		#endregion

		#region Handlers

		protected override void Initialize()
		{
			// iOS writes under a "BrainArchives" folder in the temp root. Other systems reuse the
			// last chosen folder or, when none is stored, fall back to MyDocuments.
			if (BackendPlatformInfo.OsType == OsType.Ios)
			{
				_userSelectedFilePath = Path.Combine(CoreFilePathResolver.ResolveTempRoot(), "BrainArchives");
			}
			else
			{
				_userSelectedFilePath = !string.IsNullOrEmpty(DeviceSettings.LastBackupFolderPath)
					? DeviceSettings.LastBackupFolderPath
					: Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
			}

			// Subscription happens only for a synced brain on Deku, and Dispose undoes it through
			// the same field.
			if (IsDeku && ActionBrain.BrainStatus == BrainStatus.Synced)
			{
				_lightSyncedBrainAttachmentHelperFactory = DependencyResolver.Resolve<LightSyncedBrainAttachmentHelper.Factory>();
				_lightSyncedBrainAttachmentHelperFactory.OnBrainsBeingFullSyncedChangedAsync += BrainsBeingFullSyncedChangedHandlerAsync;
			}

			SetupControl();
		}


		private void SetupControl()
		{
			// Reset runs first so a synced Deku brain starts with backup disabled, before the
			// asynchronous attachment check finishes.
			Reset();

			_allowAnyoneToRestore = IsDeku ? ClientInfo.UserSettings.BackupArchiveAllowAnyoneToRestore : false;

			// only set on deku for light synced brains
			if (_lightSyncedBrainAttachmentHelperFactory != null)
			{
				// Binds the interaction manager to this brain, so the command run by
				// DisableLightSync acts on it.
				InteractionManager.Initialize(PageContext, null, ActionBrain);
				// The full-sync check runs off the render thread. Its result is applied through
				// InvokeAsync(Update), which also refreshes the host's button state.
				Task.Run(async () =>
				{
					_hasLightSyncedAttachments = !ClientLogic.IsAttachmentsFullSyncBrain(ActionBrain);

					await InvokeAsync(Update);
				}).EnableExceptionLogging();
			}
			else
			{
				_hasLightSyncedAttachments = false;
			}

			// Notifies the host through OnUpdate so it can read IsBackupDisabled again.
			Update();
		}

		/// <summary>
		/// Desktop Deku with a blank path gives true; mobile Deku and non-Deku skip the path check.
		/// On Deku, pending light-synced attachments also give true, whatever the path.
		/// </summary>
		public bool IsBackupDisabled()
		{
			return !IsValidExportPath() || _hasLightSyncedAttachments;
		}

		/// <summary>
		/// Raised when the set of brains being fully synced changes. It recomputes the flag and
		/// marshals the refresh onto the renderer.
		/// </summary>
		private async Task BrainsBeingFullSyncedChangedHandlerAsync()
		{
			_hasLightSyncedAttachments = !ClientLogic.IsAttachmentsFullSyncBrain(ActionBrain);
			await InvokeAsync(Update);
		}
		#endregion

		#region Methods

		private void Reset()
		{
			// True for a synced Deku brain, so backup stays blocked until a check proves the
			// attachments are fully synced.
			_hasLightSyncedAttachments = IsDeku && ActionBrain.BrainStatus == BrainStatus.Synced;
			_showFailedAttachmentsFeedback = false;
			_failedLightSyncedAttachments.Clear();
		}

		/// <summary>
		/// The path is checked only for non-blankness, not for existence. Other platforms take
		/// their path from configuration or a temp location.
		/// </summary>
		private bool IsValidExportPath()
		{
			if (IsDeku && BackendPlatformInfo.OsType != OsType.Ios && BackendPlatformInfo.OsType != OsType.Android)
			{
				return !string.IsNullOrWhiteSpace(_userSelectedFilePath);
			}
			
			return true;
		}

		private void UpdateFilePath(ChangeEventArgs e)
		{
			_userSelectedFilePath = e.Value.ToString();
			StateHasChanged();
		}

		private async Task ShowFilePicker()
		{
			// A null or empty result, as when the picker is dismissed, keeps the current path. A
			// chosen folder is also saved as LastBackupFolderPath for the next dialog.
			string path = await FileOpener.PickFolderAsync(_userSelectedFilePath);
			if (!string.IsNullOrEmpty(path))
			{
				_userSelectedFilePath = path;
				DeviceSettings.LastBackupFolderPath = path;
				StateHasChanged();
			}
		}

		public void BackupToBrainArchive()
		{
			// One id is used for the start, progress and finished notifications, so each replaces
			// the same entry.
			var notificationId = Guid.NewGuid();
			// Values are captured before the background task, so the export uses welrelio and
			// path as of the click.
			var actionBrainName = ActionBrain.Name;

			var brainId = ActionBrain.Id;
			var userId = ActionBrain.UserId;
			var accessContext = ActionBrain.AccessContext;
			// Deku uses the folder chosen in the dialog; other platforms use the configured
			// archive directory.
			var basePath = IsDeku ? _userSelectedFilePath : VulcanConfiguration.BrainArchiveDirectory;
			var destinationFilePath = BuildDestinationFilePath(actionBrainName, basePath);
			var fileName = Path.GetFileName(destinationFilePath);
			// The same token source is shared by the cancel handlers, Task.Run and FileSaver.
			var cancellationTokenSource = new CancellationTokenSource();

			VenusNotification notification = new VenusNotification(NotificationType.Info, notificationId)
			{
				Title = Localizer.Format("BackupToBrainArchiveDialog.NotificationTitle", actionBrainName, 0),
				Description = Localizer["BackupToBrainArchiveDialog.ExportingThoughts"],
				IsCancellable = true,
				IsProgressNotification = true,
				OnCancelRequestedAsync = async () =>
				{
					// DeleteBrainArchiveAsync waits ten seconds before deleting, so the token is
					// cancelled only after that wait.
					await DeleteBrainArchiveAsync(destinationFilePath);
					await cancellationTokenSource.CancelAsync();
				}
			};

			ClientInfo.AddNotification(notification);
			logger.Debug(LogMessage.Create($"Added `start` notification {notificationId} for brain {actionBrainName}"));

			// Passing the token to Task.Run keeps the delegate from starting if cancellation comes
			// first.
			Task.Run(async () =>
			{
				Stopwatch sw = Stopwatch.StartNew();
				var exportNotification = Notification.CreateBrainNotification(Localizer["Export.Exporting"], brainId, userId, Notification.DurationType.UntilDimiss, NotificationProgressIndicator.Determinate);
				// Giving the backend notification the same id lets OnNotificationReceived pick out
				// this export's progress events.
				exportNotification.Id = notificationId;

				// Subscribing before the backup call catches progress from the start. The handler
				// is removed once the call returns.
				NotificationManager.NotificationReceived += OnNotificationReceived;

				string exportPath = destinationFilePath;

				// On Deku iOS/Android, we can't save to arbitrary paths.
				// We must save to a temp file first, then export it to the actual destination.
				if (IsDeku && (BackendPlatformInfo.OsType == OsType.Ios || BackendPlatformInfo.OsType == OsType.Android))
				{
					// Mobile Deku writes to the system temp folder under the final file name, and
					// FileSaver copies it afterwards.
					exportPath = Path.Combine(Path.GetTempPath(), fileName);
				}

				await BrainProvider.BackupToBrainArchiveAsync(accessContext, exportPath, _allowAnyoneToRestore, exportNotification);
				NotificationManager.NotificationReceived -= OnNotificationReceived;

				// Throttles progress. An event updates the notification only when it matches this
				// id, cancellation is not requested, and more than 500 ms have passed since the
				// last update. For example, events at 300 ms and 700 ms: the first is dropped and
				// the second shown, which restarts the timer.
				void OnNotificationReceived(object sender, Notification receivedNotification)
				{
					if (receivedNotification.Id == notificationId)
					{
						if (!cancellationTokenSource.Token.IsCancellationRequested && sw.ElapsedMilliseconds > 500)
						{
							UpdateNotification(receivedNotification.Message, receivedNotification.Progress, notificationId, destinationFilePath, actionBrainName, cancellationTokenSource);
							sw.Restart();
						}
					}
				}

				// A cancelled export removes what was written, after the ten-second delay, and
				// posts no finished notification.
				if (cancellationTokenSource.Token.IsCancellationRequested)
				{
					await DeleteBrainArchiveAsync(exportPath);
					return;
				}

				// Handle saving to user selected location on Mobile
				if (IsDeku && (BackendPlatformInfo.OsType == OsType.Ios || BackendPlatformInfo.OsType == OsType.Android))
				{
					// The two paths differ only when the temp location was used above.
					if (exportPath != destinationFilePath)
					{
						try
						{
							try
							{
								using var fileStream = File.OpenRead(exportPath);
								// FileSaver is invoked on the main thread. On success its reported
								// path replaces destinationFilePath, so the finished notification
								// and iOS share point at the saved copy.
								var fileSaverResult = await MainThread.InvokeOnMainThreadAsync(async () =>
									await FileSaver.Default.SaveAsync(fileName, fileStream, cancellationTokenSource.Token));

								if (fileSaverResult.IsSuccessful)
								{
									logger.Debug(LogMessage.Create($"Successfully saved backup to {fileSaverResult.FilePath}"));
									// Update destination path to the actual saved location
									destinationFilePath = fileSaverResult.FilePath;
								}
								else
								{
									logger.Error(LogMessage.Create($"Failed to save backup file: {fileSaverResult.Exception}"));
									// Rethrowing ends the task before the finished notification is
									// posted. The inner catch logs the message and rethrows
									// unchanged.
									throw fileSaverResult.Exception;
								}
							}
							catch (Exception ex)
							{
								logger.Error(LogMessage.Create($"Error saving backup file: {ex.Message}"));
								throw;
							}
						}
						finally
						{
							// Clean up temporary file
							try
							{
								// The temp copy is deleted whether saving succeeded or threw, and
								// errors from deleting are swallowed.
								File.Delete(exportPath);
							}
							catch
							{
								// Ignore cleanup errors
							}
						}
					}
				}

				// Posted under the same id, it replaces the progress notification.
				VenusNotification finishedNotification = GetFinishedNotification(notificationId, actionBrainName, destinationFilePath, fileName);

				ClientInfo.AddNotification(finishedNotification);
				logger.Debug(LogMessage.Create($"Added `finished` notification {notificationId} for brain {actionBrainName}"));

				// on deku iOS share the resulting file so the user can save it to another location
				if (IsDeku && BackendPlatformInfo.OsType == OsType.Ios)
				{
					// Sharing is dispatched through InvokeAsync rather than run on the background
					// thread.
					await InvokeAsync(async () => await ShareFileAsync(destinationFilePath));
				}

			}, cancellationTokenSource.Token).EnableExceptionLogging();

			return;

		}

		/// <summary>
		/// Does nothing when the file is absent, for example after a cancelled export removed it.
		/// </summary>
		private async Task ShareFileAsync(string filePath)
		{
			if (File.Exists(filePath))
			{
				var shareRequest = new ShareFileRequest
				{
					Title = Localizer["BackupToBrainArchiveDialog.BrainArchiveCreated"],
					File = new ShareFile(filePath),
				};

				await Share.RequestAsync(shareRequest);
			}
		}

		private string BuildDestinationFilePath(string actionBrainName, string basePath)
		{
			// The file name is the brain name with illegal filename characters filtered out, a
			// space, and the current date in yyyy-MM-dd format.
			var baseFileName = Utils.FilterIllegalFilenameCharacters(actionBrainName) + " " + DateTime.Now.ToString("yyyy-MM-dd");
			var fileNameStart = Path.Combine(basePath, baseFileName);
			var destinationFilePath = fileNameStart + ".brz";

			// If the name is taken, numbered suffixes are tried: "Name yyyy-MM-dd.brz" exists, so
			// "Name yyyy-MM-dd (1).brz" is tried, then "(2)", and so on until a free name is
			// found.
			if (File.Exists(destinationFilePath))
			{
				int i = 0;
				do
				{
					// Pre-increment makes the first suffix (1), not (0).
					destinationFilePath = fileNameStart + " (" + ++i + ")" + ".brz";
				}
				while (File.Exists(destinationFilePath));
			}

			return destinationFilePath;
		}

		private async Task DeleteBrainArchiveAsync(string destinationFilePath)
		{
			try
			{
				// Deletion starts after a fixed ten-second wait. Failures, including a missing
				// directory or a locked file, are logged and not thrown.
				await Task.Delay(TimeSpan.FromSeconds(10));
				File.Delete(destinationFilePath);
			}
			catch (Exception e)
			{
				logger.Error(LogMessage.Create($"Unable to delete temp .brz in working directory `{destinationFilePath}`: {e.Message} "));
			}
		}

		private void UpdateNotification(string message, double progress, Guid notificationId, string destinationFilePath, string actionBrainName, CancellationTokenSource cancellationTokenSource)
		{
			// Progress is truncated to an int for the log and the title, so 42.9 shows as 42.
			logger.Debug(LogMessage.Create($"Updating notification {notificationId} for brain {actionBrainName} with message '{message}' and progress '{(int)progress}'"));
			
			var notificationTitle = Localizer.Format("BackupToBrainArchiveDialog.NotificationTitle", actionBrainName, (int)progress);

			VenusNotification notification = ClientInfo.GetNotification(notificationId);
			// If the notification is no longer in ClientInfo, it is rebuilt with the same id and
			// given a fresh cancel handler that deletes the archive and cancels the export.
			if (notification == null)
			{
				notification = new VenusNotification(NotificationType.Info, notificationId)
				{
					Title = notificationTitle,
					Description = message,
					IsCancellable = true,
					IsProgressNotification = true,
				};
				ClientInfo.AddNotification(notification);

				notification.OnCancelRequestedAsync = async () =>
				{
					// Handle cancellation
					await DeleteBrainArchiveAsync(destinationFilePath);
					await cancellationTokenSource.CancelAsync();
				};
			}
			else
			{
				// An existing notification is changed in place, and UpdateNotifications refreshes
				// its display.
				notification.Title = notificationTitle;
				notification.Description = message;
				ClientInfo.UpdateNotifications();
			}
		}

		private VenusNotification GetFinishedNotification(Guid notificationId, string actionBrainName, string destinationFilePath, string fileName)
		{
			VenusNotification notification;
			// On Deku the file is local: a success notification with a 100 title whose link opens
			// the containing folder.
			if (IsDeku)
			{
				notification = new VenusNotification(NotificationType.Success, notificationId)
				{
					Title = Localizer.Format("BackupToBrainArchiveDialog.NotificationTitle", actionBrainName, 100),
					Description = Localizer.Format("BackupToBrainArchiveDialog.FinishedNotificationDescDeku", destinationFilePath),
					Url = destinationFilePath
				};

				notification.CustomLinkOpenActionAsync = async (url) =>
				{
					// The link opens the file's directory, not the file. A missing directory is
					// only logged.
					var directory = Path.GetDirectoryName(url);
					if (Directory.Exists(directory))
					{
						var fileOpener = DependencyResolver.Resolve<IFileOpener>();
						await fileOpener.OpenFileAsync(directory);
					}
					else
					{
						logger.Warn(LogMessage.Create($"Export file not found at path: {url}"));
					}
				};

				return notification;
			}
			
			// Off Deku the file is registered for download for the current user, and its stable id
			// goes into an HTML link in the description.
			Guid stableId = FileDownloadManager.RegisterFileForDownload(destinationFilePath, ClientInfo.UserId);
			notification = new VenusNotification(NotificationType.Success, notificationId)
			{
				Title = Localizer.Format("BackupToBrainArchiveDialog.NotificationTitle", actionBrainName, 100),
				Description = Localizer.Format("BackupToBrainArchiveDialog.FinishedNotificationDesc",
					$"<a href=\"{VC.ResourcePrefix}/stable-file-download/{stableId}\" target=\"_blank\" class=\"text-link\">{Localizer["BackupToBrainArchiveDialog.Download"]} \"{fileName}\"</a>"),

				IsCancellable = true,
				OnCancelRequestedAsync = async () =>
				{
					// Cancelling the finished notification removes the download registration, then
					// deletes the archive after the usual delay.
					FileDownloadManager.RemoveStableFileDownload(stableId);
					await DeleteBrainArchiveAsync(destinationFilePath);
				}
			};
				
			return notification;
		}

		private void ValidateAccessControlValue(ChangeEventArgs eventArgs)
		{
			// Radio values are "true" or "false", so bool.Parse gets a valid input. Only Deku
			// persists the choice to user settings.
			_allowAnyoneToRestore = bool.Parse(eventArgs.Value.ToString());
			if (IsDeku)
			{
				ClientInfo.SetUserSettingAndSave(UserSettingType.BackupArchiveAllowAnyoneToRestore, _allowAnyoneToRestore);
			}
		}

		private void DisableLightSync()
		{
			if (!IsDeku)
			{
				return;
			}

			// The command id is executed through the interaction manager that SetupControl bound
			// to this brain, and the dialog then closes.
			VulcanCommandManager.ExecuteCommandById(InteractionManager, "Brain.AttachmentsLightSync");

			OnCancel?.Invoke();
		}

		private async Task CheckForFailedLightSyncAttachments(BrainContext brainContext, List<Attachment> failedAttachments)
		{
			// A null or empty list takes the success branch, because the null-conditional
			// comparison is false.
			if (failedAttachments?.Count > 0)
			{
				var failedAttachmentNames = string.Join("\n", failedAttachments.Select(a => a.Name));
				logger.Error(LogMessage.Create($"Failed to fully sync the following attachments: {failedAttachmentNames}"));
				await ShowFailedAttachmentFeedback(brainContext, failedAttachments);
			}
			else
			{
				logger.Debug(LogMessage.Create($"Successfully performed full attachments sync."));
			}
		}

		private async Task ShowFailedAttachmentFeedback(BrainContext brainContext, List<Attachment> failedAttachments)
		{
			_showFailedAttachmentsFeedback = true;
			foreach (var attachment in failedAttachments)
			{
				// Each attachment's thought is looked up by its SourceId. The same attachment
				// twice would make Dictionary.Add throw.
				var thought = await brainContext.GetThoughtAsync(attachment.SourceId);
				_failedLightSyncedAttachments.Add(attachment, thought.Thought);
			}

			// show the attachments that failed to sync
			await InvokeAsync(Update);
		}

		/// <summary>
		/// Opens the data integrity scan dialog for the current brains list page or brain page
		/// </summary>
		private void PerformDataIntegrityScan()
		{
			// Off Deku this does nothing and the dialog stays open.
			if (IsDeku)
			{
				BrainsListPageLocator listLocator = DependencyResolver.Resolve<BrainsListPageLocator>();
				// The brains list page takes priority over welrelio page. If neither is current,
				// no scan dialog opens, but this dialog still closes.
				if (listLocator?.Current != null)
				{
					// The brains list page is checked first. If neither locator has a current
					// page, no scan dialog opens.
					listLocator.Current.GeneralBrainDialogs.ShowDataIntegrityScanDialog();
				}
				else
				{
					BrainPageLocator pageLocator = DependencyResolver.Resolve<BrainPageLocator>();
					if (pageLocator?.Current != null)
					{
						pageLocator.Current.GeneralBrainDialogs.ShowDataIntegrityScanDialog();
					}
				}

				OnCancel?.Invoke();
			}
		}

		#endregion

		#region Actions&Events

		/// <summary>
		/// Calls the host's OnUpdate first, so it can re-read state such as IsBackupDisabled, then
		/// re-renders this component.
		/// </summary>
		public void Update()
		{
			OnUpdate?.Invoke();
			StateHasChanged();
		}

		public void Dispose()
		{
			// Removing the handler stops the factory from calling into this component after it is
			// gone.
			if (_lightSyncedBrainAttachmentHelperFactory != null)
			{
				_lightSyncedBrainAttachmentHelperFactory.OnBrainsBeingFullSyncedChangedAsync -= BrainsBeingFullSyncedChangedHandlerAsync;
			}
		}
		#endregion
	}
}
