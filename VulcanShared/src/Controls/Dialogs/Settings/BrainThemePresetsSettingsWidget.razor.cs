/*
 * Backs a settings widget that saves the current brain look as a zipped theme, loads a saved theme
 * back into the brain, and imports theme zips from outside. The BrainContext comes from the
 * cascading interaction context when there is one, otherwise from BrainProvider by the brain id.
 * Saving turns the tab's BrainSettings into ThemeData JSON and hashes it together with a sample of
 * the wallpaper bytes. It writes the JSON and wallpaper into a temp folder and zips that folder
 * under a name ending in the hash. Loading unzips into the temp folder, applies the JSON and
 * wallpaper, deletes the temp root and refreshes the page and the child widgets. The DataEvicted
 * subscription made in InitializeAsync is removed in Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using VulcanShared.Model;
using VulcanShared.Pages.BrainView;
using VulcanShared.Services;
using Attachment = WelreLio.Core.Model.Attachment;

namespace VulcanShared.Controls.Dialogs.Settings
{
	public partial class BrainThemePresetsSettingsWidget : VenusComponentBase, IDisposable {
		/// <summary>
		/// Child widgets that UpdateAsync refreshes; UpdateAsync skips each one while it is still
		/// null.
		/// </summary>
		private PresetThemeSelectorWidget? _presetThemeSelectorWidget;
		private BrainThemePreviewWidget? _previewThemeWidget;
		
		[CascadingParameter] public IInteractionContext InteractionContext { get; set; }
		[CascadingParameter] public ExtendedBrainInfo? EffectiveBrainInfo { get; set; }
		[Parameter] public Func<Task> OnRefreshPage { get; set; }

		// The open brain's context, else (from the brains list) that of the brain the dialog is for.
		private BrainContext? _brainContext;
		public BrainContext? BrainContext => InteractionContext?.BrainContext ?? _brainContext;

		[Inject] private TabState TabState { get; set; }
		[Inject] private BrainProvider BrainProvider { get; set; }
		[Inject] private VulcanClientInfo ClientInfo { get; set; }
		[Inject] private ILocalizer Localizer { get; set; }
		
		/// <summary>
		/// Localized name used as both the name and the zip file name of the theme built from the
		/// current settings.
		/// </summary>
		public string CustomSettingsString => Localizer["BrainThemePlexSettingsWidget.CustomSettings"];
		
		private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.Dialogs.Settings.BrainThemePresetsSettingsWidget");

		[Inject] private ICoreBlobStore BlobStore { get; set; }
		[Inject] ApplicationFilePathResolver ApplicationFilePathResolver { get; set; }

		private BrainSettings? BrainSettings => BrainContext?.GetCurrentBrainSettings(TabState.TabId);
		
		/// <summary>
		/// Set to "" rather than null when the brain has no wallpaper, so IsWallpaperSet and the
		/// hash step both treat it as absent.
		/// </summary>
		public string? WallpaperPath { get; set; } = null;
		public bool IsWallpaperSet => !string.IsNullOrEmpty(WallpaperPath);
		
		/// <summary>
		/// With an interaction context the widget listens for evictions; without one it must look
		/// up the context itself, so EffectiveBrainInfo must be set in that case.
		/// </summary>
		protected override async Task InitializeAsync() {
			if (InteractionContext != null) {
				InteractionContext.DataEvicted += DataEvictedHandlerAsync;
			} else {
				_brainContext = await BrainProvider.TryGetBrainContextAsync(ClientInfo.ClientId, ClientInfo.UserId, EffectiveBrainInfo!.Id);
			}
			await UpdateAsync();
		}

		/// <summary>
		/// Runs on every parameter change so WallpaperPath follows the brain's current wallpaper.
		/// </summary>
		protected override async Task OnParametersSetAsync() {
			await UpdatePropertiesAsync();
		}
		
		private async Task UpdatePropertiesAsync() {
			if (BrainContext != null) {
				WallpaperPath = await BrainContext.GetWallpaperPathAsync() ?? "";
			}
		}
		
		private async Task UpdateAsync() {
			await UpdatePropertiesAsync();
			// The child updates run through InvokeAsync so they execute on the component's
			// renderer context.
			await InvokeAsync(async () => {
				if (_presetThemeSelectorWidget != null) {
					await _presetThemeSelectorWidget.UpdateAsync();
				}
				if (_previewThemeWidget != null) {
					await _previewThemeWidget.UpdateAsync();
				}
			});
		}
		
		/// <summary>
		/// Only evictions flagged as needing a brain settings refresh matter here; the page is
		/// refreshed before the widgets so they read the new settings.
		/// </summary>
		private async Task DataEvictedHandlerAsync(object? sender, DataChangedEventArgs e) {
			if (e.Evictor.NeedsBrainSettingsRefresh) {
				await RefreshBrainPageAsync();
				await UpdateAsync();
			}
		}
		
		private async Task RefreshBrainPageAsync() {
			// The rerender is not awaited; EnableExceptionLogging logs it if it fails.
			InteractionContext?.RerenderAsync(true).EnableExceptionLogging("BrainThemePresetsSettingsWidget.RefreshBrainPage");
			if (OnRefreshPage != null) {
				await OnRefreshPage();
			}
		}
					
		/// <summary>
		/// Imports a theme zip by copying it into themeDirectory (overwriting a file of the same
		/// name). Returns null if the file is missing, cannot be opened as a zip, or has no entry
		/// named exactly "data.json" (an entry inside a subfolder does not match). File.Copy runs
		/// outside the try, so its exceptions reach the caller.
		/// </summary>
		public static Theme? AddThemeFromExternalFile(string path, string themeDirectory) {
			if (!File.Exists(path))
				return null;

			try {
				var hasData = false;
				using (var fs = File.OpenRead(path))
				using (var zipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(fs)) {
					foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry zipEntry in zipFile) {
						if (zipEntry.Name == "data.json") {
							hasData = true;
							break;
						}
					}
					if (!hasData) {
						logger.Error(LogMessage.Create("Invalid BrainTheme. No data.json file found in " + path));
						return null;
					}
				}
			} catch (Exception e) {
				logger.Error(LogMessage.Create($"Invalid BrainTheme at {path}. Exception: {e}"));
				return null;
			}

			var themeName = GetThemeNameFromZipPath(path);
			var destPath = System.IO.Path.Combine(themeDirectory, System.IO.Path.GetFileName(path));
			File.Copy(path, destPath, true);
			logger.Info(LogMessage.Create("The theme '" + themeName + "' was add from external file to Themes folder."));
			return new Theme(themeName, destPath);
		}
		
		/// <summary>
		/// Reads numberOfInts 32-bit ints and joins their decimal text; for ints 1 and -5 the
		/// result is "1-5". If the file holds fewer than 4 × numberOfInts bytes, or cannot be
		/// opened, it logs and returns "".
		/// </summary>
		private static string ReadFromBinary(string filename, int numberOfInts) {
			try {
				var binReader = new BinaryReader(new FileStream(filename, FileMode.Open, FileAccess.Read));

				var stringBuilder = new System.Text.StringBuilder();
				for (var i = 0; i<numberOfInts; i++) {
					stringBuilder.Append(binReader.ReadInt32().ToString());
				}
				binReader.Close();
				return stringBuilder.ToString();
			}
			catch {
				logger.Info(LogMessage.Create("Can't read binary file " + filename + "."));
			}
			return "";
		}
		
		/// <summary>
		/// Same as the file overload, but closing the BinaryReader also closes the given stream.
		/// </summary>
		private static string ReadFromBinary(Stream stream, int numberOfInts) {
			try {
				var binReader = new BinaryReader(stream);

				var stringBuilder = new System.Text.StringBuilder();
				for (var i = 0; i<numberOfInts; i++) {
					stringBuilder.Append(binReader.ReadInt32().ToString());
				}
				binReader.Close();
				return stringBuilder.ToString();
			} catch {
				logger.Info(LogMessage.Create("Can't read binary file."));
			}
			return "";
		}
		
		//Theme name is in the form "themeName-==-themeHash" where themeName is the name of the theme and themeHash is the hash code of the theme.
		private const string HASH_SEPARATOR = "-==-";

		/// <summary>
		/// The last separator wins: "Dark-==-1a2b.zip" gives "Dark", "A-==-b-==-ff.zip" gives
		/// "A-==-b", and a name without a separator comes back just without its extension.
		/// </summary>
		public static string GetThemeNameFromZipPath(string zipPath) {
			var fileNameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(zipPath);
			var separatorIndex = fileNameWithoutExt.LastIndexOf(HASH_SEPARATOR, StringComparison.Ordinal);
			if (separatorIndex != -1) {
				fileNameWithoutExt = fileNameWithoutExt[..separatorIndex];
			}
			return fileNameWithoutExt;
		}

		/// <summary>
		/// Rewrites the theme zip only when the hash of the current settings differs from the one
		/// in its file name. The old file is deleted first, then the JSON, the optional wallpaper
		/// and the zip are written.
		/// </summary>
		public async Task SaveCurrentSettingsAsync(Theme theme) {
			if (string.IsNullOrEmpty(theme.ThemeName)) return;

			//Just to get the latest theme hash and data json string, there is a double serialization the first time.
			(var tempHash, var dataJsonString) = await GetThemeHashCodeAsync(theme.ThemeName);

			//theme.ThemeHash is used to know when the file was modified but not saved.
			theme.ThemeHash = tempHash;
				
			// Equal settings always give the same hash and so the same path, which is how an
			// unchanged theme is detected.
			var themeNewZipFilePath = ApplicationFilePathResolver.ResolveThemeZipPath(theme.ThemeName + HASH_SEPARATOR + tempHash);
			if (theme.ThemeFilePath == themeNewZipFilePath) {
				//Nothing to do, file was not changed.
				return;
			}
			// If the old file cannot be deleted, nothing is written and ThemeFilePath keeps the
			// old path, although ThemeHash has already been updated.
			if (FileManager.DeleteFile(theme.ThemeFilePath)) {
				theme.ThemeFilePath = themeNewZipFilePath;

				//Save the theme name, hash code and data in a json file
				using (var file = new StreamWriter(ApplicationFilePathResolver.ResolveThemeDataFilePath(theme.ThemeName), false)) {
					// LoadThemeAsync reads this file back from the same resolved path after
					// unzipping, and reads only its first line, so the JSON must stay on a single
					// line.
					file.Write(dataJsonString);
				}

				var themeDirectory = ApplicationFilePathResolver.ResolveThemeTempPath(theme.ThemeName);

				//Save the wallpaper file in the theme directory if it is any
				if (!string.IsNullOrEmpty(WallpaperPath)) {
					try {
						// A failed wallpaper copy is only logged; the zip is still created without
						// a wallpaper.
						var wallpaperAttachment = (await BrainContext.GetWallpaperAttachmentAsync()).Item1;
						await using var readStream = (await BlobStore.ReadAttachmentAsync(BrainContext.Brain.AccessContext, wallpaperAttachment)).Stream;
						var destPath = ApplicationFilePathResolver.ResolveThemeWallpaperPath(theme.ThemeName);
						await using var writeStream = File.Create(destPath);
						await readStream.CopyToAsync(writeStream);
					} catch (Exception ex) {
						logger.Error(LogMessage.Create($"Failed to copy wallpaper into theme '{theme.ThemeName}': {ex}"));
					}
				}

				//Save the theme in a zip file
				FileUtility.Zip(themeNewZipFilePath, themeDirectory);

				// The temp root is deleted after zipping so no leftovers from this theme remain in
				// the next save or load.
				logger.Info(LogMessage.Create("The theme '" + theme.ThemeName + "' was saved."));
				
				//Clear the temp folder.
				FileManager.DeleteDirectory(ApplicationFilePathResolver.ResolveThemeTempDirRoot(), true);
			} else {
				logger.Error(LogMessage.Create("Can't overwrite theme '" + theme.ThemeName + "' because the old file could not be deleted."));
			}
		}
		
		/// <summary>
		/// Hash source = wallpaper length + the text of its first 512 ints + the ThemeData JSON,
		/// hashed with GetStableHashCode and formatted as hex. The JSON is returned too, so the
		/// data saved is exactly what was hashed.
		/// </summary>
		public async Task<(string Hash, string DataJsonString)> GetThemeHashCodeAsync(string themeName) {
			var themeData = new ThemeData();
			themeData.FontName = BrainSettings.FontName;
			themeData.MarkdownNotesStyle = BrainSettings.MarkdownNotesStyle;
			themeData.ColorDict = BrainSettings.Colors.colorData;
			themeData.WallpaperAlignment = BrainSettings.WallpaperImageLocation;
			themeData.FillOpacity = BrainSettings.PlexFillOpacity;
			themeData.LinkThickness = BrainSettings.PlexLinkThickness;
			themeData.LinkOpacity = BrainSettings.PlexLinkOpacity;

			var themeHashSource = "";
			if (!string.IsNullOrEmpty(WallpaperPath)) {
				try {
					//A part of the attachment is used to generate the hash code, the rest of the hash will be based on the theme data.
					//Not the best for security, but should be good enough for this purpose
					var wallpaperAttachment = (await BrainContext.GetWallpaperAttachmentAsync()).Item1;
					await using var stream = (await BlobStore.ReadAttachmentAsync(BrainContext.Brain.AccessContext, wallpaperAttachment)).Stream;
					var length = stream.Length; 
                    // A 1000-byte wallpaper is shorter than the 2048 bytes needed, so
                    // ReadFromBinary returns "" and only "1000" goes in front of the JSON.
                    themeHashSource = length + ReadFromBinary(stream, 512);
				} catch (Exception ex) {
					logger.Error(LogMessage.Create("Failed to get wallpaper attachment for '" + themeName + "'."));
				}
			}
			var colorDatasString = JsonConvert.SerializeObject(themeData);
			themeHashSource += colorDatasString;
			return (Utils.GetStableHashCode(themeHashSource).ToString("x"), colorDatasString);
		}

		public async Task<Theme> GetCustomThemeFromCurrentSettingsAsync() {
			// Builds the theme object only to carry its hash for comparison; nothing is written to
			// disk.
			var customTheme = new Theme(CustomSettingsString, ApplicationFilePathResolver.ResolveThemeZipPath(CustomSettingsString));
			(customTheme.ThemeHash, _) = await GetThemeHashCodeAsync(customTheme.ThemeName);
			return customTheme;
		}

		/// <summary>
		/// Throws when the unzipped theme has no data file or the file is empty.
		/// </summary>
		public async Task LoadThemeAsync(Theme theme) {
			var themeFolderPath = ApplicationFilePathResolver.ResolveThemeTempPath(theme.ThemeName);
			await FileUtility.UnzipAsync(theme.ThemeFilePath, themeFolderPath, false);

			//Read the data file
			var dataFilePath = ApplicationFilePathResolver.ResolveThemeDataFilePath(theme.ThemeName);
			if (!File.Exists(dataFilePath))
				throw new Exception("Theme.LoadTheme: no json file inside the zipped theme file.");

			var content = "";
			using (var file = new StreamReader(dataFilePath)) {
				// Newtonsoft serializes without indentation by default, so one line holds the
				// whole JSON written by SaveCurrentSettingsAsync.
				if ((content = file.ReadLine()) == null)
					throw new Exception("Theme.LoadTheme: can not read the json file");
			}
			var themeData = JsonConvert.DeserializeObject<ThemeData>(content);

			//Set the background wallpaper
			var wallpaperFile = ApplicationFilePathResolver.ResolveThemeWallpaperPath(theme.ThemeName);
			// The wallpaper is optional; a theme saved without one is applied through the overload
			// that takes no stream.
			if (File.Exists(wallpaperFile)) {
				await using var stream = File.OpenRead(wallpaperFile);
				await BrainContext.SetBrainThemeAsync(themeData, stream);
			} else {
				await BrainContext.SetBrainThemeAsync(themeData);
			}
			BrainContext.BrainGraph.OnNotesCssChanged();
			// Runs after the wallpaper stream's block has ended and the stream has been disposed,
			// so the file is no longer open when the folder is deleted.
			FileManager.DeleteDirectory(ApplicationFilePathResolver.ResolveThemeTempDirRoot(), true);
			logger.Info(LogMessage.Create("The theme '" + theme.ThemeName + "' was applied."));

			// The tab's settings are copied only when the theme has colors; a negative opacity or
			// thickness leaves the current value unchanged.
			if (BrainSettings != null && themeData.ColorDict != null) {
				//Since I do not have the current font name in Theme yet.
				BrainSettings.FontName = themeData.FontName;
				BrainSettings.MarkdownNotesStyle = themeData.MarkdownNotesStyle;
				BrainSettings.WallpaperImageLocation = themeData.WallpaperAlignment;
				BrainSettings.Colors.colorData = themeData.ColorDict;
				if (themeData.FillOpacity >= 0)
					BrainSettings.PlexFillOpacity = themeData.FillOpacity;
				if (themeData.LinkThickness >= 0)
					BrainSettings.PlexLinkThickness = themeData.LinkThickness;
				if (themeData.LinkOpacity >= 0)
					BrainSettings.PlexLinkOpacity = themeData.LinkOpacity;
			}

			// The page is refreshed first, then the content area theme, and then the child widgets
			// update.
			await RefreshBrainPageAsync();
			await (InteractionContext?.SetContentAreaTheme(false) ?? Task.CompletedTask);
			await UpdateAsync();
		}
        
		/// <summary>
		/// Null when there is no interaction context.
		/// </summary>
		public Func<PickOptions, bool, bool, Task<string[]>>? OnFilePickerOverrideAsync => InteractionContext?.OnFilePickerOverrideAsync;
        
		/// <summary>
		/// Only the interaction context path subscribed to DataEvicted, so only that path needs
		/// unsubscribing.
		/// </summary>
		public void Dispose() {
			if (InteractionContext is not null) {
				InteractionContext.DataEvicted -= DataEvictedHandlerAsync;
			}
		}
	}
}
