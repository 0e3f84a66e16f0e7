namespace VulcanShared.Model.RemoteSearch;

/// <summary>
/// Progress report sent while indexing. The counts give progress for each entity kind.
/// </summary>
public class IndexingUpdate
{
    public IndexingUpdateType IndexingUpdateType { get; set; }
    public int Thoughts { get; set; } // out of the total
    public int Links { get; set; } // out of the total
    public int Attachments { get; set; } // out of the total
    public string? Status { get; set; }

    // In case of error
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Meaningful only together with ErrorMessage. It is 0 when no error was set.
    /// </summary>
    public int ErrorCode { get; set; }
}
