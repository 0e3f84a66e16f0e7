namespace WelreLio.Core.AI;

using System.Text.Json;

/// <summary>
/// Définition d'un outil (provider-agnostic)
/// </summary>
public class AiTool
{
   /// <summary>
   /// Nom de l'outil
   /// </summary>
   public string Name { get; set; }
   
   /// <summary>
   /// Description de ce que fait l'outil
   /// </summary>
   public string Description { get; set; }
   
   /// <summary>
   /// Schéma JSON des paramètres
   /// </summary>
   public JsonDocument? InputSchema { get; set; }
}
