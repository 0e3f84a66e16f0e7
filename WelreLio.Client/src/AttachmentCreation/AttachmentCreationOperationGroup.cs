/*
 * Builds the set of attachment creation operations for a batch of source paths, created only
 * through the async Create factory, which runs the private constructor and then Init. Init first
 * checks every source marked InternalAndRemoveSource and, if a file or folder is not ready to be
 * moved, raises an alert and downgrades it to InternalAndLeaveSource. It then turns each path into
 * one top-level operation. For internal directories it walks the tree breadth-first and adds a
 * sub-operation for each file and subfolder, each with a relative forward-slash location.
 * CanContinue and Alerts aggregate over all operations, sub-operations included.
 */
using WelreLio.Core;
using WelreLio.Core.Model;
using static WelreLio.Core.Model.Attachment;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AttachmentCreation;

/// <summary>
/// A group of attachment creation operations, that correspond to the creation of a single thought attachment,
/// or the update of a single thought's file, or the attaching of a single file to a single note.
/// </summary>
public sealed class AttachmentCreationOperationGroup
{
    private static readonly ILogger logger = LogManager.GetLogger(
        "WelreLio.Core.AttachmentCreationOperationGroup");

    /// <summary>
    /// Holds top-level and sub-operations in the order Init adds them: each top-level path is
    /// followed directly by its directory's sub-operations.
    /// </summary>
    private readonly List<AttachmentCreationOperation> operations = new();

    public IReadOnlyCollection<AttachmentCreationOperation> Operations => operations.AsReadOnly();

    /// <summary>
    /// Keyed by source path; Init can rewrite values here, so the group's final dispositions may
    /// differ from what the caller passed in.
    /// </summary>
    public Dictionary<string, AttachmentDisposition> AttachmentDispositionDict { get; private set; }

    public AttachmentConflictResolution AttachmentConflictResolution { get; private set; }

    public bool IgnoreExisting { get; private set; }

    /// <summary>
    /// True when no operation reports CanContinue as false, so an empty group also counts as able
    /// to continue.
    /// </summary>
    public bool CanContinue => operations.Count(o => o.CanContinue == false) is 0;

    public IEnumerable<AttachmentOperationAlert> Alerts =>
        operations.SelectMany(o => o.Alerts);

    public UrlUpdateType UrlUpdateType { get; private set; }

