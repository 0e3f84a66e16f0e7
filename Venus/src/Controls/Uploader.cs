/*
 * Copies pending browser uploads to disk one at a time and reports progress through callbacks.
 * TransferPendingUploads lets only one loop run per instance, walks a snapshot of the Pending
 * uploads, skips targets that already hold data, and hands each copy to CopyToAsync. Two tokens
 * can stop a copy. The instance-wide CancellationTokenSource ends the whole run, while each
 * Upload's own token ends just that file, whose output is then queued for deletion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Venus.Controls;

public class Uploader
{
    private readonly object _uploadLock = new();
    private TempFileDeletionHelper _tempFileDeletionHelper;

    /// <summary>
    /// This source is created once and never replaced, so once it is cancelled it stays cancelled
    /// for this instance.
    /// </summary>
    public CancellationTokenSource CancellationTokenSource { get; } = new();

    private bool _isUploading;
    public bool IsUploading => _isUploading && !CancellationTokenSource.IsCancellationRequested;

    public Uploader(TempFileDeletionHelper tempFileDeletionHelper)
    {
        _tempFileDeletionHelper = tempFileDeletionHelper;
    }

    public async Task TransferPendingUploads(List<Upload> uploads, Action update, Action onAllUploadsCancelled)
    {
        lock (_uploadLock)
        {
            // A call made while a run is in progress returns at once and touches nothing, so
            // uploads it would have handled stay Pending.
            if (_isUploading)
                return;
            
            _isUploading = true;
        }

        try
        {
            // ToList takes a snapshot, so uploads that become Pending after this point wait for a
            // later call.
            var pendingUploads = uploads.Where(upload => upload.UploadStatus == UploadStatus.Pending).ToList();
            foreach (var upload in pendingUploads)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(upload.LocalPath));
                
                upload.UploadStatus = UploadStatus.Transferring;

                using var stream = upload.BrowserFile.OpenReadStream(upload.Size);
                
                // An existing non-empty file is never overwritten; the upload is marked Cancelled
                // and skipped. An existing empty file falls through and is overwritten.
                if (File.Exists(upload.LocalPath) && new FileInfo(upload.LocalPath).Length != 0)
                {
                    upload.UploadStatus = UploadStatus.Cancelled;
                    update?.Invoke();
                    continue;
                }
                
                using var filestream = new FileStream(upload.LocalPath, FileMode.Create);

                var sw = Stopwatch.StartNew();

                await CopyToAsync(stream, filestream, upload.Size, (current, total) =>
                {
                    upload.BytesSaved = current;
                    
                    // This throttles UI updates to about one every 500 ms, while BytesSaved is
                    // still updated after each chunk.
                    if (sw.ElapsedMilliseconds > 500)
                    {
                        update?.Invoke();
                        sw.Restart();
                    }
                }, CancellationTokenSource.Token, upload.CancellationTokenSource.Token);

                upload.UploadStatus = upload.CancellationTokenSource.IsCancellationRequested || CancellationTokenSource.IsCancellationRequested ?
                    UploadStatus.Cancelled : UploadStatus.Complete;
                
                update?.Invoke();
                
                // If both tokens are set, this branch wins and the loop moves on. The next upload
                // then copies nothing, because CopyToAsync's loop condition fails at once, and
                // ends Cancelled.
                if (upload.CancellationTokenSource.IsCancellationRequested)
                {
                    _tempFileDeletionHelper.QueueForDeletion(upload.LocalPath, true);
                }
                else if (CancellationTokenSource.IsCancellationRequested)
                {
                    onAllUploadsCancelled?.Invoke();
                    return;
                }
            }
        }
        finally
        {
            // This runs on every exit, including the early return and any exception, so a later
            // call can start again.
            lock (_uploadLock)
            {
                _isUploading = false;
            }
        }
    }

    private async Task CopyToAsync(Stream source, Stream destination, long sourceLength, Action<long, long> progress, CancellationToken allUploadsCancellationToken, CancellationToken uploadCancellationToken)
    {
        var bufferSize = 81920;
        var buffer = new byte[bufferSize];

        // A negative length is derived from a seekable stream, for example Length 1000 at Position
        // 200 gives 800.
        if (sourceLength < 0L && source.CanSeek)
        {
            sourceLength = source.Length - source.Position;
        }

        var totalBytesCopied = 0L;

        progress?.Invoke(totalBytesCopied, sourceLength);

        // Starting at -1 lets the loop enter for the first read.
        var bytesRead = -1;
        while (bytesRead != 0 && !allUploadsCancellationToken.IsCancellationRequested && !uploadCancellationToken.IsCancellationRequested)
        {
            // No token is passed to the read, so a cancel takes effect only after the current read
            // finishes.
            bytesRead = await source.ReadAsync(buffer, 0, buffer.Length);

            // A per-upload cancel drops the bytes just read without writing them.
            if (uploadCancellationToken.IsCancellationRequested)
            {
                // switch to post operations
                break;
            }

            if (bytesRead == 0 || allUploadsCancellationToken.IsCancellationRequested)
            {
                break;
            }

            await destination.WriteAsync(buffer, 0, bytesRead);
            totalBytesCopied += bytesRead;
            
            progress?.Invoke(totalBytesCopied, sourceLength);
        }

        // The final total is reported once more after the loop; nothing is reported when zero
        // bytes were copied.
        if (totalBytesCopied > 0)
        {
            progress?.Invoke(totalBytesCopied, sourceLength);
        }
    }
}
