namespace WelreLio.Core.AI;

/// <summary>
/// Informations d'utilisation des tokens
/// </summary>
public class AiUsage
{
   public int InputTokens { get; set; }
   public int OutputTokens { get; set; }
   public int? CachedInputTokens { get; set; }
   public int ReasoningTokens { get; set; }
   
   /// <summary>
   /// Cached and reasoning tokens are not added here; for 1,000 input and 200 output tokens the
   /// total is 1,200.
   /// </summary>
   public int TotalTokens => InputTokens + OutputTokens;
}

/// <summary>
/// Rapport d'utilisation complet pour la facturation
/// </summary>
public class AiUsageReport
{
   /// <summary>
   /// Same counters as the usage class, plus routing, tool and context fields for billing; it has
   /// no computed total of its own.
   /// </summary>
   public int InputTokens { get; set; }
   public int OutputTokens { get; set; }
   public int? CachedInputTokens { get; set; }
   public int ReasoningTokens { get; set; }
   public string? ModelId { get; set; }
   public string? StopReason { get; set; }
   public int ToolCallCount { get; set; }
   public int IterationCount { get; set; }
   /// <summary>
   /// Set per request, so one flag covers every iteration of the loop.
   /// </summary>
   public bool WebSearchUsed { get; set; }
   
   /// <summary>
   /// Platform d'exécution
   /// </summary>
   public AiPlatform Platform { get; set; }
   
   /// <summary>
   /// Version du client
   /// </summary>
   public string? ClientVersion { get; set; }
   
   /// <summary>
   /// Brain contextuel
   /// </summary>
   public Guid BrainId { get; set; }
   
   /// <summary>
   /// Identifiant de groupe pour les demandes groupées
   /// </summary>
   public string? RequestGroupId { get; set; }
}
