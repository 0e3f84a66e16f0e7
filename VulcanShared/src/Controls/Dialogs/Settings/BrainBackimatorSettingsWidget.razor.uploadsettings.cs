/*
 * Imports backimator settings from an uploaded JSON file: it reads the first path, deserializes
 * the file, names it Custom and stores it under Backimator_Settings. A missing file or any read or
 * parse failure hides the dialog and shows a localized error, which ClearError removes five
 * seconds later.
 */
using System;
using Venus;
using Venus.Controls.Dialogs;
using WelreLio.Core.Model;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using static WelreLio.Core.BrainSettings;

namespace VulcanShared.Controls.Dialogs.Settings
{
	public partial class BrainBackimatorSettingsWidget : VenusComponentBase
	{
		private async Task ImportBackimatorSettingsAsync(List<string> uploadPaths, bool isFolderUpload = false)
		{
			// An empty list throws ArgumentOutOfRangeException; paths after the first are ignored.
			string filePath = uploadPaths[0];
			if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
			{
				logger.Error($"File does not exist: {filePath}");
				_uploadBackimatorSettingsDialog.Hide();
				_backimatorUploadErrorMessage = Localizer["BrainBackimatorSettingsWidget.ErrorDuringBackimatorSettingsUpload"];
				_showBackimatorUploadErrorMessage = true;
				await InvokeAsync(StateHasChanged);
				// Awaiting ClearError keeps this call running for the five seconds before the
				// message clears.
				await Task.Run(ClearError);
				return;
			}
			try
			{
				string content = await File.ReadAllTextAsync(filePath);
				// The JSON literal null deserializes to null, and the NullReferenceException on
				// the next line lands in the catch like a parse error.
				var bv = JsonSerializer.Deserialize<BackimatorSettings>(content);
				bv.ActivePresetName = "Custom";
				var bs = JsonSerializer.Serialize(bv);
				await SetBrainSettingAsync(BrainSettingKey.Backimator_Settings, bs);
			}
			catch (Exception ex)
			{
				logger.Error($"An error occurred while converting file to backimator settings: {ex.Message}");
				_uploadBackimatorSettingsDialog.Hide();
				_backimatorUploadErrorMessage = Localizer["BrainBackimatorSettingsWidget.BackimatorSettingUploadNotValid"];
				_showBackimatorUploadErrorMessage = true;
				await InvokeAsync(StateHasChanged);
				await Task.Run(ClearError);
			}
			_uploadBackimatorSettingsDialog.Hide();
			OnBackimatorSettingsChanged?.Invoke();
			if (OnRefreshPage != null)
			{
				await OnRefreshPage();
			}
		}
		private async Task ClearError()
		{
			await Task.Delay(5000);
			_backimatorUploadErrorMessage = string.Empty;
			_showBackimatorUploadErrorMessage = false;
			await InvokeAsync(StateHasChanged);
		}
	}
}
