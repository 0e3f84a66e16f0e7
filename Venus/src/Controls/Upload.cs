/*
 * Tracks one browser-selected file on its way to a local path: the filtered name, the target path,
 * the bytes written, the status, and display strings built from them. Uploader reads BrowserFile
 * and the token, and writes BytesSaved and UploadStatus as it copies. Cancel both marks the entry
 * and trips the token that the copy loop checks.
 */
using System.IO;
using System.Threading;
using Microsoft.AspNetCore.Components.Forms;
using WelreLio.Sys;

namespace Venus.Controls;

public class Upload
{
    internal CancellationTokenSource CancellationTokenSource { get; } = new();

    public IBrowserFile BrowserFile { get; }

    public string Name { get; }

    public string LocalPath { get; }

    public long Size => BrowserFile.Size;

    public long BytesSaved { get; set; }

    public UploadStatus UploadStatus { get; set; }

    /// <summary>
    /// Transferring gives a whole percentage, for example 2,500 of 10,000 bytes gives 25 and then
    /// "25%". Most other states return raw HTML icon markup, so the caller must render it as
    /// markup. Any state not listed falls back to its enum name.
    /// </summary>
    public string ReportStatus => UploadStatus switch
    {
        UploadStatus.Transferring => ((float) BytesSaved * 100 / Size).ToString("N0") + "%",
        UploadStatus.Pending => "<i class=\"fas fa-hourglass\"/>",
        UploadStatus.Complete => "<i class=\"fas fa-check-circle text-vapp-accent-success\"/>",
        UploadStatus.Cancelled => "<i class=\"fas fa-exclamation-circle text-vapp-accent-danger\"/>",
        UploadStatus.Rejected => "<i class=\"fas fa-exclamation-triangle text-vapp-accent-danger\"/>",
        _ => UploadStatus.ToString()
    };

    public string RowClass
    {
        get
        {
            string rowClass = IsSelected ? "cursor-default bg-vapp-btn-selected text-vapp-text-on-accent border-vapp-border border-b" : "";
            // The strike-through is appended even when the row is not selected, and then the
            // result starts with a space.
            if (UploadStatus is UploadStatus.Cancelled or UploadStatus.Rejected)
            {
                rowClass += " line-through";
            }
            return rowClass;
        } 
    }

    public bool IsSelected { get; set; }

    public Upload(IBrowserFile browserFile, string destinationPath)
    {
        BrowserFile = browserFile;
        // The name is filtered once here, and LocalPath is built from the filtered name, so both
        // stay consistent.
        Name = Utils.FilterIllegalFilenameCharacters(BrowserFile.Name, false, true);
        LocalPath = Path.Combine(Utils.FilterIllegalPathCharacters(destinationPath), Name);
        BytesSaved = 0;
        UploadStatus = UploadStatus.Pending;
    }

    public void Cancel()
    {
        // The status is set before the token is tripped, so Uploader's check after the copy
        // already sees Cancelled.
        UploadStatus = UploadStatus.Cancelled;
        CancellationTokenSource.Cancel();
    }
}
