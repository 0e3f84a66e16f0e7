/*
 * Records one filesystem entry: its location, its last modification time, and whether it is a
 * directory.
 */
namespace Deku.Services
{
    public class DirectoryStateEntity
    {
        public string Location { get; set; }
        public DateTime FileModificationDateTime { get; set; }
        public bool IsDirectory { get; set; }

        public DirectoryStateEntity(string location, DateTime fileModificationDateTime, bool isDirectory)
        {
            Location = location;
            FileModificationDateTime = fileModificationDateTime;
            IsDirectory = isDirectory;
        }
    }
}
