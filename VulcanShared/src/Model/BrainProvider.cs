using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using System.Reflection;
using WelreLio.Client;
using System.Text;
using WelreLio.Core.OffscreenStage;
using WelreLio.Cloud.Core;
using WelreLio.Sys.Logging;
using WelreLio.Sys;
using VulcanShared.Control;

namespace VulcanShared.Model;

/// <summary>
/// Shared brain access for all platforms. Subclasses supply brain lookup, caching, sharing and
/// creation, while this class opens contexts and connections, serves thumbnails and attachments,
/// and runs imports and backups.
/// </summary>
public abstract class BrainProvider
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Model.BrainProvider");
    protected readonly IDependencyResolver _dependencyResolver;
    protected readonly IBrainDataConnectionManager _brainDataConnectionManager;
    protected readonly IUserManager _userManager;
    private readonly BrainThumbnailGenerator _brainThumbnailGenerator;
    private readonly IAllowProProvider _allowProProvider;
    private readonly ICoreBlobStore _coreBlobStore;
    protected readonly IBrainFilePathResolverFactory _brainFilePathResolverFactory;
    private readonly VulcanConfiguration _vulcanConfiguration;

    protected readonly IClientLogic _clientLogic;

    /// <summary>
    /// Invoked when a locked brain directory is detected during context creation.
    /// The ViewModel layer subscribes to surface a message through the UI notifier.
    /// </summary>
    public static event Action<string, string>? OnLockedBrainDirectoryDetected;

    public BrainProvider(
        IDependencyResolver dependencyResolver,
        IBrainDataConnectionManager brainDataConnectionManager,
        IUserManager userManager,
        BrainThumbnailGenerator brainThumbnailGenerator,
        IAllowProProvider allowProProvider,
        ICoreBlobStore coreBlobStore,
        IBrainFilePathResolverFactory brainFilePathResolverFactory,
        VulcanConfiguration vulcanConfiguration,
        IClientLogic clientLogic)
    {
        _dependencyResolver = dependencyResolver;
        _brainDataConnectionManager = brainDataConnectionManager;
        _userManager = userManager;
        _brainThumbnailGenerator = brainThumbnailGenerator;
        _allowProProvider = allowProProvider;
        _coreBlobStore = coreBlobStore;
        _brainFilePathResolverFactory = brainFilePathResolverFactory;
        _vulcanConfiguration = vulcanConfiguration;

        _clientLogic = clientLogic;
    }

    public abstract string OperatingSystemName { get; }
    public abstract Task ClearBrainsCacheAsync(Guid userId, bool localOnly, bool remoteOnly);
    public abstract Task PopulateCacheWithRemoteBrainsAsync(Guid userId);
    public abstract Task<ExtendedBrainInfo?> TryGetBrainAsync(Guid userId, Guid brainId, AccessType? accessTypeOverride = null);
    public abstract Task<List<ExtendedBrainInfo>> TryGetBrainsAsync(Guid userId, bool filterRemoteBrains);
    public abstract Task<bool> HasWritableBrainAsync(Guid userId);
    public abstract Task<GenericResponse<string>> GetShortWebLinkAsync(Guid userId, Guid brainId, Guid? targetId, ShortUrlEntityType targetType);
    public abstract Task<BrainInfo?> TryGetBrainInfoAsync(AccessContext accessContext, bool includeUnavailableBrains = false);
    public abstract Task<List<BrainAccessor>> GetBrainAccessorsAsync(Guid brainId, Guid userIdToFindOrganizationFrom, bool returnTeamMembers);
    public abstract Task<GenericResponse<bool>> UpdateBrainAccessAsync(Guid brainId, Guid userId, BrainVisibility brainVisibility, List<BrainAccessor> brainAccessors, bool sendUserEmail = true);
    public abstract Task<Guid> CreateBrainAsync(string brainName, Guid userId);
    public abstract Task<BasicResponse> DeleteLocalBrainAsync(Guid brainId, Guid userId);
    public abstract Task<BasicResponse> DeleteRemoteBrainAsync(Guid brainId, Guid userId);
    public abstract Task<bool> CanBrainBeCreatedByUserAsync(Guid userId, Guid brainId);
    /// <summary>
    /// Null means the provider has no summaries, which is different from an empty list.
    /// </summary>
    public virtual Task<List<BrainSummary>?> GetBrainSummariesAsync(Guid userId)
    {
        return Task.FromResult<List<BrainSummary>?>(null);
    }

    /// <summary>
    /// Streams extended brain info lazily. Implementations may override this to yield data as it
    /// becomes available, so callers (e.g. the ViewModel's AddExtendedBrainAsync loop) can add
    /// entries to the UI before the entire fetch completes. The default implementation wraps
    /// the existing <see cref="TryGetBrainsAsync"/> bulk list.
    /// </summary>
    public virtual async IAsyncEnumerable<ExtendedBrainInfo> TryGetBrainsStreamingAsync(Guid userId, bool filterRemoteBrains)
    {
        // The whole list is fetched before the first item is yielded, so the default gives no
        // earlier results than TryGetBrainsAsync.
        var brains = await TryGetBrainsAsync(userId, filterRemoteBrains);
        foreach (var brain in brains)
        {
            yield return brain;
        }
    }

    /// <summary>
    /// Stage-1 variant of <see cref="TryGetBrainsStreamingAsync"/>: stream only entries the
    /// provider can already resolve from cache, in the order specified by
    /// <paramref name="orderedBrainIds"/>. Brains that aren't cache-resolvable are silently
    /// skipped rather than making a network round-trip. Mobile overrides this to skip the
    /// /brain/getMyBrains call entirely. Default falls back to
    /// <see cref="TryGetBrainsStreamingAsync"/>.
    /// </summary>
    public virtual IAsyncEnumerable<ExtendedBrainInfo> TryGetBrainsStreamingAsync(
        Guid userId,
        bool filterRemoteBrains,
        IReadOnlyList<Guid> orderedBrainIds)
    {
        // The default ignores orderedBrainIds. Results keep the bulk order and may include brains
        // that a cache-only override would skip.
        return TryGetBrainsStreamingAsync(userId, filterRemoteBrains);
    }

    /// <summary>
    /// Gets a brain context that can be used to access welrelio's data with a writable data connection.
    /// </summary>
    public async Task<BrainContext?> TryGetBrainContextAsync(Guid clientId, Guid userId, Guid brainId, AccessType? accessTypeOverride = null)
    {
        // When welrelio cannot be found, null is returned before any lock check or context
        // resolution.
        var brain = await TryGetBrainAsync(userId, brainId, accessTypeOverride);
        if (brain != null)
        {
            // Proactively check if welrelio directory is locked by another process
            // before attempting to create the context and open data connections
            await CheckAndHandleLockedBrainDirectoryAsync(userId, brainId, brain.Name);

            var brainContext = _dependencyResolver.Resolve<BrainContext>();
            await brainContext.InitAsync(clientId, brain, _vulcanConfiguration.PastedNotesImagesDirectory, false);

            return brainContext;
        }

        return null;
    }

    /// <summary>
    /// Checks if welrelio directory is locked by another process and attempts to recover.
    /// This is a pre-flight check before opening data connections to provide early feedback
    /// and prevent errors when the NFS directory is stale from a previous instance's sleep.
    /// </summary>
    private async Task CheckAndHandleLockedBrainDirectoryAsync(Guid userId, Guid brainId, string brainName)
    {
        // The lock check only runs on macOS and Mac Catalyst. Elsewhere context creation goes
        // straight on.
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsMacCatalyst())
        {
            return;
        }

        try
        {
            var accessContext = await _clientLogic.GetAccessContextAsync(userId, brainId);
            var brainDataDirectory = _brainFilePathResolverFactory.ResolveBrainDirectory(accessContext);

            if (DirectoryLockChecker.IsDirectoryLocked(brainDataDirectory))
            {
                if (DirectoryLockChecker.TryUnlockDirectory(brainDataDirectory))
                {
                    logger.Info(LogMessage.Create($"Successfully unlocked brain directory: {brainDataDirectory}"));
                }
                else
                {
                    logger.Warn(LogMessage.Create($"Brain directory is locked and could not be unlocked: {brainDataDirectory}"));
                    // The event is raised only when unlocking fails, and it is static, so
                    // subscribers hear about every provider instance. Context creation still
                    // continues afterwards.
                    OnLockedBrainDirectoryDetected?.Invoke(brainName, brainDataDirectory);
                }
            }
        }
        catch (Exception ex)
        {
            // If we can't resolve the directory, let the normal error handling proceed
            logger.Warn(LogMessage.Create($"Error checking brain directory lock status: {ex.Message}"));
        }
    }

    /// <summary>
    /// Provides a brain context without the overhead of user data
    /// that you can pass to the BrainDataConnection for deep backend operations.
    /// </summary>
    public async Task<BrainContext?> TryGetBrainContextForBackendUseAsync(Guid userId, Guid brainId)
    {
        var brain = await TryGetBrainAsync(userId, brainId);
        if (brain == null)
        {
            return null;
        }

        // Init failures are logged and turned into null here. In TryGetBrainContextAsync, an
        // exception from InitAsync reaches the caller instead.
        try
        {
            var brainContext = _dependencyResolver.Resolve<BrainContext>();
            await brainContext.InitForBackendUseAsync(brain, _vulcanConfiguration.PastedNotesImagesDirectory);

            return brainContext;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to init backend BrainContext for brain {brainId}: {ex.Message}"));
            return null;
        }
    }

    public async Task<Thought?> GetSubstituteHomeThoughtAsync(Guid userId, Guid brainId)
    {
        AccessContext accessContext;

        // Any failure to build the access context is reported as null, the same as having no
        // substitute home thought.
        try
        {
            accessContext = await _clientLogic.GetAccessContextAsync(userId, brainId);
        }
        catch
        {
            return null;
        }

        var coreConnection = _brainDataConnectionManager.GetConnection(accessContext, nameof(GetSubstituteHomeThoughtAsync));
        try
        {
            return await coreConnection.GetSubstituteHomeThoughtAsync();
        }
        finally
        {
            // The connection from the manager is always disposed, including when the query throws.
            if (coreConnection != null)
                await coreConnection.DisposeAsync();
        }
    }

    public async Task<BrainInfo?> TryGetBrainInfoForSystemUseAsync(Guid brainId, bool includeUnavailableBrains = false)
    {
        // No user is involved: the key is fetched for Guid.Empty and the context is built as a
        // writer with an empty group list.
        var brainAccessKey = await _clientLogic.GetBrainKeyAsync(Guid.Empty, brainId);
        var accessContext = _clientLogic.CreateAccessContext(Guid.Empty, brainId, brainAccessKey, AccessType.Writer, new List<Guid>());
        return await TryGetBrainInfoAsync(accessContext, includeUnavailableBrains);
    }

    public async Task<BrainInfo?> TryGetBrainInfoAsync(Guid userId, Guid brainId, bool includeUnavailableBrains = false)

    {
        AccessContext accessContext;
        try
        {
            accessContext = await _clientLogic.GetAccessContextAsync(userId, brainId);
        }
        catch
        {
            return null;
        }
        return await TryGetBrainInfoAsync(accessContext, includeUnavailableBrains);
    }

    /// <summary>
    /// Gets the date and time of the most recent sync point for the specified brain.
    /// </summary>
    /// <param name="brainId">The unique identifier of welrelio to retrieve the most recent sync date and time for.</param>
    /// <returns>A <see cref="Task{DateTime}"/> containing the most recent sync DateTime if available; otherwise, null.</returns>
    public async Task<DateTime?> GetMostRecentSyncDateTimeAsync(Guid brainId)
    {
        // The access context is built for Guid.Empty rather than for a specific user.
        var accessContext = await _clientLogic.GetAccessContextAsync(Guid.Empty, brainId);
        // await using disposes the connection on every path out of the method, including both null
        // returns.
        await using var connection = _brainDataConnectionManager.GetConnection(accessContext, nameof(GetMostRecentSyncDateTimeAsync));
        try
        {
            // Only one id is requested, and the first one returned is taken as the most recent
            // sync point.
            var pointIds = await connection.GetSyncPointIdsAsync(0, 1);
            if (pointIds.Count > 0)
            {
                var point = await connection.GetAsync<SyncPoint>(pointIds[0]);
                return point.SyncPointDateTime;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<BlobReadResponse> GetBrainThumbnailAsync(Guid userId, Guid brainId)
    {
        var accessContext = await _clientLogic.GetAccessContextAsync(userId, brainId);
        var modificationDateResponse = _coreBlobStore.GetBrainThumbnailModificationDate(brainId, true);
        // TimeSpan.Days counts whole days only, so a thumbnail aged 7 days 23 hours gives 7 and is
        // kept. It is regenerated once it reaches 8 days, or when no modification date can be
        // read.
        if (modificationDateResponse.Failed || (DateTime.UtcNow - modificationDateResponse.Item).Days > BrainIconManager.MAX_DAYS_TO_CACHE_BRAIN_THUMBNAIL)
        {
            // A blob doesn't exist or needs to be regenerated.
            await using var ms = new MemoryStream();
            await _brainThumbnailGenerator.GenerateBrainThumbnailAsync(accessContext, ms, true);
            // The generator leaves the stream positioned at its end. Rewinding is needed,
            // otherwise the blob store would read nothing and store an empty thumbnail.
            ms.Position = 0;
            await _coreBlobStore.WriteBrainThumbnailAsync(brainId, ms, true);
        }

        // The thumbnail is always read back from the blob store, so a freshly generated one is
        // returned the same way as a cached one.
        var blobResponse = await _coreBlobStore.ReadBrainThumbnailAsync(brainId, true);
        return blobResponse;
    }

    public async Task<Attachment?> GetIconAttachmentForImageRequestAsync(Guid userId, Guid brainId, Guid thoughtId, AccessType? accessTypeOverride = null)
    {
        var coreConnection = _brainDataConnectionManager;
        var accessContext = await _clientLogic.GetAccessContextAsync(userId, brainId, accessType: accessTypeOverride);
        var connection = coreConnection.GetConnection(accessContext, nameof(GetIconAttachmentForImageRequestAsync));
        try
        {
            var attachment = await connection.GetIconAttachmentAsync(thoughtId);
            return attachment;
        }
        finally
        {
            if (connection != null)
                await connection.DisposeAsync();
        }
    }

    public async Task<Attachment?> GetAttachmentForImageRequestAsync(Guid userId, Guid brainId, Guid attachmentId)
    {
        var coreConnection = _brainDataConnectionManager;
        var accessContext = await _clientLogic.GetAccessContextAsync(userId, brainId);
        var connection = coreConnection.GetConnection(accessContext, nameof(GetAttachmentForImageRequestAsync));
        try
        {
            var attachment = await connection.GetAttachmentAsync(attachmentId);
            return attachment;
        }
        finally
        {
            if (connection != null)
                await connection.DisposeAsync();
        }
    }

    public async Task<Attachment?> GetAttachmentForImageRequestAsync(Guid userId, Guid brainId, Guid sourceId, string location)
    {
        var coreConnection = _brainDataConnectionManager;
        var accessContext = await _clientLogic.GetAccessContextAsync(userId, brainId);
        var connection = coreConnection.GetConnection(accessContext, nameof(GetAttachmentForImageRequestAsync));
        try
        {
            var attachment = await connection.GetAttachmentAsync(sourceId, location);
            return attachment;
        }
        finally
        {
            if (connection != null)
                await connection.DisposeAsync();
        }
    }

    public async Task<Attachment?> GetAttachmentForHtmlNoteImageRequestAsync(Guid userId, Guid brainId, string location)
    {
        var coreConnection = _brainDataConnectionManager;
        var accessContext = await _clientLogic.GetAccessContextAsync(userId, brainId);
        var connection = coreConnection.GetConnection(accessContext, nameof(GetAttachmentForHtmlNoteImageRequestAsync));
        try
        {
            var attachments = await connection.GetAttachmentsAsync(AttachmentType.NotesAsset, location);

            // This should never return multiple items because each is a unique file. But just to make sure we handle it we only return an attachment if there's 1.
            if (attachments.Count == 1)
            {
                return attachments[0];
            }

            return null;
        }
        finally
        {
            if (connection != null)
                await connection.DisposeAsync();
        }
    }

    /// <summary>
    /// The export is delegated to a resolved UserImportExport. The access context decides which
    /// brain is written to destinationFile.
    /// </summary>
    public async Task BackupToBrainArchiveAsync(AccessContext accessContext, string destinationFile, bool enableToAnyUser, Notification notification)
    {
        var exporter = _dependencyResolver.Resolve<UserImportExport>();
        await exporter.ExportBrainArchiveAsync(accessContext, destinationFile, enableToAnyUser, notification, null);
    }

    /// <summary>
    /// Verifies an archive. The method opens an archive file, converts it and performs some basic checks.
    /// </summary>
    /// <exception cref="Exception"></exception>
    public async Task<Guid> TryImportBrainAsync(ConverterBase converter, Guid clientId, Guid userId, Guid jobId, BrainContext? existingBrainContext, string importPath, Action<string> updateNotification, Action<string, int> updateNotification2)
    {
        // The working directory is created beside the import file before conversion.
        // CreateDirectory does nothing if it already exists.
        Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(importPath)!, "WorkingDirectory"));

        var converterManager = _dependencyResolver.Resolve<ConversionManager>();
        var userImportExport = _dependencyResolver.Resolve<UserImportExport>();

        // The token is default and never cancelled, so neither the conversion nor the import can
        // be cancelled from this method.
        CancellationToken cancellationToken = default;
        // A non-null context means the import targets the open brain at its active thought.
        // Otherwise both ids are Guid.Empty and the converter works without a target.
        var correctBrain = existingBrainContext != null;
        var brainId = correctBrain ? existingBrainContext!.BrainId : Guid.Empty;
        var thoughtId = correctBrain ? existingBrainContext!.ActiveThoughtId : Guid.Empty;
        var conversionResult = await converterManager.ConvertAsync(converter, importPath, jobId, userId, correctBrain, brainId, thoughtId, cancellationToken, updateNotification);
        if (!conversionResult.DidSucceed)
        {
            // A failed conversion stops the import with the converter's own message before
            // anything is written to a brain.
            throw new Exception(conversionResult.Message);
        }

        // Only plain-text imports into an open brain go through clipboard paste. Any other
        // converter, even with an open brain, goes through VerifyAndImportAsync below, with the
        // open brain passed as the target access context.
        if (correctBrain && converter is PlainTextConverter)
        {
            var clipboardBundle = await existingBrainContext.CreateThoughtClipboardBundleAsync(jobId, Guid.NewGuid());
            var pasteResponse = await existingBrainContext.PasteThoughtsAsync(existingBrainContext.ActiveThoughtId, clipboardBundle, true, false);
            if (pasteResponse.HasErrors())
            {
                throw new Exception($"Import failed:\n{String.Join("\n", pasteResponse.Errors)}");
            }
            // Thoughts and links that conflict, including forgotten ones, are overwritten. Conflicting
            // types and tags are replaced under the thought resolutions, and link types are
            // replaced under the link resolutions.
            if (pasteResponse.Item.ContainsConflicts)
            {
                PasteConflictResponse pasteConflictResponse = new PasteConflictResponse();
                foreach (var conflict in pasteResponse.Item.ConflictingThoughts)
                {
                    pasteConflictResponse.ThoughtConflictResolutions.Add(conflict.Key, PasteConflictResolution.Overwrite);
                }
                foreach (var conflict in pasteResponse.Item.ConflictingForgottenThoughts)
                {
                    pasteConflictResponse.ThoughtConflictResolutions.Add(conflict.Key, PasteConflictResolution.Overwrite);
                }
                foreach (var conflict in pasteResponse.Item.ConflictingLinks)
                {
                    pasteConflictResponse.LinkConflictResolutions.Add(conflict.Key, PasteConflictResolution.Overwrite);
                }
                foreach (var conflict in pasteResponse.Item.ConflictingForgottenLinks)
                {
                    pasteConflictResponse.LinkConflictResolutions.Add(conflict.Key, PasteConflictResolution.Overwrite);
                }
                foreach (var conflict in pasteResponse.Item.ConflictingTypes)
                {
                    pasteConflictResponse.ThoughtConflictResolutions.Add(conflict.Key, PasteConflictResolution.Overwrite);
                }
                foreach (var conflict in pasteResponse.Item.ConflictingTags)
                {
                    pasteConflictResponse.ThoughtConflictResolutions.Add(conflict.Key, PasteConflictResolution.Overwrite);
                }
                foreach (var conflict in pasteResponse.Item.ConflictingLinkTypes)
                {
                    pasteConflictResponse.LinkConflictResolutions.Add(conflict.Key, PasteConflictResolution.Overwrite);
                }
                // Conflicts are resolved against the same active thought and the bundle id
                // returned by the paste. Errors at either step throw, so the caller sees one
                // failure path.
                var pasteResolutionResponse = await existingBrainContext.ResolvePasteConflictsAsync(existingBrainContext.ActiveThoughtId, pasteResponse.Item.BundleId, pasteConflictResponse, true);
                if (pasteResolutionResponse.HasErrors())
                {
                    throw new Exception($"Import conflict resolution failed:\n{String.Join("\n", pasteResolutionResponse.Errors)}");
                }
            }
            // For plain-text imports the returned id is always the open brain's id.
            brainId = existingBrainContext.BrainId;
        }
        else
        {
            var accountKey = _clientLogic.GetAccountKey(userId);

            // The check always uses the converted brain id, including when importing into an open
            // brain with a non-plain-text converter.
            if (!await CanBrainBeCreatedByUserAsync(userId, conversionResult.BrainId))
            {
                throw new Exception($"Brain {conversionResult.BrainId} already exists, or existed in the past under a different user.");
            }

            AccessContext? targetAccessContext = null;
            if (correctBrain)
            {
                targetAccessContext = await _clientLogic.GetAccessContextAsync(userId, existingBrainContext!.BrainId);
            }
            var importResponse = await userImportExport.VerifyAndImportAsync(clientId, jobId, conversionResult.BrainId, userId, accountKey, targetAccessContext, conversionResult.BrainAccessEntries, converter.IsConversion, conversionResult.OrphanedAttachmentCount, cancellationToken, updateNotification2);
            if (!importResponse.IsSuccess())
            {
                throw new Exception($"Import failed:\n{String.Join("\n", importResponse.Errors)}");
            }

            // The import can succeed and still report objects it could not insert. These are
            // written to a log file rather than failing the whole import.
            if (importResponse.Item.Count > 0)
            {
                WriteFailedImportObjectsToLogFile(importResponse.Item, importPath);
            }

            // For this path the returned id is welrelio produced by the conversion, even when an
            // open brain was supplied.
            brainId = conversionResult.BrainId;
        }

        return brainId;
    }

    private void WriteFailedImportObjectsToLogFile(List<SyncEntityBase> failedObjects, string importSource)
    {
        var appFilePathResolver = _dependencyResolver.Resolve<ApplicationFilePathResolver>();
        // When no resolver is available, the failed objects are only reported as a single error
        // line in the general log.
        if (appFilePathResolver == null)
        {
            // On mobile, the ApplicationFilePathResolver is not available and we can't write to the log file. This should be a very rare case.
            logger.Error(LogMessage.Create($"ApplicationFilePathResolver is not available, cannot write import error log file."));
            return;
        }
        StringBuilder stringBuilder = new StringBuilder();
        // Every backend other than Windows is reported as macOS in the log header.
        var backendApp = BackendPlatformInfo.IsWindows ? "Windows" : "macOS";
        // If the entry assembly has no version, the header shows an empty version.
        stringBuilder.Append($"WelreLio {Assembly.GetEntryAssembly()!.GetName().Version?.ToString()} {backendApp} - {OperatingSystemName}{Environment.NewLine}");
        // The header time is UTC, matching the UTC time used in the file name.
        stringBuilder.Append($"{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")}{Environment.NewLine}");
        stringBuilder.Append($"Errors during import from {importSource}{Environment.NewLine}");
        stringBuilder.Append("The following objects could not be inserted during the import process. This may be due to a problem in the source data." + Environment.NewLine);
        foreach (var failedItem in failedObjects)
        {
            string typeName, idString;
            string name = "";
            if (failedItem is Thought thought)
            {
                name = thought.Name;
            }
            else if (failedItem is Link link)
            {
                name = link.Name;
            }

            typeName = failedItem.GetType().Name;
            idString = failedItem.Id.ToString();
            string line;
            // A name is only known for Thought and Link. Other types, and thoughts or links with
            // an empty name, produce "id, TypeName" without the quoted third field.
            if (string.IsNullOrEmpty(name))
            {
                line = $"{idString}, {typeName}";
            }
            else
            {
                line = $"{idString}, {typeName}, \"{name}\"";
            }
            stringBuilder.Append(line + Environment.NewLine);
        }

        var logsDirectory = appFilePathResolver.ResolveLogsDirectory();
        // The logs directory may not exist yet. CreateDirectory makes it, and does nothing if it
        // is already there.
        Directory.CreateDirectory(logsDirectory);
        var now = DateTime.UtcNow;
        // Every source falls to the default case. Names are only precise to the second, and
        // File.WriteAllText overwrites, so two failed imports logged in the same second leave only
        // the later file.
        switch (importSource)
        {
            default:
                var fileName = $"ImportErrors_{now:yyyy-MM-dd_HH-mm-ss}.log";
                var logFilePath = Path.Combine(logsDirectory, fileName);
                File.WriteAllText(logFilePath, stringBuilder.ToString());
                break;
        }
    }
}
