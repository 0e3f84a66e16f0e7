namespace WelreLio.Core.AI;

using System.Text.Json.Serialization;

/// <summary>
/// Types d'événements streaming pour l'IA
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AiStreamEventType
{
   /// <summary>
   /// Début d'un item de sortie (message ou appel fonction)
   /// </summary>
   OutputItemAdded,
   
   /// <summary>
   /// Delta de texte généré
   /// </summary>
   ContentDelta,
   
   /// <summary>
   /// Réflexion IA
   /// </summary>
   ThinkingDelta,

   /// <summary>
   ///  Reflexion IA complete 
   /// </summary>
   ThinkingDone,
   
   /// <summary>
   /// Délimitation du contenu
   /// </summary>
   ContentStart,
   
   /// <summary>
   /// Délimitation du contenu
   /// </summary>
   ContentDone,
   
   
   /// <summary>
   /// Exécution d'un outil en cours
   /// </summary>
   ToolInProgress,
   
   /// <summary>
   /// Réponse complete
   /// </summary>
   ResponseComplete,
   
   /// <summary>
   /// Fin d'un item de sortie
   /// </summary>
   OutputItemDone,
   
   /// <summary>
   /// Citations détectées
   /// </summary>
   Citations,
   
   /// <summary>
   /// Citation inline
   /// </summary>
   Citation,
   
   /// <summary>
   /// Activité de recherche web
   /// </summary>
   WebActivity,
   
}
