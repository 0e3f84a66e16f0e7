/*
 * Deletes files and folders in the background, retrying the ones that fail. Callers add targets
 * under a lock on the shared list, and each add tries to start a worker. The _isRunning flag keeps
 * at most one worker looping at a time. The worker snapshots the list, attempts each target, drops
 * finished ones and may add their emptied parent folders. It then sleeps 500 ms until the list is
 * empty, and finally clears the flag.
 */
using WelreLio.Sys.Logging;

namespace Venus;

public class TempFileDeletionHelper
{
    private class DeletionTarget
    {
        public readonly string Path;
        public readonly bool DeleteParentFolderIfEmpty;

        public DeletionTarget(string path, bool deleteParentFolderIfEmpty)
        {
            Path = path;
            DeleteParentFolderIfEmpty = deleteParentFolderIfEmpty;
        }
    }

    private readonly List<DeletionTarget> _toDelete = new();
    private readonly object _isRunningLock = new();

    private static readonly ILogger logger = LogManager.GetLogger("Venus.Controls.TempFileDeletionHelper");
    
    private const int MAX_RETRIES = 10;

    public void QueueForDeletion(string path, bool deleteParentFolderIfEmpty = false)
    {
        var delete = new DeletionTarget(path, deleteParentFolderIfEmpty);
        
        lock (_toDelete)
        {
            _toDelete.Add(delete);
        }
        
        StartDeletionWorker();
    }

    private bool _isRunning = false;
    private void StartDeletionWorker()
    {
        lock (_isRunningLock)
        {
            if (_isRunning)
            {
                return;
            }
            
            _isRunning = true;
        }
        
        Task.Run(async () =>
        {
            // Counts exist only for this worker run and are keyed by path, so duplicate entries
            // for one path share a counter.
            var failCountsDict = new Dictionary<string, int>();
            while (true)
            {
                // Working on a copy lets QueueForDeletion keep adding targets while deletions run
                // outside the lock.
                var toDelete = new List<DeletionTarget>();
                lock (_toDelete)
                {
                    toDelete.AddRange(_toDelete);
                }

                var successes = new List<DeletionTarget>();
                foreach (var item in toDelete)
                {
                    try
                    {
                        // A path that is neither an existing file nor a directory counts as a
                        // success and simply leaves the queue. Directories are removed with their
                        // contents.
                        if (File.Exists(item.Path))
                        {
                            File.Delete(item.Path);
                        }
                        else if (Directory.Exists(item.Path))
                        {
                            Directory.Delete(item.Path, true);
                        }

                        successes.Add(item);
                    }
                    catch (Exception ex)
                    {
                        if (failCountsDict.ContainsKey(item.Path))
                        {
                            failCountsDict[item.Path]++;
                        }
                        else
                        {
                            failCountsDict[item.Path] = 1;
                        }

                        // A target gets up to 11 attempts: counts 1 to 10 keep it queued, and on
                        // the 11th failure it is logged and dropped.
                        if (failCountsDict[item.Path] > MAX_RETRIES)
                        {
                            logger.Info($"Failed to delete {item.Path} due to {ex.Message}. Maximum retries of {MAX_RETRIES} has been reached. This path will not be deleted.");
                            successes.Add(item);
                        }
                    }
                }

                var additional = new List<DeletionTarget>();
                foreach (var success in successes)
                {
                    if (success.DeleteParentFolderIfEmpty)
                    {
                        var parentFolder = Directory.GetParent(success.Path)?.FullName ?? string.Empty;
                        // Example: after /tmp/x/a.txt is deleted with the flag set, /tmp/x is
                        // added for the next pass only if it exists and is empty. A path with no
                        // parent gives an empty string, which Directory.Exists rejects, so nothing
                        // is added.
                        var hasChildren = !Directory.Exists(parentFolder) || Directory.EnumerateFileSystemEntries(parentFolder).Any();
                        if (!hasChildren)
                        {
                            var additionalDelete = new DeletionTarget(parentFolder, false);
                            additional.Add(additionalDelete);
                        }
                    }
                }

                lock (_toDelete)
                {
                    foreach (var success in successes)
                    {
                        // Remove matches by reference, so only the snapshot entries go and not
                        // later entries for the same path.
                        _toDelete.Remove(success);
                    }
                    _toDelete.AddRange(additional);
                }
                
                if (_toDelete.Count == 0)
                {
                    break;
                }
                
                await Task.Delay(500);
            }

            lock (_isRunningLock)
            {
                _isRunning = false;
            }
        });
    }
}
