namespace WelreLio.Cloud.Core;

/// <summary>
/// The licence an enterprise (TeamBrain) server runs under: who holds it, until when, for which
/// hosts and how many users of each kind.
/// </summary>
public class TeamBrainLicense
{
    public string OrganizationName { get; set; }
    public DateTime ExpiryDateTime { get; set; }
    public string ApiHostName { get; set; }
    public string AppHostName { get; set; }
    public int NamedReadWriteUserCount { get; set; }
    public int ConcurrentReadWriteUserCount { get; set; }
    public int NamedReadOnlyUserCount { get; set; }
    public int ConcurrentReadOnlyUserCount { get; set; }
}
