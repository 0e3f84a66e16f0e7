using System.Security.Claims;
using WelreLio.Core.Model;

namespace WelreLio.Cloud.Core.Model;

/// <summary>
/// <para>
/// A logic session is a connection to the cloud base,
/// with a specific IP address, client version and platform.
/// </para>
/// </summary>
public sealed class UserSession
{
    /// <summary>
    /// <para>Maximum number of recently seen IP addresses retained per user.</para>
    /// </summary>
    public const int MAX_RECENT_IP_ADDRESSES = 3;

    /// <summary>
    /// Parameterless constructor for serializers. It leaves Id empty and RecentIpAddresses null.
    /// </summary>
    public UserSession()
    {

    }

    /// <summary>
    /// <para>Creates a session for the given IP address.</para>
    /// </summary>
    private UserSession(string ipAddress)
    {
        // Started and LastActivity take separate UtcNow reads, so they can differ by a few ticks.
        Id = Guid.NewGuid();
        Started = DateTime.UtcNow;
        LastActivity = DateTime.UtcNow;
        // Seeds IpAddress and RecentIpAddresses. On a fresh session the return value is always
        // true and is ignored.
        RegisterIpAddress(ipAddress);
    }

    /// <summary>
    /// <para>Unique number for this session.</para>
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// <para>Creation date and time.</para>
    /// </summary>
    public DateTime Started { get; set; }

    /// <summary>
    /// <para>Last activity date and time. Can be either heartbeat or real activity.</para>
    /// </summary>
    public DateTime LastActivity { get; set; }

    /// <summary>
    /// <para>Last real cloud activity date and time (Push, Pull).</para>
    /// </summary>
    public DateTime LastRealActivity { get; set; }

    /// <summary>
    /// <para>
    /// We will store this in the database.<br />
    /// The status will lock the session for this user.
    /// </para>
    /// </summary>
    public string IpAddress { get; set; }

    /// <summary>
    /// <para>
    /// Up to <see cref="MAX_RECENT_IP_ADDRESSES"/> distinct recently seen IP addresses, MRU first.
    /// Persisted alongside the access token so concurrency checks survive an NAT / proxy path change between requests.
    /// </para>
    /// </summary>
    public List<string>? RecentIpAddresses { get; set; }

    /// <summary>
    /// <para>True if this is a web-session (vulcan), else it's a logic session.</para>
    /// </summary>
    public bool IsWebClient { get; set; }

    /// <summary>
    /// <para>True if we still have an active session for the user.</para>
    /// </summary>
    public bool IsActiveConcurrent { get; set; }

    /// <summary>
    /// <para>User to which we assigned this session - can be null if this is a free session.</para>
    /// </summary>
    public Guid? UserId { get; set; }

    /// <summary>
    /// <para>The type of WelreLio account that is associated with this session.</para>
    /// <para>In other words, the current logged-in user has an Email, Free or Pro account.</para>
    /// </summary>
    public AccountType AccountType { get; set; }

    /// <summary>
    /// <para>
    /// Records <paramref name="newIpAddress"/> at the head of the recent-IP list.
    /// On IP change, the previous <see cref="IpAddress"/> is retained as the newest entry.
    /// Returns true if this seems to be a suspicious change on the well balance of things.
    /// </para>
    /// </summary>
    public bool RegisterIpAddress(string newIpAddress)
    {
        // IpAddress is overwritten before the list is rebuilt, so it always equals the head of
        // RecentIpAddresses.
        string previous = IpAddress;
        IpAddress = newIpAddress;
        List<string>? before = RecentIpAddresses;
        if (before == null && previous != null)
            before = [previous];
        // The address counts as suspicious only when it is absent from the list. A null list with no
        // previous IpAddress makes every address suspicious.
        bool isSuspicious = before == null || !before.Contains(newIpAddress);

        // The new address goes first, which keeps the list ordered most recent first.
        List<string> list = new List<string>(MAX_RECENT_IP_ADDRESSES) { newIpAddress };
        if (before != null)
        {
            foreach (string x in before)
            {
                // The list is capped at 3. With [A,B,C], registering D gives [D,A,B] and drops C.
                if (list.Count >= MAX_RECENT_IP_ADDRESSES)
                    break;

                // Duplicates are skipped, so re-registering B on [A,B,C] gives [B,A,C].
                if (x != newIpAddress)
                    list.Add(x);
            }
        }
        // A new list replaces the old one rather than changing it in place.
        RecentIpAddresses = list;

        return isSuspicious;
    }

    /// <summary>
    /// <para>Returns the known IP addresses for this user.</para>
    /// </summary>
    public IEnumerable<string> GetKnownIpAddresses()
    {
        // A non-empty recent list takes priority over the single IpAddress.
        List<string>? list = RecentIpAddresses;
        if (list is { Count: > 0 })
        {
            return list;
        }

        // Falls back to IpAddress for sessions whose recent list was never populated.
        if (IpAddress != null)
        {
            return [IpAddress];
        }

        // Returns an empty sequence, never null.
        return [];
    }

    /// <summary>
    /// <para>Create a logic session for a given IP address.</para>
    /// </summary>
    public static UserSession NewLogicSession(string ipAddress)
    {
        // The Id is a fresh Guid.
        return new(ipAddress) { IsWebClient = false };
    }

    /// <summary>
    /// <para>Create a vulcan session for a given IP address.</para>
    /// </summary>
    public static UserSession NewVulcanSession(string ipAddress, Guid clientId)
    {
        // The generated Id is replaced by the caller's clientId, so the same client keeps the same
        // session Id.
        return new(ipAddress) { IsWebClient = true, Id = clientId };
    }
}
