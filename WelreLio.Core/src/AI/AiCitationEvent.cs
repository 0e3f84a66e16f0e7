namespace WelreLio.Core.AI;

using System.Text.Json;

/// <summary>
/// Citation inline émise pendant le streaming
/// </summary>
public class AiCitationEvent : AiStreamEvent
{
   /// <summary>
   /// Fixes the event type at construction so every citation reports Citation without the caller
   /// setting it.
   /// </summary>
   public AiCitationEvent()
   {
      EventType = AiStreamEventType.Citation;
   }
   
   public string Url { get; set; }
   public string Title { get; set; }
   public int StartIndex { get; set; }
   public int EndIndex { get; set; }
}
