using System.Runtime.Serialization;

namespace WelreLio.Core.Response;

/// <summary>
/// Reports sync progress: whether the server merge succeeded, whether a delta is ready, whether
/// sync failed, and the delta's compressed and uncompressed lengths.
/// </summary>
public class SyncStatusResponse : Response<SyncStatusResponse>
{
    [DataMember(Name = "IsServerMergeSuccessful")]
    public bool IsServerMergeSuccessful { get; set; }

    [DataMember(Name = "IsDeltaReady")]
    public bool IsDeltaReady { get; set; }

    [DataMember(Name = "SyncHasFailed")]
    public bool SyncHasFailed { get; set; }

    [DataMember(Name = "DeltaCompressedLength")]
    public long DeltaCompressedLength { get; set; }

    [DataMember(Name = "DeltaUncompressedLength")]
    public long DeltaUncompressedLength { get; set; }

    /// <summary>
    /// The parameter order differs from the property order: syncHasFailed comes first and
    /// isServerMergeSuccessful last, so positional callers must follow this signature. Both lengths
    /// are long values copied as given.
    /// </summary>
    public static SyncStatusResponse CreateSuccess(bool syncHasFailed, bool isDeltaReady, long deltaCompressedLength,
        long deltaUncompressedLength, bool isServerMergeSuccessful)
    {
        return new SyncStatusResponse
        {
            SyncHasFailed = syncHasFailed,
            IsDeltaReady = isDeltaReady,
            DeltaCompressedLength = deltaCompressedLength,
            DeltaUncompressedLength = deltaUncompressedLength,
            IsServerMergeSuccessful = isServerMergeSuccessful
        };
    }
}
