using System.Text.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelreLio.Client.Connectors;

/// <summary>
/// Lets Newtonsoft.Json carry System.Text.Json values (found in AI payloads) as the JSON they hold.
/// </summary>
public class JsonElementNewtonsoftConverter : Newtonsoft.Json.JsonConverter<JsonElement>
{
    public override void WriteJson(JsonWriter writer, JsonElement value, Newtonsoft.Json.JsonSerializer serializer)
    {
        if (value.ValueKind == JsonValueKind.Undefined)
            writer.WriteNull();
        else
            writer.WriteRawValue(value.GetRawText());
    }

    public override JsonElement ReadJson(JsonReader reader, Type objectType, JsonElement existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
    {
        var token = JToken.Load(reader);
        using var document = JsonDocument.Parse(token.ToString(Formatting.None));
        return document.RootElement.Clone();
    }
}

public class JsonDocumentNewtonsoftConverter : Newtonsoft.Json.JsonConverter<JsonDocument>
{
    public override void WriteJson(JsonWriter writer, JsonDocument? value, Newtonsoft.Json.JsonSerializer serializer)
    {
        if (value == null)
            writer.WriteNull();
        else
            writer.WriteRawValue(value.RootElement.GetRawText());
    }

    public override JsonDocument? ReadJson(JsonReader reader, Type objectType, JsonDocument? existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
            return null;
        return JsonDocument.Parse(JToken.Load(reader).ToString(Formatting.None));
    }
}
