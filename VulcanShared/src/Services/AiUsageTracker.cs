using WelreLio.Core.AI;

namespace VulcanShared.Services;

/// <summary>
/// The user's AI quota as last reported (by the quota check, a finished chat, or a refusal),
/// kept for the session; cleared when the user switches to an own API key.
/// </summary>
public class AiUsageTracker
{
    /// <summary>Null until the quota has been reported.</summary>
    public AiQuotaStatus? CurrentStatus { get; private set; }

    public void UpdateFromStatus(AiQuotaStatus status) => CurrentStatus = status;

    public void UpdateFromQuotaWindows(List<AiQuotaWindow> quotaWindows)
    {
        CurrentStatus ??= new AiQuotaStatus { Allowed = true };
        CurrentStatus.Windows = quotaWindows;
    }

    public void SetQuotaDenied(string? denialReason, List<AiQuotaWindow>? quotaWindows, bool isGloballyDisabled, bool isUserBlocked, DateTime? blockExpiry) =>
        CurrentStatus = new AiQuotaStatus
        {
            Allowed = false,
            DenialReason = denialReason,
            Windows = quotaWindows ?? [],
            IsGloballyDisabled = isGloballyDisabled,
            IsUserBlocked = isUserBlocked,
            BlockExpiry = blockExpiry
        };

    public void Reset() => CurrentStatus = null;

    public bool IsLimitReached => CurrentStatus is { Allowed: false };

    /// <summary>The fullest window's usage, 0..1; 0 when none is known.</summary>
    public double HighestUsagePercentage => MostConsumedQuotaWindow?.UsageFraction ?? 0;

    public bool IsApproachingLimit => !IsLimitReached && HighestUsagePercentage >= 0.8;

    public string? MostConsumedWindowLabel => MostConsumedQuotaWindow?.Label;

    /// <summary>The label lower-cased, for "You have used your {0} quota."</summary>
    public string? MostConsumedWindow => MostConsumedWindowLabel?.ToLowerInvariant();

    public DateTime? MostConsumedWindowResetsAt => MostConsumedQuotaWindow?.ResetsAt;

    private AiQuotaWindow? MostConsumedQuotaWindow => CurrentStatus?.Windows?.MaxBy(w => w.UsageFraction);
}