    private AttachmentCreationOperationGroup(
        Dictionary<string, AttachmentDisposition> attachmentDispositionDict,
        AttachmentConflictResolution attachmentConflictResolution,
        UrlUpdateType urlUpdateType = UrlUpdateType.FaviconAndAttachmentNameOnly,
        bool ignoreExisting = false)
    {
        // On Windows the dictionary is copied with case-insensitive keys, so paths differing only
        // in letter case resolve to one entry; the copy throws if the caller's keys collide under
        // that comparison.
        if (OperatingSystem.IsWindows())
        {
            AttachmentDispositionDict = new(
                attachmentDispositionDict,
                StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            // Elsewhere the caller's dictionary is kept by reference, so downgrades made in Init
            // are visible to the caller.
            AttachmentDispositionDict = attachmentDispositionDict;
        }

        AttachmentConflictResolution = attachmentConflictResolution;
        UrlUpdateType = urlUpdateType;
        IgnoreExisting = ignoreExisting;
    }

    /// <summary>
    /// Runs once from Create; the disposition check must come before operations are built, because
    /// each operation reads its disposition from the dictionary.
    /// </summary>
    private async Task Init(
        Guid clientId,
        IEnumerable<string> paths,
        NotificationManager notificationManager,
        Func<IAttachmentDestination> destinationCreationDelegate,
        UrlUpdateType urlUpdateType,
        string? proposedName)
    {
        // We check if any disposition type is Move                
        var sourcePathToEvaluate = AttachmentDispositionDict
            .Where(ad => ad.Value == AttachmentDisposition.InternalAndRemoveSource)
            .Select(ad => ad.Key)
            .ToList();

        // The loop ends at the first source that cannot be moved, so one alert is raised and later
        // move sources keep their disposition without being checked.
        foreach (var sourcePath in sourcePathToEvaluate)
        {
            if (File.Exists(sourcePath))
            {
                // We first make sure the file isn't marked as read only
                RemoveReadOnlyAttribute(sourcePath);

                if (CoreUtilities.CheckFileMoveOrDeleteState(sourcePath) is MoveOrDeleteState.Ready)
                {
                    continue;
                }

                await notificationManager.RaiseAlertAsync(
                    clientId,
                    Localization.GetText("Error.WarningTitle"),
                    Localization.GetText("Error.CopiedInsteadOfMovedFileMaybeLocked"));

                AttachmentDispositionDict[sourcePath] = AttachmentDisposition.InternalAndLeaveSource;
                logger.Error(
                    LogMessage.Create(
                        $"Unexpected exception while deleting {sourcePath}. " +
                        $"File may be read-only or in use by another application"));
                break;
            }
            else if (Directory.Exists(sourcePath))
            {
                // For a folder, the out parameter names the file that blocks the move and is used
                // only in the log message.
                if (CoreUtilities.CheckFolderMoveOrDeleteState(sourcePath, out var lockedFilePath) is not
                    MoveOrDeleteState.Ready)
                {
                    await notificationManager.RaiseAlertAsync(
                        clientId,
                        Localization.GetText("Error.WarningTitle"),
                        Localization.GetText("Error.CopiedInsteadOfMovedFileMaybeLocked"));

                    AttachmentDispositionDict[sourcePath] = AttachmentDisposition.InternalAndLeaveSource;
                    logger.Error(
                        LogMessage.Create(
                            $"Unexpected exception while deleting {lockedFilePath!}. " +
                            $"File may be read-only or in use by another application"));
                    break;
                }
            }
        }

        foreach (var path in paths)
        {
            // path might start with "file://", as it was retrieved from B4C's IDataObject.
            // In client apps other than the Client, this prefix will probably get removed at some point;
            // however this temporary work-around is here to make it work for now.

            var cleanedPath = path;

            if (cleanedPath.StartsWith("file://", StringComparison.InvariantCultureIgnoreCase))
            {
                cleanedPath = cleanedPath[7..];

                if (BackendPlatformInfo.IsWindows)
                {
                    if (cleanedPath.StartsWith("/", StringComparison.InvariantCultureIgnoreCase))
                    {
                        cleanedPath = cleanedPath[1..];
                    }

                    cleanedPath = cleanedPath.Replace("/", @"\");
                }
            }

            var destination = destinationCreationDelegate();

            // The lookup needs the cleaned path to be a key in the dictionary, or it throws; the
            // boolean argument is true for every disposition except External.
            var operation = new AttachmentCreationOperation(
                cleanedPath,
                AttachmentDispositionDict[cleanedPath] != AttachmentDisposition.External,
                urlUpdateType,
                proposedName)
                {
                    Destination = destination,
                };

            operations.Add(operation);

            // Only internal directories whose top-level operation can continue are expanded;
            // external directories stay a single operation.
            if (operation.CanContinue &&
                AttachmentDispositionDict[cleanedPath] != AttachmentDisposition.External &&
                operation.BasicAttachmentType == BasicAttachmentType.Directory)
            {
                // Locations are measured from the parent of the dropped folder, so they begin with
                // the folder's own name.
                var rootPathParent = new DirectoryInfo(cleanedPath).Parent!.FullName;

                // Breadth-first queue: files of the current folder are added before its
                // subfolders, and each subfolder is expanded after the folders queued before it.
                var directoryQueue = new Queue<string>();
                directoryQueue.Enqueue(cleanedPath);

                while (directoryQueue.Count > 0)
                {
                    var currentPath = directoryQueue.Dequeue();

                    // A folder that vanishes between enumeration and dequeue is logged and skipped
                    // rather than failing the whole group.
                    if (Directory.Exists(currentPath) is false)
                    {
                        logger.Warn(
                            LogMessage.Create(
                                $"Missing directory will be skipped: {currentPath}"));

                        continue;
                    }

                    foreach (var filePath in Directory.EnumerateFiles(currentPath))
                    {
                        // Names starting with a dot are skipped; for folders this also means their
                        // contents are never enumerated.
                        if (Path.GetFileName(filePath)[0] is not '.') // Skip candidates for temporary files
                        {
                            // Example: parent "C:\docs" and file "C:\docs\Proj\sub\a.txt" give
                            // "Proj\sub\a.txt", then "Proj/sub/a.txt"; when the parent already
                            // ends with a separator, as a drive root does, no extra character is
                            // skipped.
                            var location = filePath.Substring(
                                rootPathParent.EndsWith(Path.DirectorySeparatorChar) ?
                                    rootPathParent.Length : rootPathParent.Length + 1);

                            // We always use Linux path separators, even in URLs
                            if (Path.DirectorySeparatorChar == '\\')
                            {
                                location = location.Replace('\\', '/');
                            }

                            var subOperation = new AttachmentCreationOperation(
                                filePath, true, urlUpdateType, proposedName)
                            {
                                AttachmentLocation = location,
                                IsSubOperation = true,
                                Destination = destination,
                            };

                            // Locations longer than 150 characters are flagged but still added, so
                            // the flag reaches the group through the operation.
                            if (location.Length > 150) // We add some padding, because HTML adds a few chars in URLs
                            {
                                subOperation.FlagForExeedingMaxInternalFileNameLength();
                            }

                            operations.Add(subOperation);
                        }
                    }

                    foreach (var directoryPath in Directory.EnumerateDirectories(currentPath))
                    {
                        if (Path.GetFileName(directoryPath)[0] is not '.') // Skip candidates for temporary files
                        {
                            var location = directoryPath.Substring(
                                rootPathParent.EndsWith(Path.DirectorySeparatorChar) ?
                                    rootPathParent.Length : rootPathParent.Length + 1);

                            // We always use Linux path separators, even in URLs
                            if (Path.DirectorySeparatorChar == '\\')
                            {
                                location = location.Replace('\\', '/');
                            }

                            var subOperation = new AttachmentCreationOperation(
                                directoryPath, true, urlUpdateType, proposedName)
                            {
                                AttachmentLocation = location,
                                IsSubOperation = true,
                                Destination = destination,
                            };

                            if (location.Length > 150) // We add some padding, because HTML adds a few chars in URLs
                            {
                                subOperation.FlagForExeedingMaxInternalFileNameLength();
                            }

                            operations.Add(subOperation);

                            // Subfolders are both recorded as sub-operations and queued, so their
                            // contents are walked in a later pass.
                            directoryQueue.Enqueue(directoryPath);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The only way to obtain a group: the constructor sets up the dictionary and options, then
    /// Init is awaited before the instance is returned, so callers never see a half-built group.
    /// </summary>
    public static async Task<AttachmentCreationOperationGroup> Create(
        Guid clientId,
        IEnumerable<string> paths,
        Dictionary<string, AttachmentDisposition> attachmentDispositionDict,
        AttachmentConflictResolution attachmentConflictResolution,
        NotificationManager notificationManager,
        Func<IAttachmentDestination> destinationCreationDelegate,
        UrlUpdateType urlUpdateType = UrlUpdateType.FaviconAndAttachmentNameOnly,
        string? proposedName = null,
        bool ignoreExisting = false)
    {
        var res = new AttachmentCreationOperationGroup(
            attachmentDispositionDict,
            attachmentConflictResolution,
            urlUpdateType,
            ignoreExisting);

        await res.Init(
            clientId, paths, notificationManager, destinationCreationDelegate, urlUpdateType, proposedName);

        return res;
    }

    /// <summary>
    /// Removes the read-only attribute from a file if it's present.
    /// </summary>
    /// <param name="filePath">The path to the file</param>
    private static void RemoveReadOnlyAttribute(string filePath)
    {
        // Reads the current attributes and writes them back only when the read-only bit is set,
        // clearing just that bit.
        var attributes = File.GetAttributes(filePath);

        if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
        {
            attributes &= ~FileAttributes.ReadOnly;
            File.SetAttributes(filePath, attributes);
        }
    }
}
