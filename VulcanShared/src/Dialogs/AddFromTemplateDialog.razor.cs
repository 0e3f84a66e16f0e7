using Microsoft.AspNetCore.Components;
using WelreLio.Core.Model;
using VulcanShared.Model;
using VulcanShared.Models;
using Venus.Controls.Dialogs;
using WelreLio.Client;
using VulcanShared.Services;

namespace VulcanShared.Dialogs;

public partial class AddFromTemplateDialog
{
	private BaseDialog? _baseDialog;
	private SimpleTextInputDialog? _fileNameDialog;
	
	[CascadingParameter] public IInteractionContext? InteractionContext { get; set; }
	[Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;

	private string _defaultFileName = string.Empty;
	private string _templateDescription = string.Empty;
	
	private IAttachmentSource? _attachmentSource;
	
	private Timer? _folderWatchTimer;
	
	// Selected template for file creation
	private FileTypeInfo? _selectedTemplate;
	
	private List<FileTypeInfo> _templates = new();

	/// <summary>
	/// Static, so every instance of this dialog shares one checksum. Show resets it to null, which
	/// makes the next change check in LoadTemplates compare against nothing.
	/// </summary>
	private static string? _lastUserTemplatesChecksum;

	// Public method to show the dialog with an attachment source.
	public void Show(IAttachmentSource attachmentSource)
	{
		_attachmentSource = attachmentSource;

		// Reset checksum so the user templates are checked again.
		_lastUserTemplatesChecksum = null;
		
		// Load templates before showing dialog (will return cached or load fresh if needed)
		LoadTemplates();
		
		// Re-Render the Dialog
		StateHasChanged();
		
		_baseDialog?.Show();
		
		// Start watching for folder changes
		StartFolderWatching();
	}

	// Public method to show the dialog with a specific template.
	public void ShowWithTemplate(IAttachmentSource attachmentSource, FileTypeInfo template)
	{
		_attachmentSource = attachmentSource;
		OnTemplateSelected(template);
	}

	/// <summary>
	/// Polls once a second, starting after one second. It only runs on Deku builds that are not
	/// mobile; everywhere else the list refreshes only when the dialog is shown again.
	/// </summary>
	private void StartFolderWatching()
	{
		// Use Timer (Watcher has a bug on macOS, not taking into account file removal).
		if (!BackendPlatformInfo.IsDeku || BackendPlatformInfo.IsDekuMobile)
		{
			return;
		}

		// Disposes any earlier timer first, so calling Show twice never leaves two timers polling
		// the folder.
		StopFolderWatching();
		_folderWatchTimer = new Timer(_ =>
		{
			// The timer callback runs on a thread-pool thread. InvokeAsync moves the reload and
			// StateHasChanged onto the component's dispatcher, so _templates is not changed while
			// a render is in progress.
			_ = InvokeAsync(() =>
			{
				// A failure in any one tick is swallowed and the timer keeps running. An unhandled
				// exception here would be lost in the discarded task anyway.
				try
				{
					// If templates dialog is visible, then watch the templates directory.
					if (_baseDialog?.IsShowing == true)
					{
						var userTemplateDirectoryPath = TemplateService.GetUserTemplatesPath();
						// Passing the checksum by ref lets the service store the new value, so one
						// change to the folder triggers only one reload.
						var changed = TemplateService.CheckUserTemplatesChanged(userTemplateDirectoryPath, ref _lastUserTemplatesChecksum);

						// User templates changed. Update.
						if (changed)
						{
							// Clearing first makes LoadTemplates reload even when its own change
							// check reports nothing new, because the ref call above has already
							// stored the current checksum.
							_templates.Clear();
							LoadTemplates();

							StateHasChanged();
						}
					}
					else
					{
						// The dialog was closed, stop watching.
						StopFolderWatching();
					}
				}
				catch
				{
					// Ignore errors in folder watching
				}
			});
		}, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
	}

	private void StopFolderWatching()
	{
		_folderWatchTimer?.Dispose();
		_folderWatchTimer = null;
	}

	private void LoadTemplates()
	{
		// Get the expected user directory path
		var userTemplateDirectoryPath = TemplateService.GetUserTemplatesPath();

		// Re-check if needed
		var changed = TemplateService.CheckUserTemplatesChanged(userTemplateDirectoryPath, ref _lastUserTemplatesChecksum);
			
		// An empty list always forces a reload. This also means that when no templates exist, the
		// service is asked for them again on every call.
		var reloadTemplates = !_templates.Any() || changed;
		if (reloadTemplates)
		{
			_templates.Clear();

			// Assigns a new list from the service, so the Clear above only matters if some other
			// code holds the old list.
			_templates = TemplateService.GetTemplates(true);
		}
	}
		
	// Checks if a template is a header row
	private bool IsHeaderRow(FileTypeInfo template)
	{
		// An entry without an extension is a header row. The markup shows it as a group title when
		// it has a description and as a spacer when it does not.
		return template.Extension is null;
	}

	// Handles template selection
	private void OnTemplateSelected(FileTypeInfo template)
	{
		// Header rows have no extension and are ignored here. This also stops ShowWithTemplate
		// from opening the name prompt when there is no attachment source.
		if (_attachmentSource is null || string.IsNullOrEmpty(template.Extension))
		{
			return;
		}
		
		// Store the selected template
		_selectedTemplate = template;
		
		// Get the attachment's source name, use default if empty
		var sourceName = _attachmentSource.CleanedUpName;
		var fileName = string.IsNullOrEmpty(sourceName) ? Localizer["AddFromTemplateDialog.DefaultNewAttachmentFileName"] : sourceName; 

		// Get the proper name for the template
		var templateDisplayName = TemplateService.GetTemplateDisplayName(template);

		// Create template description and default attachment name
		_templateDescription = Localizer.Format("AddFromTemplateDialog.UsingTemplate", $"{templateDisplayName}{template.Extension}");
		// This value is passed both as the prefill parameter and to Show, so the name prompt opens
		// with it either way.
		_defaultFileName = TemplateService.GetDefaultFileName(template, fileName, ClientInfo.UserSettings.IncludeTemplateNameInFileName);
		
		// Hide base dialog and show file name dialog
		_baseDialog?.Hide();
		
		// Show the file name dialog
		_fileNameDialog?.Show(_defaultFileName, _templateDescription);
	}

	// Creates file with custom name from filename dialog
	private async Task CreateFileWithNameAsync(string fileName)
	{
		// These checks repeat the ones in OnTemplateSelected. If the name prompt is submitted with
		// no selected template, nothing happens and the dialog stays open.
		if (_attachmentSource is not null && _selectedTemplate is not null && !string.IsNullOrEmpty(_selectedTemplate.Extension))
		{
			// Ensure the file name has the correct extension
			if (!fileName.EndsWith(_selectedTemplate.Extension, StringComparison.OrdinalIgnoreCase))
			{
				// The extension check ignores case, so "Notes.DOCX" is kept unchanged for ".docx".
				// "Notes" becomes "Notes.docx".
				fileName += _selectedTemplate.Extension;
			}
			// Clean the file name
			var safeFileName = TemplateService.GetSafeFileName(fileName);

			// Create temporary directory
			var tempDir = Path.GetTempPath();
			// Each file gets its own GUID folder, so two files created under the same name never
			// collide in the temp path.
			var uniqueTempDirectory = Path.Combine(tempDir, Guid.NewGuid().ToString());
			Directory.CreateDirectory(uniqueTempDirectory);

			var filePath = Path.Combine(uniqueTempDirectory, safeFileName);
			
			// Create the file with template content
			TemplateService.CreateTemplateFile(_selectedTemplate, filePath);

			// Attach the file
			var attachmentResponse = await InteractionContext!.BrainContext.AttachPathToExistingEntityWithProposedNameAsync(
				Path.GetFileNameWithoutExtension(safeFileName),
				_attachmentSource,
				AttachmentDisposition.InternalAndRemoveSource,
				AttachmentConflictResolution.KeepBoth,
				false,
				InteractionContext.ClientInfo.UserSettings.ActivateLastCreatedThought,
				filePath);

			// With MoveTo, the file is moved out of the temp folder into the attachment, so the
			// file that gets opened is at the attachment's Location, not at filePath. The GUID
			// folder itself is left behind.
			if (attachmentResponse.IsSuccess() && attachmentResponse.Data?.Attachments?.Any() == true)
			{
				// Begin opening the file
				var attachment = attachmentResponse.Data.Attachments.First();
				await FileOpener.OpenFileAsync(attachment.Location);
			}
		
			// Runs whether or not the attach succeeded. No error is shown here on failure.
			OnClose(); // Base dialog will close as well
		}
	}

	// Handles the filename dialog cancellation
	private void OnFileNameDialogCancel()
	{
		OnClose();
	}

	// Handles the manage templates button click.
	private void OnManageTemplates()
	{
		VenusSession.DisplayAlert(
			Localizer["AddFromTemplateDialog.TemplatesFolderInfo"],
			Localizer["AddFromTemplateDialog.TemplatesFolderInfoTitle"],
			new[] { Localizer["Button.Open"], Localizer["Button.Cancel"] },
			new Func<Task>?[] { OpenTemplatesFolder, null },
			false,
			false);
	}

	// Opens the templates folder.
	private async Task OpenTemplatesFolder()
	{
		await TemplateService.OpenTemplatesFolderAsync(FileOpener);
		// Re-renders after the folder opens, since the folder is a place the user is likely to add
		// or remove templates.
		StateHasChanged();
	}

	// Stops watching and closes the dialog - separate to be able to have the cross button.
	private void OnClose()
	{
		StopFolderWatching();
		
		_baseDialog?.Hide();
	}

	// Dispose method to implement IDisposable
	public void Dispose()
	{
		StopFolderWatching();
	}
}
