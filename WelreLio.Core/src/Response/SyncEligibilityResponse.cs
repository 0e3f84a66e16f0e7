using System.Runtime.Serialization;
using WelreLio.Core.Model;

namespace WelreLio.Core.Response;

/// <summary>
/// Answers whether syncing is allowed and, if not, why. Both factories leave Status at the base
/// default, so an ineligible answer is not an error response.
/// </summary>
public class SyncEligibilityResponse : Response<SyncEligibilityResponse>
{
    [DataMember(Name = "CanSync")]
    public bool CanSync { get; set; }

    [DataMember(Name = "FailReason")]
    public SyncFailReason FailReason { get; set; }

    /// <summary>
    /// FailReason keeps its default value here, so callers should check CanSync before reading it.
    /// </summary>
    public static SyncEligibilityResponse CreateEligible()
    {
        return new SyncEligibilityResponse
        {
            CanSync = true
        };
    }

    public static SyncEligibilityResponse CreateIneligible(SyncFailReason reason)
    {
        return new SyncEligibilityResponse
        {
            CanSync = false,
            FailReason = reason
        };
    }
}
