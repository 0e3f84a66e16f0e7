/*
 * Bundles what one proxied AI call needs: provider, model, messages, tools, generation settings
 * and request metadata. Temperature defaults to 1.0 and BrainId to Guid.Empty, while Messages and
 * Tools are null until a caller sets them.
 */
namespace WelreLio.Core.AI;

public class AiProxyRequest
{
    public string ProviderId { get; set; } = null!;
    public string ModelId { get; set; } = null!;
    public List<AiMessage> Messages { get; set; } = null!;
    public List<AiTool> Tools { get; set; } = null!;
    public double Temperature { get; set; } = 1.0;
    public int? MaxTokens { get; set; }
    public string? SystemPrompt { get; set; }
    public int? ReasoningEffort { get; set; }
    public bool EnableWebSearch { get; set; }
    public string? RequestGroupId { get; set; }
    public Guid BrainId { get; set; } = Guid.Empty;
    public AiProviderContinuationState? ProviderContinuationState { get; set; }
    public List<AiToolUsageMetric>? PendingToolUsageMetrics { get; set; }
}
