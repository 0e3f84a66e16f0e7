/*
 * Computes on-disk locations for sync working folders, temp files, per-brain trash, localization
 * and dictionary files, and the stored client id. Each path is derived from the CoreConfiguration
 * directories. Some resolvers create their folder on every call, while the trash and localization
 * ones only build a string. The client id is loaded once and cached per instance.
 */
using WelreLio.Sys;
using WelreLio.Sys.Logging;
#pragma warning disable CS1998
namespace WelreLio.Core.FileSystem
{
    public class CoreFilePathResolver
    {
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.FileSystem.CoreFilePathResolver");

        public const string LOGS_DIRECTORY_NAME = "Logs";
        public const string SMART_CACHE_DIRECTORY_NAME = "SmartCache";
        /// <summary>
        /// Legacy cache directory name.
        /// </summary>
        public const string LEGACY_SMART_CACHE_DIRECTORY_NAME = "Cache";

        
        private readonly BackendPlatformInfo _backendPlatformInfo;
        /// <summary>
        /// Guid.Empty means the id has not been loaded yet.
        /// </summary>
        private Guid _clientId = Guid.Empty;
        private readonly CoreConfiguration coreConfiguration;

        public CoreFilePathResolver(BackendPlatformInfo backendPlatformInfo, CoreConfiguration coreConfiguration)
        {
            _backendPlatformInfo = backendPlatformInfo;
            this.coreConfiguration = coreConfiguration;
        }

        /// <summary>
        /// Each sync gets it's own directory for all necessary files.
        /// </summary>
        public string GetSyncDir(Guid syncId)
        {
            // A Guid's 16 bytes encode to 24 Base64 characters ending in "==", so keeping the
            // first 22 drops that padding.
            var fileName = Convert.ToBase64String(syncId.ToByteArray())[..22];
            if (_backendPlatformInfo.OsType == Model.OsType.Windows &&
                (_backendPlatformInfo.EnvironmentType == Model.EnvironmentType.LegacyClient ||
                 _backendPlatformInfo.EnvironmentType == Model.EnvironmentType.DekuClient))
            {
                // On Windows legacy and Deku clients, the name is cut to its first 5 characters.
                fileName = fileName[..5];
            }

            // Going through ResolveWorkingRoot creates the working directory if needed, but the
            // sync folder itself is not created.
            return Path.Combine(ResolveWorkingRoot(), fileName);
        }

        public string GetTempFilePath()
        {
            // Format "N" gives 32 hex digits without hyphens, so each call names a new file; the
            // file is not created.
            return Path.Combine(ResolveTempRoot(), Guid.NewGuid().ToString("N"));
        }

        public string GetTempNotesDir()
        {
            return Path.Combine(ResolveTempRoot(), "Notes");
        }

        public string GetTempTextExtractionDir()
        {
            return Path.Combine(ResolveTempRoot(), "TextExtraction");
        }

        /// <summary>
        /// ...\[Temp]
        /// </summary>
        public string ResolveTempRoot()
        {
            var tempDirectory = Path.Combine(coreConfiguration.ApplicationDataDirectory, "Temp");
            // Creating the folder on each call gives temp-based paths an existing Temp parent.
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(tempDirectory);
            return tempDirectory;
        }

        /// <summary>
        /// ...\[Brain9-Server or Working]
        /// </summary>
        public string ResolveWorkingRoot()
        {
            var workingDirectory = coreConfiguration.WorkingDirectory;
            Directory.CreateDirectory(workingDirectory);
            return workingDirectory;
        }

        private string ResolveClientIdFile()
        {
            // Non-Deku backends only trigger a warning; the path is the same either way.
            if (!_backendPlatformInfo.IsDeku)
            {
                logger.Warn(LogMessage.Create("Not Deku: This should only happen when connecting from localhost"));
            }

            return Path.Combine(ResolveWorkingRoot(), "ClientId.txt");
        }

        public Guid GetClientIdFromDisk()
        {
            // Later calls return the cached id without touching the file.
            if (_clientId != Guid.Empty)
            {
                return _clientId;
            }

            var clientIdFilePath = ResolveClientIdFile();
            _clientId = FileUtility.GetOrCreateGuidFromFile(clientIdFilePath);


            return _clientId;
        }

        public string ResolveTempFilePath(string fileName)
        {
            return Path.Combine(ResolveTempRoot(), fileName);
        }

        public string ResolveTempFilePath(string directory, string fileName)
        {
            // A null or empty directory falls back to a file directly in the temp root.
            if (string.IsNullOrEmpty(directory))
            {
                return ResolveTempFilePath(fileName);
            }

            var tempDirectory = Path.Combine(ResolveTempRoot(), directory);
            // The subfolder is created here, unlike in the one-argument overload.
            Directory.CreateDirectory(tempDirectory);
            return Path.Combine(tempDirectory, fileName);
        }

        public string ResolveLocalizationFilePath(string fileName)
        {
            return Path.Combine(coreConfiguration.LocalizationDataDirectory, "Localization", fileName);
        }

        public string ResolveBrainTrashDirectory(Guid brainId)
        {
            return Path.Combine(ResolveTrashRoot(), brainId.ToString());
        }

        public string ResolveTrashRoot()
        {
            // The trash root and brain folders are not created here.
            return Path.Combine(coreConfiguration.ApplicationDataDirectory, "Trash");
        }

        /// <summary>
        /// Tries to resolve possible trash location of given attachment. Trash is separated by brain, and files must have different
        /// name then in the location which has caused mess in previous version.
        /// </summary>
        /// <param name="attachment">Attachment from which to get BrainId and name parts</param>
        /// <param name="trashFileId">AttachmentId (usually) so we can differentiate items with same filename</param>
        /// <returns>Full path to trash location.</returns>
        public string ResolveAttachmentTrashPath(Model.Attachment attachment, Guid trashFileId)
        {
            string filename;
            if (attachment.Type == Model.AttachmentType.InternalDirectory ||
                attachment.Type == Model.AttachmentType.SubDirectory)
            {
                // Directories keep their Name with the id appended, for example Docs becomes Docs_
                // followed by 32 hex digits.
                filename = $"{attachment.Name}_{trashFileId:n}";
            }
            else
            {
                // Files are named from Location with the id inserted before the extension, for
                // example report.pdf becomes report_<32 hex digits>.pdf.
                filename =
                    $"{Path.GetFileNameWithoutExtension(attachment.Location)}_{trashFileId:n}{Path.GetExtension(attachment.Location)}";
            }

            return Path.Combine(
                ResolveBrainTrashDirectory(attachment.BrainId),
                filename);
        }

        public string ResolveAttachmentTrashPath(Guid brainId, Guid attachmentId, string filename)
        {
            // Produces the same name_id.ext pattern as the attachment overload, taking the name
            // from filename.
            var itemName = Path.GetFileNameWithoutExtension(filename);
            var itemExtension = Path.GetExtension(filename);
            return Path.Combine(
                ResolveTrashRoot(),
                brainId.ToString(),
                $"{itemName}_{attachmentId:n}{itemExtension}"
            );
        }

        /// <summary>
        /// ...\[Deku]\[Dictionaries]
        /// </summary>
        public string ResolveDictionariesDirectory()
        {
            var dictionaryDirectory = Path.Combine(coreConfiguration.ApplicationDataDirectory, "Dictionaries");
            Directory.CreateDirectory(dictionaryDirectory);
            return dictionaryDirectory;
        }
    }
}
