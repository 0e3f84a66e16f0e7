/*
 * Imports a theme from a picked file and prepares the dialog's editing state for a new theme, a
 * copy of an existing theme, or an existing custom theme. Each entry point clears the import
 * status and records the currently active content-area theme. It then keeps a base theme and a
 * separate editable clone, refreshes the hex fields, shows the dialog, applies the live preview
 * and re-renders. The preview pairs a CSS header, built from the editing theme and scoped to
 * ".theme-preview", with fixed sample markdown.
 */
using Keza.View;
using Microsoft.Maui.Storage;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VulcanShared.Services;
using Venus;

namespace VulcanShared.Controls.Dialogs.Settings
{
	public partial class ThemeEditorDialog : VenusComponentBase
	{
		private async Task ImportThemeAsync()
		{
			// Import does nothing unless BackendPlatformInfo.IsDeku is true.
			if (!BackendPlatformInfo.IsDeku)
				return;

			ClearImportExportStatus();

			try
			{
				string[] pickedPaths;
				// An override picker from the interaction context replaces the platform picker,
				// and only its first non-blank path is used below.
				if (InteractionContext?.OnFilePickerOverrideAsync != null)
					pickedPaths = await InteractionContext.OnFilePickerOverrideAsync(ThemeImportPickOptions, false, false);
				else
				{
					var result = await FilePicker.Default.PickAsync(ThemeImportPickOptions);
					if (result != null)
					{
						// When the picked result has no existing path on disk, the theme is read
						// from the picker's stream, and the path, file-name and size checks below
						// are skipped.
						if (!string.IsNullOrWhiteSpace(result.FullPath) && File.Exists(result.FullPath))
						{
							pickedPaths = [result.FullPath];
						}
						else
						{
							using var stream = await result.OpenReadAsync();
							await TryImportThemeFromStreamAsync(stream, result.FileName);
							return;
						}
					}
					else
					{
						pickedPaths = null;
					}
				}

				// A null or all-blank pick means nothing was chosen, so the method returns without
				// setting a status.
				var filePath = pickedPaths?.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
				if (string.IsNullOrWhiteSpace(filePath))
					return;

				if (!File.Exists(filePath))
				{
					SetImportExportStatus(Localizer["ThemeEditor.ImportFileNotFound"], isError: true);
					return;
				}

				var fileName = Path.GetFileName(filePath);
				if (!IsThemeFileName(fileName))
				{
					SetImportExportStatus(Localizer["ThemeEditor.ImportInvalidFileType"], isError: true);
					return;
				}

				// The size is checked before reading, so an oversized file is never loaded into
				// memory.
				if (new FileInfo(filePath).Length > ThemeImportMaxFileSizeBytes)
				{
					SetImportExportStatus(Localizer["ThemeEditor.ImportFileTooLarge"], isError: true);
					return;
				}

				var contents = await File.ReadAllTextAsync(filePath);
				await TryImportThemeFromJsonAsync(contents, fileName);
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception)
			{
				// Cancellation is caught above and shows no message; any other exception shows the
				// generic import failure.
				SetImportExportStatus(Localizer["ThemeEditor.ImportFailed"], isError: true);
			}
			finally
			{
				// This runs on every exit, including the early returns, so any status set above is
				// rendered.
				await InvokeAsync(StateHasChanged);
			}
		}

		#region Initial Setup

