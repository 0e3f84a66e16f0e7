namespace VulcanShared.Control;

/// <summary>
/// A brain or attachment folder that is locked (read-only / "locked" flag) cannot be written;
/// these helpers find and clear that flag.
/// </summary>
public static class DirectoryLockChecker
{
    public static bool IsDirectoryLocked(string path) =>
        Directory.Exists(path) && new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReadOnly);

    /// <summary>Clears the folder's read-only flag; true when it was set and is now cleared.</summary>
    public static bool TryUnlockDirectory(string path)
    {
        try
        {
            if (!IsDirectoryLocked(path))
                return false;
            var directory = new DirectoryInfo(path);
            directory.Attributes &= ~FileAttributes.ReadOnly;
            directory.Refresh();
            return !directory.Attributes.HasFlag(FileAttributes.ReadOnly);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
