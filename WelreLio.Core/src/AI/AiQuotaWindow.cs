/*
 * Describes one quota window: key, label, usage fraction, reset time, and display text for the
 * current value and the limit.
 */
namespace WelreLio.Core.AI;

public class AiQuotaWindow
{
    public string? Key { get; set; }
    public string? Label { get; set; }
    public double UsageFraction { get; set; }
    public DateTime? ResetsAt { get; set; }
    public string? CurrentDisplay { get; set; }
    public string? LimitDisplay { get; set; }
}
