/*
 * Keeps a brain's file and directory attachments in step with a source folder on disk by comparing
 * snapshots of that folder. ProcessDirectoryAsync takes a queued folder; on its first pass it only
 * writes a snapshot of relative paths and UTC write times to .data/directoryState.json. On later
 * passes it compares the saved snapshot with a fresh scan and with the source's existing
 * attachments, turning the differences into removals, creations and file-info updates applied in
 * one brain transaction. The fresh snapshot then replaces the saved one. Paths are compared after
 * NormalizePath, and problems reach the user as alerts when a Venus session has been set.
 */
using System.Globalization;
using Newtonsoft.Json;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Graphics;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using VulcanShared.Control;
using static WelreLio.Core.Model.Attachment;

namespace Deku.Services;

public class DekuAttachmentSourceDirectoryVerifier : IAttachmentSourceDirectoryVerifier
{
    /// <summary>
    /// Inserted between the file name and its extension when a change the user may not make is
    /// moved aside under a new name in the update loop.
    /// </summary>
    private const string MODIFIED_KEYWORD = "_modified_";
    private const int MAX_EXCEPTIONS = 5;

    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.DekuAttachmentSourceDirectoryVerifier");

    private readonly IBrainFilePathResolverFactory _brainFilePathResolverFactory;
    private readonly IBrainDataConnectionManager _brainDataConnectionManager;
    private readonly BrainTransactionProvider _brainTransactionProvider;
    private readonly BrainLogic _brainLogic;
    private readonly IGraphicsManager _graphicsManager;
    private readonly ILocalizer _localizer;
    private readonly PageContainerLocator _pageContainerLocator;

    /// <summary>
    /// Stays null until SetVenusSession is called; every alert goes through the null-conditional
    /// call, so without a session alerts are silently skipped while processing carries on.
    /// </summary>
    private VenusSession? _venusSession;

    /// <summary>
    /// Raised once for each ProcessDirectoryAsync call on every way out, including when the folder
    /// no longer exists or its .data folder could not be created.
    /// </summary>
    public EventHandler<AsdvQueueItem>? OnDirectoryProcessed { get; set; }
    public EventHandler<Tuple<Guid, Guid>>? OnAttachmentSourceFolderOpened { get; set; }
    public EventHandler<Tuple<Guid, Guid>>? OnAttachmentOpened { get; set; }

    public DekuAttachmentSourceDirectoryVerifier(
        IBrainFilePathResolverFactory brainFilePathResolverFactory,
        IBrainDataConnectionManager brainDataConnectionManager,
        BrainTransactionProvider brainTransactionProvider,
        BrainLogic brainLogic,
        IGraphicsManager graphicsManager,
        ILocalizer localizer,
        PageContainerLocator pageContainerLocator)
    {
        _brainFilePathResolverFactory = brainFilePathResolverFactory;
        _brainDataConnectionManager = brainDataConnectionManager;
        _brainTransactionProvider = brainTransactionProvider;
        _brainLogic = brainLogic;
        _graphicsManager = graphicsManager;
        _localizer = localizer;
        _pageContainerLocator = pageContainerLocator;
    }

    public void SetVenusSession(VenusSession venusSession)
    {
        _venusSession = venusSession;
    }

    public void AddWork(Guid sourceId, Attachment.EntityType sourceType, AccessContext accessContext) { }

    public void AttachmentSourceFolderOpened(Guid brainId, Guid sourceId)
    {
        OnAttachmentSourceFolderOpened?.Invoke(this, new Tuple<Guid, Guid>(brainId, sourceId));
    }

    public void AttachmentOpened(Guid brainId, Guid sourceId)
    {
        OnAttachmentOpened?.Invoke(this, new Tuple<Guid, Guid>(brainId, sourceId));
    }

    /// <summary>
    /// Drops one entry from the saved snapshot, so the next pass no longer sees it as previously
    /// known. Nothing happens if there is no state file or no entry matches. The match is made on
    /// the path relative to sourceDirectory, after both sides go through NormalizePath. When the
    /// removed entry is a directory, every entry whose normalized location starts with the same
    /// text is removed too. The file is rewritten only when an entry was found.
    /// </summary>
    public void RemovePathFromDirectoryStateFile(string sourceDirectory, string path)
    {
        var stateFilePath = GetDirectoryStateFilePath(sourceDirectory);
        if (!File.Exists(stateFilePath))
        {
            return;
        }

        var directoryState = JsonConvert.DeserializeObject<List<DirectoryStateEntity>>(File.ReadAllText(stateFilePath));
        var pathToFind = Path.GetRelativePath(sourceDirectory, path);
        var entityToRemove = directoryState.FirstOrDefault(x => NormalizePath(x.Location) == NormalizePath(pathToFind));
        if (entityToRemove != null)
        {
            directoryState.Remove(entityToRemove);
            if (entityToRemove.IsDirectory)
            {
                // Directory entries are stored before their contents by GetDirectoryState, so
                // descendants are still in the list after the parent is removed and must be
                // collected separately.
                var childrenToRemove = directoryState.Where(x => NormalizePath(x.Location).StartsWith(NormalizePath(pathToFind))).ToList();
                foreach (var childEntity in childrenToRemove)
                {
                    directoryState.Remove(childEntity);
                }
            }

            File.WriteAllText(stateFilePath, JsonConvert.SerializeObject(directoryState));
        }
    }

