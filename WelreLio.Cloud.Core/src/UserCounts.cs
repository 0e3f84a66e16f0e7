namespace WelreLio.Cloud.Core;

/// <summary>
/// Users counted against a TeamBrainLicense, by kind.
/// </summary>
public class UserCounts
{
    public int NamedReadWriteUserCount { get; set; }
    public int ConcurrentReadWriteUserCount { get; set; }
    public int NamedReadOnlyUserCount { get; set; }
    public int ConcurrentReadOnlyUserCount { get; set; }
}
