/*
 * Pairs a file path with the kind of file system change reported for it.
 */
using WelreLio.Core.Model;

namespace WelreLio.Client;

public class FileSystemEvent
{
    public string FilePath { get; set; }
    public FileSystemEventType EventType { get; set; }
}
