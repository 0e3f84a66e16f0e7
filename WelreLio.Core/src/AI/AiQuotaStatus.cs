/*
 * Outcome of a quota check: an Allowed flag plus the same reason, window, block and expiry fields
 * that AiQuotaExceededException carries.
 */
namespace WelreLio.Core.AI;

public class AiQuotaStatus
{
    public bool Allowed { get; set; }
    public string? DenialReason { get; set; }
    public List<AiQuotaWindow> Windows { get; set; }
    public bool IsGloballyDisabled { get; set; }
    public bool IsUserBlocked { get; set; }
    public DateTime? BlockExpiry { get; set; }
}
