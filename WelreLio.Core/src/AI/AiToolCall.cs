namespace WelreLio.Core.AI;

using System.Text.Json;

/// <summary>
/// Appel d'outil invoqué par l'IA
/// </summary>
public class AiToolCall
{
   /// <summary>
   /// ID unique de l'appel
   /// </summary>
   public string Id { get; set; }
   
   /// <summary>
   /// Nom de l'outil à invoquer
   /// </summary>
   public string Name { get; set; }
   
   /// <summary>
   /// Paramètres de l'appel (JSON)
   /// </summary>
   public JsonElement Parameters { get; set; }
}
