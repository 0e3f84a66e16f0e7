/*
 * Carries a provider key, a continuation id, a stored flag and a UTC creation time.
 */
namespace WelreLio.Core.AI;

public class AiProviderContinuationState
{
    public string? ProviderKey { get; set; } = null!;
    public string? ContinuationId { get; set; } = null!;
    public bool? IsStored { get; set; }
    public DateTime? CreatedAtUtc { get; set; }
}
