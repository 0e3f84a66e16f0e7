/*
 * Exception raised with the details of a refused AI request, copying each constructor argument
 * into a read-only property.
 */
namespace WelreLio.Core.AI;

public class AiQuotaExceededException : Exception
{
    public string? DenialReason { get; }
    public List<AiQuotaWindow>? QuotaWindows { get; }
    public bool IsGloballyDisabled { get; }
    public bool IsUserBlocked { get; }
    public DateTime? BlockExpiry { get; }

    /// <summary>
    /// The denial reason also becomes the exception's Message through the base constructor; when
    /// only a reason is given, windows and expiry are null and both flags are false.
    /// </summary>
    public AiQuotaExceededException(
        string? denialReason,
        List<AiQuotaWindow>? windows = null,
        bool isGloballyDisabled = false,
        bool isUserBlocked = false,
        DateTime? blockExpiry = null) : base(denialReason)
    {
        DenialReason = denialReason;
        QuotaWindows = windows;
        IsGloballyDisabled = isGloballyDisabled;
        IsUserBlocked = isUserBlocked;
        BlockExpiry = blockExpiry;
    }
}
