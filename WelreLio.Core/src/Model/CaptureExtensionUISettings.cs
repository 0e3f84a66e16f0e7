using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelreLio.Core.Model;

/// <summary>
/// The settings the capture extension keeps for its own user interface. They are its business, so
/// every value it stores is kept as it is and written back unchanged.
/// </summary>
public class CaptureExtensionUISettings
{
    [JsonExtensionData]
    public IDictionary<string, JToken> Values { get; set; } = new Dictionary<string, JToken>();
}
