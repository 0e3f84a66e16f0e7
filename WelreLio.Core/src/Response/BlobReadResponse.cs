using System;
using System.IO;
using System.Threading.Tasks;

namespace WelreLio.Core.Response;

/// <summary>
/// Result of a blob read: either a found blob with its stream, modification time and optional path,
/// or a not-found result with no stream. The caller owns the stream and releases it through
/// DisposeAsync.
/// </summary>
public class BlobReadResponse : Response<BlobReadResponse>, IAsyncDisposable
{
    public Stream Stream { get; private set; }

    public bool BlobExists { get; private set; }
    
    public DateTime Modified { get; private set; }

    public string FilePath { get; private set; }

    public static BlobReadResponse CreateSuccess(Stream stream, DateTime modified, string filePath = null)
    {
        return new BlobReadResponse
        {
            BlobExists = true, Stream = stream, Modified = modified, FilePath = filePath
        };
    }

    public static BlobReadResponse CreateNotFound()
    {
        return new BlobReadResponse
        {
            BlobExists = false
        };
    }

    /// <summary>
    /// A not-found result never has a stream, so the null check lets callers dispose every result
    /// the same way.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Stream != null)
        {
            await Stream.DisposeAsync();
        }
    }

    /// <summary>
    /// Only a Stream argument changes state, and it also marks the blob as existing; any other
    /// object is ignored.
    /// </summary>
    public override void AddData(object data)
    {
        if (data is Stream)
        {
            BlobExists = true;
            Stream = (Stream)data;
        }
    }
}
