/*
 * Serves language dictionaries from a Dictionaries folder under the configured base data
 * directory. Each language is a pair of .aff and .dic files, which is bundled into a .zip of the
 * same name when needed. The manifest comes from scanning for .aff files that have a matching
 * .dic. Each entry records the zip's size and lowercase MD5 hash, and the result sits in a static
 * cache shared by every instance. Building the manifest starts a background pass that creates or
 * refreshes every zip and clears the cache if anything changed. Downloads refresh one zip first,
 * then return its bytes in a memory stream.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;

namespace WelreLio.Cloud.Core;

public sealed class FileSystemDictionaryProvider : IDictionaryProvider
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Cloud.Core.FileSystemDictionaryProvider");

    private readonly CloudConfiguration cloudConfiguration;

    // Cache for the dictionary manifest to avoid repeated file system scans
    private static List<DictionaryInfo>? _cachedDictionaryManifest = null;
    /// <summary>
    /// Guards both the double-checked load and the background invalidation of the cache; being
    /// static, one lock serves every instance just as the cache does.
    /// </summary>
    private static readonly object _dictionaryManifestLock = new object();

    #region Constructors

    /// <inheritdoc />
    public FileSystemDictionaryProvider(CloudConfiguration cloudConfiguration)
    {
        logger.Info(LogMessage.Create("FileSystemDictionaryProvider constructor called"));
        this.cloudConfiguration = cloudConfiguration;
    }

    #endregion

    #region Public Methods

    /// <inheritdoc />
    public Task<GenericResponse<List<DictionaryInfo>>> GetDictionariesManifestAsync()
    {
        try
        {
            // Use cached version if available, otherwise load from disk
            if (_cachedDictionaryManifest == null)
            {
                // Double-checked locking: the outer null test skips the lock once the manifest is
                // loaded, and the inner test stops two threads that both saw null from each
                // scanning the disk.
                lock (_dictionaryManifestLock)
                {
                    if (_cachedDictionaryManifest == null)
                    {
                        // If the scan throws, the assignment never happens and the field stays
                        // null, so the next call retries; the catch below turns the exception into
                        // an error response.
                        _cachedDictionaryManifest = LoadDictionaryManifestFromDisk();
                    }
                }
            }

            // Once loaded, the cached list is passed to every response until the background pass
            // sets the field back to null.
            return Task.FromResult(GenericResponse<List<DictionaryInfo>>.CreateSuccess(_cachedDictionaryManifest));
        }
        catch (Exception e)
        {
            logger.Error(LogMessage.Create($"Error loading dictionaries manifest: {e}"));
            return Task.FromResult(Response<GenericResponse<List<DictionaryInfo>>>.CreateError("Error loading dictionaries manifest: " + e.Message));
        }
    }

    /// <inheritdoc />
    public async Task<BlobReadResponse> DownloadDictionaryAsync(string languageCode)
    {
        try
        {
            var dictionariesPath = Path.Combine(cloudConfiguration.BaseDataDirectory, "Dictionaries");
            // Maps the API language code to the file base name shared by the .aff, .dic and .zip
            // files in the folder.
            var fileLanguageCode = ConvertLanguageCodeToFileFormat(languageCode);
            
            // Ensure the zip file exists before trying to download
            EnsureDictionaryZipExists(dictionariesPath, fileLanguageCode);
            
            // Get the dictionary zip file
            var zipFilePath = Path.Combine(dictionariesPath, fileLanguageCode + ".zip");

            // The ensure step's true or false result is ignored; this existence check covers both
            // a failed zip build and a language that has no source files and never had a zip.
            if (!File.Exists(zipFilePath))
            {
                logger.Error(LogMessage.Create($"Dictionary file not found: {zipFilePath}"));
                return Response<BlobReadResponse>.CreateError($"Dictionary not found for language: {languageCode}");
            }

            // The whole zip is read into memory, so the returned stream holds no file handle and a
            // later rebuild of the zip cannot disturb it.
            var localBytes = await File.ReadAllBytesAsync(zipFilePath);
            var memoryStream = new MemoryStream(localBytes);
            memoryStream.Position = 0;
            
            // Get file info for metadata
            var fileInfo = new FileInfo(zipFilePath);

            // The zip's UTC write time goes with the stream, and it moves forward whenever the zip
            // is rebuilt from newer sources.
            return BlobReadResponse.CreateSuccess(memoryStream, fileInfo.LastWriteTimeUtc);
        }
        catch (Exception e)
        {
            logger.Error(LogMessage.Create($"Error downloading dictionary '{languageCode}': {e}"));
            return Response<BlobReadResponse>.CreateError("Error downloading dictionary: " + e.Message);
        }
    }

    #endregion

    #region Private Helpers

    private static string ConvertLanguageCodeToFileFormat(string languageCode)
    {
        return DictionaryLanguageCodeParser.ConvertToFileFormat(languageCode);
    }

    private static string ConvertLanguageCodeFromFileFormat(string fileLanguageCode)
    {
        return DictionaryLanguageCodeParser.ConvertToApiFormat(fileLanguageCode);
    }

    /// <summary>
    /// Streams the file through MD5 and formats the 16-byte digest as 32 lowercase hex characters.
    /// BitConverter yields text like "AB-01-…", the dashes are stripped and the case lowered, so
    /// digest bytes 0xAB 0x01 start the result with "ab01".
    /// </summary>
    private static string CalculateMd5Hash(string filePath)
    {
        using (var md5 = MD5.Create())
        {
            using (var stream = File.OpenRead(filePath))
            {
                var hash = md5.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }

    /// <summary>
    /// Builds one manifest entry. When the zip is missing or its metadata cannot be read, FileSize
    /// stays 0 and Md5Hash stays empty, which is what a scan reports for a dictionary the
    /// background pass has not zipped yet.
    /// </summary>
    private static DictionaryInfo CreateDictionaryInfo(string dictionariesPath, string fileLanguageCode)
    {
        // Convert language code back to API format (e.g., "en-us" -> "en_US")
        var apiLanguageCode = ConvertLanguageCodeFromFileFormat(fileLanguageCode);
        var displayName = Localization.GetLanguageDisplayName(apiLanguageCode);

        // Get zip file metadata for size and hash
        var zipFilePath = Path.Combine(dictionariesPath, fileLanguageCode + ".zip");
        long fileSize = 0;
        string md5Hash = string.Empty;

        if (File.Exists(zipFilePath))
        {
            try
            {
                var zipFileInfo = new FileInfo(zipFilePath);
                fileSize = zipFileInfo.Length;
                // Reads the entire zip to hash it, once per dictionary on every manifest build.
                md5Hash = CalculateMd5Hash(zipFilePath);
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Error reading zip file metadata for {fileLanguageCode}: {ex.Message}"));
                // Continue with default values (0 for size, empty string for hash)
            }
        }

        return new DictionaryInfo
        {
            LanguageCode = apiLanguageCode,
            DisplayName = displayName,
            FileSize = fileSize,
            Md5Hash = md5Hash
        };
    }

    /// <summary>
    /// Returns true when a zip is present afterwards. If both sources exist, the zip is rebuilt
    /// when it is missing or when either source's UTC write time is later than the zip's. If either
    /// source is absent, any existing zip is left as it is and only its presence is reported.
    /// </summary>
    private bool EnsureDictionaryZipExists(string dictionariesPath, string fileLanguageCode)
    {
        var affFilePath = Path.Combine(dictionariesPath, fileLanguageCode + ".aff");
        var dicFilePath = Path.Combine(dictionariesPath, fileLanguageCode + ".dic");
        var zipFilePath = Path.Combine(dictionariesPath, fileLanguageCode + ".zip");

        // Ensure both .aff and .dic files exist
        if (!File.Exists(affFilePath) || !File.Exists(dicFilePath))
        {
            return File.Exists(zipFilePath); // Return true if zip exists even without source files
        }

        // Check if zip needs to be created or updated
        bool needsUpdate = false;

        if (!File.Exists(zipFilePath))
        {
            needsUpdate = true;
            logger.Info(LogMessage.Create($"Zip file does not exist for {fileLanguageCode}, will create it"));
        }
        else
        {
            // Check if source files are newer than the zip file
            var zipFileTime = File.GetLastWriteTimeUtc(zipFilePath);
            var affFileTime = File.GetLastWriteTimeUtc(affFilePath);
            var dicFileTime = File.GetLastWriteTimeUtc(dicFilePath);

            // Example: a .dic written five minutes after the zip makes dicFileTime later, so the
            // zip is rebuilt; equal times count as up to date.
            if (affFileTime > zipFileTime || dicFileTime > zipFileTime)
            {
                needsUpdate = true;
                logger.Info(LogMessage.Create($"Zip file is out of date for {fileLanguageCode}, will recreate it"));
            }
        }

        if (!needsUpdate)
        {
            return true; // Zip file exists and is up to date
        }

        // Create or update the zip file
        try
        {
            // The archive is written under a .tmp name and moved into place only after it is
            // complete, so an exception while writing leaves any previous .zip where it was.
            var tempZipPath = zipFilePath + ".tmp";
            
            using (var fileStream = File.Create(tempZipPath))
            {
                using (var zipOutputStream = new ZipOutputStream(fileStream))
                {
                    zipOutputStream.SetLevel(9); // Best compression
                    
                    // Add .aff file
                    var affEntry = new ZipEntry(Path.GetFileName(affFilePath));
                    // Entries carry the source files' own modification times.
                    affEntry.DateTime = File.GetLastWriteTime(affFilePath);
                    zipOutputStream.PutNextEntry(affEntry);
                    
                    using (var affStream = File.OpenRead(affFilePath))
                    {
                        affStream.CopyTo(zipOutputStream);
                    }
                    // CloseEntry ends this entry's compressed data before the next PutNextEntry
                    // starts the .dic entry.
                    zipOutputStream.CloseEntry();
                    
                    // Add .dic file
                    var dicEntry = new ZipEntry(Path.GetFileName(dicFilePath));
                    dicEntry.DateTime = File.GetLastWriteTime(dicFilePath);
                    zipOutputStream.PutNextEntry(dicEntry);
                    
                    using (var dicStream = File.OpenRead(dicFilePath))
                    {
                        dicStream.CopyTo(zipOutputStream);
                    }
                    zipOutputStream.CloseEntry();
                    // Finish writes the archive's closing directory while the file stream is still
                    // open.
                    zipOutputStream.Finish();
                }
            }
            
            // Replace the old zip file with the new one
            if (File.Exists(zipFilePath))
            {
                // File.Move without overwrite throws if the target exists, so the old zip is
                // deleted first; between these two steps no .zip exists at that path.
                File.Delete(zipFilePath);
            }
            File.Move(tempZipPath, zipFilePath);
            
            logger.Info(LogMessage.Create($"Successfully created/updated zip file for {fileLanguageCode}"));
            return true;
        }
        catch (Exception e)
        {
            // Any I/O failure is logged and reported as false rather than thrown.
            logger.Error(LogMessage.Create($"Error creating zip file for {fileLanguageCode}: {e}"));
            return false;
        }
    }

    /// <summary>
    /// Calls EnsureDictionaryZipExists for every .aff in the folder and classifies each success by
    /// the zip's write time before and after the call. A zip absent before counts as created, a
    /// later write time counts as updated, and anything else counts as skipped; calls that return
    /// false are counted nowhere.
    /// </summary>
    private void EnsureAllDictionaryZipsInBackground(string dictionariesPath)
    {
        try
        {
            logger.Info(LogMessage.Create("Starting background task to create/update dictionary zip files"));
            
            if (!Directory.Exists(dictionariesPath))
            {
                logger.Warn(LogMessage.Create($"Dictionaries path does not exist, skipping zip creation: {dictionariesPath}"));
                return;
            }

            // Get all .aff files to identify potential dictionaries
            var affFiles = Directory.GetFiles(dictionariesPath, "*.aff");
            int createdCount = 0;
            int updatedCount = 0;
            int skippedCount = 0;

            foreach (var affFile in affFiles)
            {
                var fileLanguageCode = Path.GetFileNameWithoutExtension(affFile);
                var zipFilePath = Path.Combine(dictionariesPath, fileLanguageCode + ".zip");
                var zipExisted = File.Exists(zipFilePath);
                var zipFileTimeBefore = zipExisted ? File.GetLastWriteTimeUtc(zipFilePath) : (DateTime?)null;
                
                var result = EnsureDictionaryZipExists(dictionariesPath, fileLanguageCode);
                
                if (result)
                {
                    // Example: an .aff with no .dic but an old zip returns true with an unchanged
                    // time, so it counts as skipped; a rebuilt zip has a newer time and counts as
                    // updated.
                    if (!zipExisted)
                    {
                        createdCount++;
                    }
                    else if (zipFileTimeBefore.HasValue && File.GetLastWriteTimeUtc(zipFilePath) > zipFileTimeBefore.Value)
                    {
                        updatedCount++;
                    }
                    else
                    {
                        skippedCount++;
                    }
                }
            }
            
            logger.Info(LogMessage.Create($"Background dictionary zip task completed: {createdCount} created, {updatedCount} updated, {skippedCount} skipped"));
            
            // Invalidate cache so it gets refreshed on next request
            if (createdCount > 0 || updatedCount > 0)
            {
                // Clearing the cache makes the next manifest request rescan with the new sizes and
                // hashes, which starts another pass. That pass finds every zip current, counts
                // them as skipped and leaves the cache alone, so the cycle stops.
                lock (_dictionaryManifestLock)
                {
                    _cachedDictionaryManifest = null;
                    logger.Info(LogMessage.Create("Invalidated dictionary manifest cache after zip creation/updates"));
                }
            }
        }
        catch (Exception e)
        {
            // This runs on a thread-pool task that nobody awaits, so errors are only logged.
            logger.Error(LogMessage.Create($"Error in background dictionary zip task: {e}"));
        }
    }

    /// <summary>
    /// A missing folder yields an empty list rather than an error, and that empty list is cached
    /// like any other result.
    /// </summary>
    private List<DictionaryInfo> LoadDictionaryManifestFromDisk()
    {
        // Build the dictionaries directory path
        var dictionariesPath = Path.Combine(cloudConfiguration.BaseDataDirectory, "Dictionaries");

        if (!Directory.Exists(dictionariesPath))
        {
            logger.Error(LogMessage.Create($"Dictionaries directory not found at: {dictionariesPath}"));
            return new List<DictionaryInfo>();
        }

        var dictionaries = new List<DictionaryInfo>();

        // Fire-and-forget background task to ensure all zip files are created/updated
        // This is non-blocking so it doesn't delay app startup
        Task.Run(() => EnsureAllDictionaryZipsInBackground(dictionariesPath));

        // Find all .aff files as the source of dictionaries
        var affFiles = Directory.GetFiles(dictionariesPath, "*.aff");

        // This scan runs alongside the background pass, so dictionaries whose zips are still being
        // built may show size 0 and no hash until the cache is cleared and rebuilt.
        foreach (var affFile in affFiles)
        {
            try
            {
                var fileLanguageCode = Path.GetFileNameWithoutExtension(affFile);

                // Check if corresponding .dic file exists
                var dicFile = Path.Combine(dictionariesPath, fileLanguageCode + ".dic");
                // An .aff without a .dic is left out, matching the background pass, which builds
                // no zip for it.
                if (!File.Exists(dicFile))
                {
                    logger.Warn(LogMessage.Create($"Dictionary missing .dic file for {fileLanguageCode}, skipping"));
                    continue;
                }

                dictionaries.Add(CreateDictionaryInfo(dictionariesPath, fileLanguageCode));
            }
            catch (Exception e)
            {
                // A failure on one dictionary drops only that entry; the loop goes on with the
                // rest.
                logger.Error(LogMessage.Create($"Error processing dictionary file '{affFile}': {e}"));
                continue;
            }
        }

        logger.Info(LogMessage.Create($"Loaded {dictionaries.Count} dictionaries from {dictionariesPath}"));
        return dictionaries;
    }

    #endregion
}
