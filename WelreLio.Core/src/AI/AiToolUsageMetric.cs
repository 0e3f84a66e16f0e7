namespace WelreLio.Core.AI;

using Microsoft.Extensions.Logging;

/// <summary>
/// Métriques d'utilisation d'un outil (tool call)
/// </summary>
public class AiToolUsageMetric
{
   /// <summary>
   /// ID unique de l'appel d'outil
   /// </summary>
   public string ToolCallId { get; set; }
   
   /// <summary>
   /// Nom de l'outil appelé
   /// </summary>
   public string ToolName { get; set; }
   
   /// <summary>
   /// Itération de l'agentic loop où l'outil a été appelé
   /// </summary>
   public int IterationNumber { get; set; }
   
   /// <summary>
   /// Statut de l'exécution
   /// </summary>
   public string Status { get; set; }
   
   /// <summary>
   /// Temps d'exécution en millisecondes
   /// </summary>
   public int ExecutionTimeMs { get; set; }
   
   /// <summary>
   /// Taille (chars) du résultat relancé dans le prompt au tour suivant.
   /// </summary>
   public int ReplayPayloadChars { get; set; }
   
   /// <summary>
   /// Estimation des tokens du payload relancé.
   /// </summary>
   public int ReplayPayloadEstimatedTokens { get; set; }
   
   /// <summary>
   /// Indique si l'exécution a réussi
   /// </summary>
   public bool IsSuccess { get; set; }
   
   /// <summary>
   /// Indique si l'outil a été bloqué
   /// </summary>
   public bool WasBlocked { get; set; }
}
