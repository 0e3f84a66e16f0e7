/*
 * Carries the brain id, request group id, continuation state and pending tool metrics, the same
 * four fields AiProxyRequest also holds.
 */
namespace WelreLio.Core.AI;

public class AiRequestMetadata
{
    public Guid BrainId { get; set; }
    public string? RequestGroupId { get; set; }
    public AiProviderContinuationState? ProviderContinuationState { get; set; }
    public List<AiToolUsageMetric>? PendingToolUsageMetrics { get; set; }
}
