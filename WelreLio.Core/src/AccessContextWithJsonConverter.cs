/*
 * Reads and writes AccessContext as a flat JSON object of seven named properties. Reading parses
 * both ids from Guid strings and AccessType and ActorType from integers, and falls back to a User
 * actor when ActorType is absent, so JSON without it still loads. GroupIds is neither written nor
 * read, so a round trip always yields an empty group list.
 */
using System;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WelreLio.Core
{
  public partial struct AccessContext
  {
    private class CustomJsonConverter : JsonConverter
    {
      public override bool CanConvert( Type objectType )
      {
        return typeof( AccessContext ).IsAssignableFrom( objectType );
      }

      public override object ReadJson( JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer )
      {
        JObject jObject = JObject.Load( reader );
        // A missing property makes the indexer return null and the conversion fail, so every field
        // except ActorType is required.
        Guid userId = Guid.Parse( jObject[ "UserId" ].Value<string>() );
        string accountKey = jObject[ "AccountKey" ].Value<string>();
        Guid brainId = Guid.Parse( jObject[ "BrainId" ].Value<string>() );
        string brainKey = jObject[ "BrainKey" ].Value<string>();
        Model.AccessType accessType = ( Model.AccessType )jObject[ "AccessType" ].Value<int>();
        bool allowPro = jObject[ "AllowPro" ].Value<bool>();
        Model.ModificationLog.ActorType actorType = Model.ModificationLog.ActorType.User;
        if( jObject[ "ActorType" ] is not null )
          actorType = ( Model.ModificationLog.ActorType )jObject[ "ActorType" ].Value<int>();
        return new AccessContext( userId, accountKey, brainId, brainKey, accessType, allowPro, new List<Guid>(), actorType );
      }

      public override void WriteJson( JsonWriter writer, object value, JsonSerializer serializer )
      {
        AccessContext ac = ( AccessContext )value;

        writer.WriteStartObject();

        writer.WritePropertyName( "UserId" );
        serializer.Serialize( writer, ac.UserId );

        writer.WritePropertyName( "AccountKey" );
        serializer.Serialize( writer, ac.AccountKey );

        writer.WritePropertyName( "BrainId" );
        serializer.Serialize( writer, ac.BrainId );

        writer.WritePropertyName( "BrainKey" );
        serializer.Serialize( writer, ac.BrainKey );

        writer.WritePropertyName( "AccessType" );
        // Passed through the serializer, the enum is written as a number under default settings,
        // which matches the integer cast on read.
        serializer.Serialize( writer, ac.AccessType );

        writer.WritePropertyName( "AllowPro" );
        serializer.Serialize( writer, ac.AllowPro );

        writer.WritePropertyName( "ActorType" );
        serializer.Serialize( writer, ac.Actor );

        writer.WriteEndObject();
      }
    }
  }
}