		public async void ShowForNewThemeAsync()
		{
			ClearImportExportStatus();
			// Initialize for New Theme
			_isNewTheme = true;
			_selectedBaseThemeName = "Classic";
			_originalThemeId = Guid.Empty; // Special value for new theme
			_originalThemeName = null;

			// Find Unique Name
			var baseName = "My Custom Theme";
			var uniqueName = baseName;
			var existingCustomThemes = await LoadCustomThemesAsync();
			var exampleThemes = new Keza.View.ExampleThemes(); // Need instance for built-in check
			// Starting at 2 yields "My Custom Theme", then "My Custom Theme (2)", "My Custom Theme
			// (3)" and so on, until no custom theme matches case-insensitively and no example
			// theme has that name.
			var counter = 2;
			while (existingCustomThemes.Any(t => t.Name.Equals(uniqueName, StringComparison.OrdinalIgnoreCase)) ||
				   exampleThemes.GetTheme(uniqueName) != null) // Check example themes too
			{
				uniqueName = $"{baseName} ({counter})";
				counter++;
			}

			_themeName = uniqueName;

			// Store current active theme
			_activeThemeBeforeEditing = InteractionContext?.ContentAreaTheme?.Clone();

			var classicTheme = exampleThemes.GetTheme("Classic");
			// Base and editing themes are separate clones, so edits touch neither each other nor
			// the example instance; if "Classic" is missing, the base is null and editing starts
			// from a new Theme.
			_baseTheme = classicTheme?.Clone();

			// Initialize the theme for the editor immediately
			_editingTheme = classicTheme?.Clone() ?? new Ixlerio.View.Theme();
			_editingTheme.Name = _themeName; // Use _themeName
			_editingTheme.Group = "Custom";

			// Update hex fields after initialization
			UpdateHexFields();

			_dialog?.Show();
			await ApplyLivePreview();
			await InvokeAsync(StateHasChanged);
		}

		public async void ShowForExistingThemeAsync(Ixlerio.View.Theme themeToCustomize)
		{
			ClearImportExportStatus();
			// Initialize for customizing a theme
			_isNewTheme = false;
			_originalThemeId = themeToCustomize.Id;
			_originalThemeName = themeToCustomize.Name;
			// For example, a theme named "Ocean" is edited as "Ocean (Custom)", while the original
			// id and name are kept.
			_themeName = themeToCustomize.Name + " (Custom)";

			// Store current active theme
			_activeThemeBeforeEditing = InteractionContext?.ContentAreaTheme?.Clone();

			_baseTheme = themeToCustomize.Clone();
			_editingTheme = themeToCustomize.Clone(); // Create the editable copy
			_editingTheme.Name = _themeName;
			_editingTheme.Group = "Custom";

			// Update hex fields after cloning
			UpdateHexFields();

			_dialog?.Show();
			await ApplyLivePreview();
			await InvokeAsync(StateHasChanged);
		}

		public async void ShowForExistingCustomThemeAsync(Ixlerio.View.Theme existingCustomTheme)
		{
			ClearImportExportStatus();
			// Initialize for Existing Theme
			_isNewTheme = false;
			_originalThemeId = existingCustomTheme.Id;
			_originalThemeName = existingCustomTheme.Name;
			_themeName = existingCustomTheme.Name; // Display existing name

			// Store current active theme
			_activeThemeBeforeEditing = InteractionContext?.ContentAreaTheme?.Clone();

			// Set base theme (it is the theme being edited)
			_baseTheme = existingCustomTheme.Clone();
			// Unlike the customize path, the name and Group are left as stored.
			_editingTheme = existingCustomTheme.Clone(); // Create the editable copy

			// Update hex fields after cloning
			UpdateHexFields();

			_dialog?.Show();
			await ApplyLivePreview();
			await InvokeAsync(StateHasChanged);
		}
		#endregion

		#region Livewire and Preview

		private async Task UpdatePreviewAsync()
		{
			// Without an editing theme, the preview is empty and no CSS is rebuilt.
			if (_editingTheme == null)
			{
				_previewHtml = "";
				return;
			}

			try
			{
				_cssHeader = MarkdownToHtmlConverter.GetQuillCssHeader(_editingTheme, ".theme-preview", null, 1d, null, true);
				_previewHtml = await MarkdownConverter.ConvertMarkdownToHtml(SAMPLE_MARKDOWN, null, null, null, null);
				await InvokeAsync(StateHasChanged);
			}
			catch (Exception)
			{
				_previewHtml = "<p class=\"text-vapp-text-primary-light\">" + Localizer["ThemeEditor.PreviewError"] + "</p>";
			}
		}

		#endregion

		#region Custom Paragraph Formatting Popover

		private enum ParagraphPopoverMode { Menu, CustomColor, CustomFont }

		/// <summary>
		/// Passing true rebuilds the menu for the last clicked element type; false keeps the
		/// current items.
		/// </summary>
		private async Task ShowMenuModeAsync(bool rebuild)
		{
			_paragraphPopoverMode = ParagraphPopoverMode.Menu;
			if (rebuild)
				BuildMenuForElementType(_clickedElementType);
			await InvokeAsync(StateHasChanged);
		}

		#endregion
	}
}
