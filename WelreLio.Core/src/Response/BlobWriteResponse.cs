namespace WelreLio.Core.Response;

/// <summary>
/// Result of a blob write, carrying the length the caller reports through CreateSuccess.
/// </summary>
public class BlobWriteResponse : Response<BlobWriteResponse>
{
    public long Length { get; private set; }

    public static BlobWriteResponse CreateSuccess(long length)
    {
        return new BlobWriteResponse
        {
            Length = length
        };
    }
}
