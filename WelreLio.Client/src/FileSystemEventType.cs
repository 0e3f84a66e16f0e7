/*
 * Names the three kinds of file system change: created, deleted and modified.
 */
namespace WelreLio.Client
{
    public enum FileSystemEventType
    {
        Created,
        Deleted,
        Modified
    }
}
