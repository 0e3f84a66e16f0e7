/*
 * Builds the client's file and folder paths from three roots: the application data directory, the
 * extracted resources directory and the core temp root. Most methods only combine strings. The
 * theme, dictionary, temp-root and plex-state methods also create their folder, and
 * Directory.CreateDirectory does nothing if the folder already exists, so callers get a folder
 * that is present. Theme file paths chain through ResolveThemeTempPath and
 * ResolveThemeTempDirRoot, which create both folders on every call but never the file itself.
 */
using System;
using System.IO;
using WelreLio.Core;
using WelreLio.Core.FileSystem;

namespace WelreLio.Client
{
	public class ApplicationFilePathResolver
	{
		private readonly CoreConfiguration coreConfiguration;
		private readonly CoreFilePathResolver coreFilePathResolver;

		public static readonly string OLD_MOBILE_INBOX_ROOT_FOLDER_NAME = "Inbox";

		/// <summary>
		/// Part of the thumbnail folder name, so raising it sends thumbnails to a fresh folder and
		/// leaves those under the old name unread by this class.
		/// </summary>
		public const int THUMBNAIL_SCHEMA_VERSION = 2;
		private static readonly string BRAIN_THUMBNAILS_FOLDER = $"BrainThumbnails-v{THUMBNAIL_SCHEMA_VERSION}";

		public ApplicationFilePathResolver(
			CoreConfiguration coreConfiguration,
			CoreFilePathResolver coreFilePathResolver)
		{
			this.coreConfiguration = coreConfiguration;
			this.coreFilePathResolver = coreFilePathResolver;
		}

		public string GetBrainDataDirectory()
		{
			return coreConfiguration.BrainDataDirectory;
		}

		public string ResolveBrainThumbnailPath(Guid brainId, bool useWebp)
		{
			// File name is welrelio Guid plus ".webp" or ".png", for example "<guid>.png" in
			// "BrainThumbnails-v2".
			return Path.Combine(coreConfiguration.ApplicationDataDirectory, BRAIN_THUMBNAILS_FOLDER, brainId + (useWebp ? ".webp" : ".png"));
		}

		public string ResolveOldMobileInboxRoot()
		{
			return Path.Combine(coreConfiguration.ApplicationDataDirectory, OLD_MOBILE_INBOX_ROOT_FOLDER_NAME);
		}

		/// <summary>
		/// Private, so callers reach the Cache folder only through ResolveCachedFilePath, which
		/// does not create it.
		/// </summary>
		private string ResolveCacheRoot()
		{
			return Path.Combine(coreConfiguration.ApplicationDataDirectory, "Cache");
		}

		public string ResolveFontPath(string fontFamily)
		{
			return Path.Combine(coreConfiguration.ApplicationDataDirectory, "FontCache", fontFamily);
		}

		public string ResolveGravatarCacheRoot()
		{
			return Path.Combine(coreConfiguration.ApplicationDataDirectory, "GravitarCache");
		}

		public string ResolveCachedFilePath(string fileName)
		{
			return Path.Combine(ResolveCacheRoot(), fileName);
		}

		public string ResolveLogsDirectory()
		{
			return Path.Combine(coreConfiguration.ApplicationDataDirectory, "Logs");
		}

		/// <summary>
		/// Nested under the logs folder, as &lt;ApplicationDataDirectory&gt;/Logs/Error Reports;
		/// neither folder is created here.
		/// </summary>
		public string ResolveErrorReportDirectory()
		{
			return Path.Combine(ResolveLogsDirectory(), "Error Reports");
		}

		public string GetIconCategoryPath()
		{
			return Path.Combine(coreConfiguration.ApplicationDataDirectory, "Icons");
		}

		public string ResolveCustomIconsDir()
		{
			return Path.Combine(coreConfiguration.ApplicationDataDirectory, "CustomIcons");
		}

		public string GetFontsPath()
		{
			return Path.Combine(coreConfiguration.ApplicationDataDirectory, "Fonts");
		}

		public string ResolveDefaultInputBindingsFilePath()
		{
			return Path.Combine(coreConfiguration.ApplicationDataDirectory, "InputBindings.txt");
		}

		public string GetSystemTemplatesPath()
		{
			return Path.Combine(coreConfiguration.ApplicationDataDirectory, "Templates", "System");
		}

		public string GetUserTemplatesPath()
		{
			return Path.Combine(coreConfiguration.ApplicationDataDirectory, "Templates", "User");
		}

		/// <summary>
		/// Creates the folder as a side effect, unlike ResolveStockIconsDir, which shares the same
		/// root but only returns a path.
		/// </summary>
		public string ResolveThemeDir()
		{
			var path = Path.Combine(coreConfiguration.ExtractedResourcesDirectory, "Themes2");
			Directory.CreateDirectory(path);
			return path;

		}

		public string ResolveDictionariesDir()
		{
			var path = Path.Combine(coreConfiguration.ExtractedResourcesDirectory, "Dictionaries");
			Directory.CreateDirectory(path);
			return path;
		}

		public string ResolveStockIconsDir()
		{
			return Path.Combine(coreConfiguration.ExtractedResourcesDirectory, "Icons");
		}

		public string ResolveThemeTempDirRoot()
		{
			var path = Path.Combine(coreFilePathResolver.ResolveTempRoot(), "ThemesTemp");
			Directory.CreateDirectory(path);
			return path;
		}

		public string ResolveNotesTempDirRoot()
		{
			var path = Path.Combine(coreFilePathResolver.ResolveTempRoot(), "NotesTemp");
			Directory.CreateDirectory(path);
			return path;
		}

		public string ResolveAiTempDirRoot()
		{
			var path = Path.Combine(coreFilePathResolver.ResolveTempRoot(), "AiTemp");
			Directory.CreateDirectory(path);
			return path;
		}

		public string ResolveThemeTempPath(string themeName)
		{
			var path = Path.Combine(ResolveThemeTempDirRoot(), themeName);
			Directory.CreateDirectory(path);
			return path;
		}

		/// <summary>
		/// Returns &lt;temp root&gt;/ThemesTemp/&lt;themeName&gt;/data.json; both folders exist
		/// afterwards, but the file may not.
		/// </summary>
		public string ResolveThemeDataFilePath(string themeName)
		{
			var tempPath = ResolveThemeTempPath(themeName);
			return Path.Combine(tempPath, "data.json");
		}

		public string ResolveThemeWallpaperPath(string themeName)
		{
			var tempPath = ResolveThemeTempPath(themeName);
			return Path.Combine(tempPath, "wallpaper.png");
		}

		/// <summary>
		/// Lives in the persistent Themes2 folder, not the temp tree, with ".BrainTheme" appended,
		/// so "Dark" gives "Dark.BrainTheme".
		/// </summary>
		public string ResolveThemeZipPath(string themeName)
		{
			return Path.Combine(ResolveThemeDir(), themeName + ".BrainTheme");
		}

		/// <summary>
		/// One JSON file per brain in PlexStates, named by the Guid's default hyphenated text, so a
		/// given brain always maps to the same file.
		/// </summary>
		public string GetPersistedPlexStatePath(Guid brainId)
		{
			var stateFolder = Path.Combine(coreConfiguration.ApplicationDataDirectory, "PlexStates");
			Directory.CreateDirectory(stateFolder);
			return Path.Combine(stateFolder, brainId + ".json");
		}
	}
}