    /// <summary>
    /// Empty names and names starting with '.', '~' or '$', or ending with "~lock~" or ".Ignore",
    /// are left out of every snapshot. The '.' rule also keeps the .data folder and its state file
    /// out of the snapshot they live in.
    /// </summary>
    private static bool ShouldIgnoreFileOrFolder(string name) => string.IsNullOrEmpty(name) || name[0] == '.' || name[0] == '~' || name[0] == '$' || name.EndsWith("~lock~") || name.EndsWith(".Ignore");

    /// <summary>
    /// Returns false only when the entity's full path equals, after NormalizePath, an entry of the
    /// brain logic's AsdvIgnoreSet. The match is on the whole path, not on a prefix. The diff loops
    /// in ProcessAttachmentsAndCheckForChangesAsync use this to skip entries in both directions.
    /// </summary>
    private bool ShouldMakeChangesForEntity(string sourceDirectory, DirectoryStateEntity entity)
    {
        var fullPath = ResolveFullStateEntityPath(sourceDirectory, entity);
        foreach (var ignoreDirectory in _brainLogic.AsdvIgnoreSet)
        {
            if (NormalizePath(ignoreDirectory) == NormalizePath(fullPath))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Runs one pass for a queued folder. A missing folder skips all work but still stamps
    /// LastProcessedDateTime. Without a state file the pass only records a baseline and reports no
    /// change. With one, the diff decides whether LastChangeDetectedDateTime is stamped as well.
    /// </summary>
    public async Task ProcessDirectoryAsync(AsdvQueueItem item, BrainContext brainContext)
    {
        var changeDetected = false;
        if (Directory.Exists(item.Path))
        {
            /*
             * 1. Does .data/directoryState.json exist?
             * If no:
             * Create .data directory
             * Create directoryState.json and populate it with file/folder directory state
             *
             * If yes:
             * Read the directoryState.json and compare to the current state of folder
             * and update brain if changes are detected
             */
            var stateFilePath = GetDirectoryStateFilePath(item.Path);
            if (!File.Exists(stateFilePath))
            {
                try
                {
                    // The state file lives inside a hidden .data folder in the source folder
                    // itself, so that folder has to exist before the baseline can be written.
                    Directory.CreateDirectory(Path.Combine(item.Path, ".data"));
                }
                catch (UnauthorizedAccessException)
                {
                    // Going by the log messages, the access failure is taken to come from a uchg
                    // flag. If unlocking succeeds, the create is retried once; a second failure is
                    // not caught here.
                    if (DirectoryLockChecker.TryUnlockDirectory(item.Path))
                    {
                        logger.Info(LogMessage.Create("Automatically removed uchg flag from " + item.Path));
                        Directory.CreateDirectory(Path.Combine(item.Path, ".data"));
                    }
                    else
                    {
                        logger.Warn(LogMessage.Create("Directory " + item.Path + " has uchg flag that could not be removed"));
                        var title = _localizer["UserAlert.DirectoryLocked"];
                        var msg = _localizer.Format("UserAlert.DirectoryLockedMessage", 1, item.Path);
                        _venusSession?.DisplayAlert(msg, title);
                        // The early return leaves LastProcessedDateTime untouched, but listeners
                        // are still told the item was handled.
                        OnDirectoryProcessed?.Invoke(this, item);
                        return;
                    }
                }

                // The baseline is taken relative to the folder's own root, so stored locations
                // look like "a.txt" or "sub/b.txt" style relative paths rather than full paths.
                var json = JsonConvert.SerializeObject(GetDirectoryState(item.Path, item.Path));
                await WriteToDirectoryStateFileAsync(stateFilePath, json);
            }
            else
            {
                // The returned flag is true only when the diff found something and the brain
                // transaction ran.
                changeDetected = await ProcessAttachmentsAndCheckForChangesAsync(item.Path, stateFilePath, item.SourceId, brainContext);
            }
        }

        item.LastProcessedDateTime = DateTime.UtcNow;
        if (changeDetected)
        {
            item.LastChangeDetectedDateTime = DateTime.UtcNow;
        }

        OnDirectoryProcessed?.Invoke(this, item);
    }

    /// <summary>
    /// Recursively lists everything under directory, with each location made relative to
    /// sourceDirectory so nested calls share one root. A directory's entry is added before its
    /// contents (pre-order). Ignored names are skipped, and any folder named "Notes" in any letter
    /// case, at any depth, is skipped together with everything inside it.
    /// </summary>
    private List<DirectoryStateEntity> GetDirectoryState(string sourceDirectory, string directory)
    {
        var ret = new List<DirectoryStateEntity>();
        foreach (var fullPath in Directory.EnumerateFileSystemEntries(directory))
        {
            if (ShouldIgnoreFileOrFolder(Path.GetFileName(fullPath)))
            {
                continue;
            }

            if (File.Exists(fullPath))
            {
                ret.Add(new DirectoryStateEntity(Path.GetRelativePath(sourceDirectory, fullPath), File.GetLastWriteTimeUtc(fullPath), false));
            }
            else if (Directory.Exists(fullPath) && !Path.GetFileName(fullPath).Equals("Notes", StringComparison.InvariantCultureIgnoreCase))
            {
                ret.Add(new DirectoryStateEntity(Path.GetRelativePath(sourceDirectory, fullPath), Directory.GetLastWriteTimeUtc(fullPath), true));
                ret.AddRange(GetDirectoryState(sourceDirectory, fullPath));
            }
        }

        return ret;
    }

    /// <summary>
    /// Diffs the saved snapshot against a fresh scan and the source's attachments, then applies the
    /// result. Returns false without touching the state file when sourceId is neither a thought nor
    /// a link. Returns false after refreshing the state file when nothing changed. Otherwise it
    /// returns true once the brain transaction has committed and the new snapshot has been written.
    /// </summary>
    private async Task<bool> ProcessAttachmentsAndCheckForChangesAsync(string directory, string lastKnownStateFilePath, Guid sourceId, BrainContext brainContext)
    {
        var changeDetected = false;
        Attachment.EntityType sourceType;
        if ((await _brainLogic.GetThoughtAsync(brainContext.Brain.AccessContext, sourceId)).IsSuccess())
        {
            sourceType = Attachment.EntityType.Thought;
        }
        else if ((await _brainLogic.GetLinkAsync(brainContext.Brain.AccessContext, sourceId)).IsSuccess())
        {
            sourceType = Attachment.EntityType.Link;
        }
        else
        {
            return changeDetected;
        }

        var attachmentsToMaybeRemove = new List<Attachment>();
        var attachmentsToActuallyRemove = new List<Attachment>();
        var attachmentsToUpdate = new List<(DirectoryStateEntity, Attachment)>();
        var attachmentsToCreate = new List<DirectoryStateEntity>();

        var lastKnownStateString = await File.ReadAllTextAsync(lastKnownStateFilePath);
        // A state file that deserializes to null counts as an empty snapshot, so every current
        // entry is treated as new.
        var lastKnownDirStateEntities = JsonConvert.DeserializeObject<List<DirectoryStateEntity>>(lastKnownStateString) ?? new List<DirectoryStateEntity>();
        var currentDirStateEntities = GetDirectoryState(directory, directory);
        var resolver = _brainFilePathResolverFactory.CreateWithAccessContext(brainContext.Brain.AccessContext);
        bool hasV9Notes;
        // Seeded from the lowest existing position and lowered by one below, so created
        // attachments sort before all existing ones. For example, positions 2.0 and 5.0 give 1.0;
        // with no attachments the result is -1. Every attachment created in one pass gets this
        // same value.
        double minPosition = 0;
        List<Attachment> attachmentsToProcess;
        await using (var conn = _brainDataConnectionManager.GetConnection(brainContext.Brain.AccessContext))
        {
            var existing = await conn.GetAllAttachmentsAsync(sourceId);
            if (existing.Count > 0)
            {
                minPosition = existing.Select(a => a.Position).Min();
            }

            // Only internal and external files and directories take part in the diff; other
            // attachment types are neither removed nor updated here.
            attachmentsToProcess = existing.Where(a => a.Type == AttachmentType.InternalFile || a.Type == AttachmentType.InternalDirectory || a.Type == AttachmentType.ExternalFile || a.Type == AttachmentType.ExternalDirectory).ToList();
            // Whether the source already has V9 notes decides whether a plain-text notes file may
            // still become a NotesV9 attachment in CreateAttachmentFromDirectoryStateEntity.
            hasV9Notes = existing.Any(a => a.Type == AttachmentType.NotesV9);
        }

        minPosition--; // This should guarantee all subsequent positions are right after
        // Keyed by normalized location. TryAdd keeps the first entry when two locations normalize
        // alike, for example names that differ only in letter case.
        var currentState = new Dictionary<string, DirectoryStateEntity>(currentDirStateEntities.Count);
        foreach (var entity in currentDirStateEntities)
        {
            currentState.TryAdd(NormalizePath(entity.Location), entity);
        }

        var oldState = new Dictionary<string, DirectoryStateEntity>(lastKnownDirStateEntities.Count);
        foreach (var entity in lastKnownDirStateEntities)
        {
            oldState.TryAdd(NormalizePath(entity.Location), entity);
        }

        // Several attachments can resolve to the same full path, so each normalized path maps to a
        // list of them.
        var attachmentsByLocation = new Dictionary<string, List<Attachment>>();
        foreach (var attachment in attachmentsToProcess)
        {
            var location = NormalizePath(resolver.ResolveFullAttachmentLocation(attachment));
            if (!attachmentsByLocation.TryGetValue(location, out var list))
            {
                list = new List<Attachment>();
                attachmentsByLocation[location] = list;
            }

            list.Add(attachment);
        }

        // Deletions and modifications are found by walking the old state against the new one.
        // Additions are found in the reverse pass below. Entries listed in welrelio's ignore set
        // are skipped both ways.
        foreach (var lastKnownDirStateEntity in lastKnownDirStateEntities)
        {
            if (ShouldMakeChangesForEntity(directory, lastKnownDirStateEntity))
            {
                currentState.TryGetValue(NormalizePath(lastKnownDirStateEntity.Location), out var dirStateEntity);
                if (dirStateEntity == null)
                {
                    logger.Debug(LogMessage.Create($"File/Folder \"{lastKnownDirStateEntity.Location}\" was deleted. Source: {sourceId} Brain: {brainContext.BrainId}"));
                    var path = NormalizePath(ResolveFullStateEntityPath(directory, lastKnownDirStateEntity));
                    if (attachmentsByLocation.TryGetValue(path, out var attachmentsInLocation))
                    {
                        // Only the first attachment found at a deleted path is queued;
                        // FilterRedundantAttachmentRemovals may still drop it if a queued
                        // directory contains it.
                        attachmentsToMaybeRemove.Add(attachmentsInLocation[0]);
                    }
                }
                else
                {
                    var exists = true;
                    var attachmentsToModify = new List<Attachment>();
                    var path = NormalizePath(ResolveFullStateEntityPath(directory, dirStateEntity));
                    if (attachmentsByLocation.TryGetValue(path, out var attachmentsInLocation))
                    {
                        foreach (var attachment in attachmentsInLocation)
                        {
                            // An attachment counts as stale when it has no stored time, or when
                            // the disk time is later at second precision. A single attachment at
                            // the path that is not stale stops the loop and cancels the update for
                            // all of them. For example, a disk time of 10:00:30 against stored
                            // times of 10:00:10 and 10:00:45 updates neither.
                            if (!attachment.FileModificationDateTime.HasValue || dirStateEntity.FileModificationDateTime.PreciseToTheSecond() > attachment.FileModificationDateTime.Value.PreciseToTheSecond())
                            {
                                attachmentsToModify.Add(attachment);
                            }
                            else
                            {
                                exists = false;
                                break;
                            }
                        }
                    }

                    if (exists && attachmentsToModify.Count > 0)
                    {
                        logger.Debug(LogMessage.Create($"File/Folder \"{lastKnownDirStateEntity.Location}\" was modified. Source: {sourceId} Brain: {brainContext.BrainId}"));
                        foreach (var attachment in attachmentsToModify)
                        {
                            attachmentsToUpdate.Add((dirStateEntity, attachment));
                        }
                    }
                }
            }
        }

        foreach (var currentDirStateEntity in currentDirStateEntities)
        {
            if (ShouldMakeChangesForEntity(directory, currentDirStateEntity))
            {
                // Entries missing from the old snapshot are new on disk. If an attachment already
                // resolves to that path, it is updated unless its stored time is the same or
                // later. Otherwise a new attachment is created.
                oldState.TryGetValue(NormalizePath(currentDirStateEntity.Location), out var lastKnownDirStateEntity);
                if (lastKnownDirStateEntity == null)
                {
                    logger.Debug(LogMessage.Create($"File/Folder \"{currentDirStateEntity.Location}\" is new. Source: {sourceId} Brain: {brainContext.BrainId}"));
                    var path = NormalizePath(ResolveFullStateEntityPath(directory, currentDirStateEntity));
                    if (attachmentsByLocation.TryGetValue(path, out var attachmentsInLocation))
                    {
                        var attachment = attachmentsInLocation[0];
                        if (attachment.FileModificationDateTime.HasValue)
                        {
                            if (currentDirStateEntity.FileModificationDateTime.PreciseToTheSecond() <= attachment.FileModificationDateTime.Value.PreciseToTheSecond())
                            {
                                continue; // It already exists within welrelio and has not been modified
                            }
                        }

                        attachmentsToUpdate.Add((currentDirStateEntity, attachment));
                    }
                    else
                    {
                        attachmentsToCreate.Add(currentDirStateEntity);
                    }
                }
            }
        }

        // Removals are pruned so that items inside a removed directory are not also removed one by
        // one.
        attachmentsToActuallyRemove = FilterRedundantAttachmentRemovals(resolver, attachmentsToMaybeRemove);
        // With no work to do, the brain is left alone. The state file is rewritten only when the
        // fresh snapshot serializes differently from the saved text, ignoring case, so unchanged
        // folders cause no disk writes.
        if (attachmentsToActuallyRemove.Count == 0 && attachmentsToCreate.Count == 0 && attachmentsToUpdate.Count == 0)
        {
            var json = JsonConvert.SerializeObject(currentDirStateEntities);
            if (!string.Equals(lastKnownStateString, json, StringComparison.InvariantCultureIgnoreCase))
            {
                await WriteToDirectoryStateFileAsync(lastKnownStateFilePath, json);
            }

            return changeDetected;
        }

        // Removals, creations and updates share one transaction, which is committed at the end and
        // disposed in the finally block. If the commit or any step throws, the new snapshot below
        // is not written, so the next pass compares against the old one again.
        var tx = _brainTransactionProvider.Create(brainContext.Brain.AccessContext);
        try
        {
            changeDetected = true;
            var attachmentIdsToActuallyRemove = attachmentsToActuallyRemove.Select(a => a.Id).ToList();
            foreach (var id in attachmentIdsToActuallyRemove)
            {
                // A successful removal also deletes the source's hidden text attachment for that
                // id from the blob store, when one is found. An unauthorized result only raises an
                // alert, and the loop moves on.
                var removeResponse = await _brainLogic.RemoveAttachmentAsync(tx, id, false);
                if (removeResponse.IsSuccess())
                {
                    var hte = await brainContext.GetHiddenAttachmentsTextAttachmentAsync(sourceId, sourceType, id);
                    if (hte != null)
                    {
                        await _brainLogic.DeleteAttachmentFromBlobstore(tx, hte, null, false);
                    }
                }
                else if (removeResponse.HasUnauthorizedError())
                {
                    var attachment = attachmentsToActuallyRemove.First(a => a.Id == id);
                    var title = _localizer["UserAlert.UnauthorizedFileDelete"];
                    var msg = _localizer.Format("UserAlert.UnauthorizedFileDelete", 1, attachment.Name);
                    _venusSession?.DisplayAlert(msg, title);
                }
            }

            // Without a pro access context, a single pending creation shows the upgrade message
            // and none of the pending creations are made; removals and updates still go ahead.
            if (!brainContext.Brain.AccessContext.AllowPro && attachmentsToCreate.Count > 0)
            {
                _pageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.FileAttachments);
            }
            else
            {
                foreach (var dirStateEntity in attachmentsToCreate)
                {
                    var dirStateEntityFileName = Path.GetFileName(dirStateEntity.Location);
                    // A file whose name matches the markdown notes file name is not attached. Its
                    // text is saved as the source's notes instead.
                    if (dirStateEntityFileName.Equals(FileManager.GetNotesFileName(NoteType.MarkdownText), StringComparison.InvariantCultureIgnoreCase))
                    {
                        var text = await File.ReadAllTextAsync(ResolveFullStateEntityPath(directory, dirStateEntity));
                        var result = await brainContext.SaveNotesAsync(sourceId, sourceType, text, false, NoteType.MarkdownText, false);
                        if (result.HasUnauthorizedError())
                        {
                            var title = _localizer["UserAlert.UnauthorizedFileAdd"];
                            var msg = _localizer.Format("UserAlert.UnauthorizedFileAdd", 1, dirStateEntityFileName);
                            _venusSession?.DisplayAlert(msg, title);
                        }
                    }
                    else
                    {
                        // A null result means the entity is a notes folder or file that must not
                        // appear as an attachment, or a file rename that failed. It is only
                        // logged.
                        var newAttachment = CreateAttachmentFromDirectoryStateEntity(brainContext, sourceId, sourceType, directory, dirStateEntity, minPosition, hasV9Notes);
                        if (newAttachment == null)
                        {
                            logger.Error(LogMessage.Create("Unable to create attachment from directory state entity: " + dirStateEntity.Location));
                        }
                        else
                        {
                            var createResponse = await _brainLogic.AttachInternalFileAsync(tx, newAttachment, false, null, true, "");
                            if (createResponse.HasUnauthorizedError())
                            {
                                var title = _localizer["UserAlert.UnauthorizedFileAdd"];
                                var msg = _localizer.Format("UserAlert.UnauthorizedFileAdd", 1, newAttachment.Name);
                                _venusSession?.DisplayAlert(msg, title);
                            }
                            else if (createResponse.HasErrors())
                            {
                                var resolvedPath = resolver.ResolveFullAttachmentLocation(newAttachment);
                                // A failed attach of a name longer than 150 characters offers
                                // Truncate or Do Not Attach. Truncate renames the item on disk to
                                // a name clipped by NamingHelper.ClipName. It then drops the entry
                                // from the current snapshot and rewrites the state file from that
                                // list, so a later pass finds the renamed item as new and tries
                                // again. Do Not Attach does nothing.
                                if (newAttachment.Name.Length > 150)
                                {
                                    var title = _localizer["UserAlert.FailedToAddAttachmentNameTooLong"];
                                    var msg = _localizer.Format("UserAlert.FailedToAddAttachmentNameTooLong", 1, newAttachment.Name, 150.ToString("N0"));
                                    _venusSession?.DisplayAlert(msg, title, [_localizer["Button.Truncate"], _localizer["Button.DoNotAttach"]], [() =>
                                    {
                                        var directoryPath = Path.GetDirectoryName(resolvedPath);
                                        var newPath = Path.Combine(directoryPath, NamingHelper.ClipName(newAttachment.Name, 150, !dirStateEntity.IsDirectory));
                                        if (File.Exists(resolvedPath))
                                        {
                                            File.Move(resolvedPath, newPath);
                                        }
                                        else if (Directory.Exists(resolvedPath))
                                        {
                                            Directory.Move(resolvedPath, newPath);
                                        }

                                        currentDirStateEntities.Remove(dirStateEntity);
                                        File.WriteAllText(lastKnownStateFilePath, JsonConvert.SerializeObject(currentDirStateEntities));
                                        return Task.CompletedTask;
                                    }, () =>
                                    {
                                        return Task.CompletedTask;
                                    }]);
                                }
                                else
                                {
                                    // Other failures report only the first error in the response,
                                    // both in the log and in the alert.
                                    logger.Error(LogMessage.Create("Failed to attach " + resolvedPath + "\nError: " + createResponse.Errors[0]));
                                    var title = _localizer["UserAlert.FailedToAddAttachment"];
                                    var msg = _localizer.Format("UserAlert.FailedToAddAttachment", 1, newAttachment.Name, createResponse.Errors[0]);
                                    _venusSession?.DisplayAlert(msg, title);
                                }
                            }
                        }
                    }
                }
            }

            foreach (var (dirStateEntity, attachment) in attachmentsToUpdate)
            {
                var fullPath = ResolveFullStateEntityPath(directory, dirStateEntity);
                // Directories are recorded with size 0; files have their current length read from
                // disk.
                var fileSize = dirStateEntity.IsDirectory ? 0 : new FileInfo(fullPath).Length;
                var updateResponse = await _brainLogic.SetAttachmentFileInfoAsync(tx, attachment.Id, dirStateEntity.FileModificationDateTime, fileSize);
                // When the user may not change the attachment, the changed item on disk is moved
                // aside. For example, "report.docx" becomes "report" + "_modified_" + the time as
                // yyyy-MM-dd_HH-mm + ".docx", and a file already at that name is overwritten. The
                // entity's location is pointed at the new name, so the snapshot written after
                // commit records the renamed item instead of the original path.
                if (updateResponse.HasUnauthorizedError())
                {
                    var parentPath = Path.GetDirectoryName(fullPath);
                    var name = Path.GetFileNameWithoutExtension(fullPath);
                    var ext = Path.GetExtension(fullPath);
                    var newName = name + MODIFIED_KEYWORD + dirStateEntity.FileModificationDateTime.ToString("yyyy-MM-dd_HH-mm") + ext;
                    var newPath = Path.Combine(parentPath, newName);
                    if (dirStateEntity.IsDirectory)
                    {
                        Directory.Move(fullPath, newPath);
                    }
                    else
                    {
                        File.Move(fullPath, newPath, true);
                    }

                    dirStateEntity.Location = Path.GetRelativePath(directory, newPath);
                    var title = _localizer["UserAlert.UnauthorizedFileChange"];
                    var msg = _localizer.Format("UserAlert.UnauthorizedFileChange", 1, attachment.Name, newName);
                    _venusSession?.DisplayAlert(msg, title);
                }
                else
                {
                    var attachmentResolvedPath = resolver.ResolveFullAttachmentLocation(attachment);
                    var ext = Path.GetExtension(attachmentResolvedPath).ToLower();
                    // After a successful update of an image, internal files and icons have their
                    // cached image dropped from both image managers, so the next display reads the
                    // changed file.
                    if (BrainLogic.IMAGE_FILE_EXTENSIONS.Contains(ext))
                    {
                        if (attachment.Type is AttachmentType.InternalFile or AttachmentType.Icon)
                        {
                            _graphicsManager.ImageManager.RemoveImage(attachmentResolvedPath);
                            // Force the cached image to reload so it will be updated
                            Keza.Model.KezaImageManager.Instance.ForceImageReload(attachmentResolvedPath);
                        }
                    }
                }
            }

            await tx.CommitAsync();
        }
        finally
        {
            if (tx != null)
            {
                await tx.DisposeAsync();
            }
        }

        // Written only after the commit succeeds. It can include locations renamed in the update
        // loop above.
        var releaseModifiedState = JsonConvert.SerializeObject(currentDirStateEntities);
        await WriteToDirectoryStateFileAsync(lastKnownStateFilePath, releaseModifiedState);
        return changeDetected;
    }

    /// <summary>
    /// Builds an unsaved attachment for a new disk entry. Top-level files become InternalFile and
    /// top-level directories InternalDirectory; nested ones become ExternalFile or
    /// ExternalDirectory with forward-slash locations. Returns null for notes entries and for
    /// failed renames. Example: "a.pdf" gives an InternalFile, while "sub\a.pdf" on Windows gives
    /// an ExternalFile at "sub/a.pdf". Files keep their size and UTC write time. Directories get
    /// size 0, and nested ones get no time.
    /// </summary>
    private Attachment? CreateAttachmentFromDirectoryStateEntity(BrainContext brainContext, Guid sourceId, Attachment.EntityType sourceType, string directory, DirectoryStateEntity dirStateEntity, double minPosition, bool hasV9Notes)
    {
        var attachmentType = AttachmentType.Unknown;
        var name = string.Empty;
        var location = dirStateEntity.Location;
        long size = 0;
        DateTime? modificationTime = DateTime.UtcNow;
        if (!dirStateEntity.IsDirectory)
        {
            var fi = new FileInfo(ResolveFullStateEntityPath(directory, dirStateEntity));
            attachmentType = AttachmentType.InternalFile;
            name = fi.Name;
            location = dirStateEntity.Location;
            size = fi.Length;
            modificationTime = fi.LastWriteTimeUtc;
            var filteredName = Utils.FilterIllegalFilenameCharacters(name, false, true);
            // A location equal to the bare name means the file sits directly in the source folder;
            // anything else is in a subfolder.
            if (name != location)
            {
                if (Path.DirectorySeparatorChar == '\\')
                {
                    // Windows heritage needs to be converted
                    location = location.Replace('\\', '/');
                }

                attachmentType = AttachmentType.ExternalFile;
                // Under Notes/, only the plain-text notes file is kept, and only while the source
                // has no V9 notes; it is then stored as NotesV9 under its bare file name.
                if (location.StartsWith("Notes/", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!hasV9Notes && location.Equals("Notes/" + FileManager.GetNotesFileName(NoteType.PlainText), StringComparison.InvariantCultureIgnoreCase))
                    {
                        attachmentType = AttachmentType.NotesV9;
                        location = FileManager.GetNotesFileName(NoteType.PlainText);
                    }
                    else
                    {
                        // Don't show notes file inside notes location as a file.
                        return null;
                    }
                }
            }
            else if (filteredName != name)
            {
                // Remove bad characters
                var newLocation = location.Replace(name, filteredName);
                var oldPath = Path.Combine(directory, location);
                var newPath = Path.Combine(directory, newLocation);
                logger.Warn(LogMessage.Create($"To avoid unsafe characters in filename, WelreLio will attempt to move file '{oldPath}' to '{newPath}'."));
                try
                {
                    // The move does not overwrite, so an existing file at the filtered name makes
                    // it throw. The IOException is caught below, an alert is shown, and no
                    // attachment is created.
                    File.Move(oldPath, newPath);
                }
                catch (IOException)
                {
                    logger.Error(LogMessage.Create($"Failed to move file '{oldPath}' to '{newPath}'."));
                    var title = _localizer["UserAlert.UnsafeCharactersWarning"];
                    var warning = _localizer["UserAlert.UnsafeCharactersWarning", 1];
                    _venusSession?.DisplayAlert(warning, title);
                    return null;
                }

                name = filteredName;
                location = newLocation;
                var sureTitle = _localizer["UserAlert.UnsafeCharactersWarning"];
                var sureWarning = _localizer.Format("UserAlert.AvoidUnsafeCharacters", filteredName);
                _venusSession?.DisplayAlert(sureWarning, sureTitle);
            }
        }
        else
        {
            // Compared against the whole relative location, so only a top-level Notes folder is
            // refused here.
            if (dirStateEntity.Location.Equals("Notes", StringComparison.InvariantCultureIgnoreCase))
            {
                // V9 notes are not shown as regular folders and must be recognized via the notes catalog.
                // Attempts to attach Notes directly will fail.
                return null;
            }

            name = new DirectoryInfo(ResolveFullStateEntityPath(directory, dirStateEntity)).Name;
            if (name == location)
            {
                attachmentType = AttachmentType.InternalDirectory;
            }
            else
            {
                if (Path.DirectorySeparatorChar == '\\')
                {
                    // Windows heritage needs to be converted
                    location = location.Replace('\\', '/');
                }

                attachmentType = AttachmentType.ExternalDirectory;
                modificationTime = null;
            }
        }

        // Every attachment created in one pass receives the same position, one below the lowest
        // existing position.
        return new Attachment(brainContext.BrainId, sourceId, sourceType, name, location, size, modificationTime, attachmentType, minPosition);
    }

    /// <summary>
    /// Drops candidates that sit inside another candidate directory, so removing a directory is not
    /// repeated for its contents. Lists of zero or one are returned as given. Each path gets a
    /// trailing separator before lowercasing and sorting, so "docs" does not prefix-match "docs2".
    /// For example, with candidates ".../docs" (a directory) and ".../docs/a.txt", only the
    /// directory remains.
    /// </summary>
    private List<Attachment> FilterRedundantAttachmentRemovals(BrainFilePathResolver brainFilePathResolver, List<Attachment> attachmentsToMaybeRemove)
    {
        if (attachmentsToMaybeRemove.Count <= 1)
        {
            return attachmentsToMaybeRemove;
        }

        // Avoid removing attachment Item if it's a sub-item of another attachment that is also to be removed.
        var paths = new List<Tuple<string, Attachment>>();
        var attachmentsContainedInOthers = new List<Attachment>();
        foreach (var attachment in attachmentsToMaybeRemove)
        {
            var path = brainFilePathResolver.ResolveFullAttachmentLocation(attachment).Normalize().ToLower();
            paths.Add(new Tuple<string, Attachment>(path + Path.DirectorySeparatorChar, attachment));
        }

        paths.Sort(new Comparison<Tuple<string, Attachment>>((a, b) =>
        {
            return a.Item1.CompareTo(b.Item1);
        }));

        // After sorting, a directory's contents come right after it. The inner loop collects them
        // until the first path that does not start with the directory's path. The outer loop then
        // resumes after that run, so nested directories within it are not examined again.
        for (var i = 0; i < paths.Count; i++)
        {
            // Find all that start with this path and collect all but this one.
            if (paths[i].Item2.Type is AttachmentType.InternalDirectory or AttachmentType.ExternalDirectory)
            {
                var current = paths[i];
                var j = i + 1;
                for (; j < paths.Count; j++)
                {
                    if (paths[j].Item1.StartsWith(current.Item1))
                    {
                        attachmentsContainedInOthers.Add(paths[j].Item2);
                    }
                    else
                    {
                        break;
                    }
                }

                i = j - 1; // The for loop will ++ the index on the next run
            }
        }

        return attachmentsToMaybeRemove.Where(a => !attachmentsContainedInOthers.Contains(a)).ToList();
    }

    /// <summary>
    /// Applies Unicode normalization (form C) and invariant lowercasing, so every path comparison
    /// in this class ignores letter case and treats composed and decomposed characters alike.
    /// </summary>
    private string NormalizePath(string path)
    {
        return path.Normalize().ToLower(CultureInfo.InvariantCulture);
    }

    private static string ResolveFullStateEntityPath(string sourceDirectory, DirectoryStateEntity stateEntity)
    {
        return Path.Combine(sourceDirectory, stateEntity.Location);
    }

    /// <summary>
    /// Gives the snapshot location, ".data/directoryState.json" under the source folder.
    /// ProcessDirectoryAsync and RemovePathFromDirectoryStateFile both use it.
    /// </summary>
    private static string GetDirectoryStateFilePath(string sourceDirectory)
    {
        return Path.Combine(sourceDirectory, ".data", "directoryState.json");
    }

    /// <summary>
    /// Replaces the whole state file each time; no merging with what was there before.
    /// </summary>
    private static Task WriteToDirectoryStateFileAsync(string dirStateFilePath, string contents)
    {
        return File.WriteAllTextAsync(dirStateFilePath, contents);
    }
}
