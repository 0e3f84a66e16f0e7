using System;
using CoreFx.System.Drawing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelreLio.Core
{
    public class RectangleFJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(RectangleF).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var obj = JObject.Load(reader);
            return new RectangleF {
                X = obj["X"].Value<float>(),
                Y = obj["Y"].Value<float>(),
                Width = obj["Width"].Value<float>(),
                Height = obj["Height"].Value<float>()
            };
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var rect = (RectangleF)value;

            writer.WriteStartObject();
            writer.WritePropertyName("X");
            serializer.Serialize(writer, rect.X);
            writer.WritePropertyName("Y");
            serializer.Serialize(writer, rect.Y);
            writer.WritePropertyName("Width");
            serializer.Serialize(writer, rect.Width);
            writer.WritePropertyName("Height");
            serializer.Serialize(writer, rect.Height);
            writer.WriteEndObject();
        }
    }
}
