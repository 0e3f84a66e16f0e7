using System;
using Newtonsoft.Json;
using SkiaSharp;

namespace WelreLio.SkiaCommon
{
    /// <summary>
    /// Written for this build from its callers in Keza: a math image's LaTeX expression and text
    /// colour, carried in a "math://" image address as URL-encoded JSON (the same JSON the
    /// "/render-math/" Markdown links hold).
    /// </summary>
    public sealed class MathExpressionInfo
    {
        public const string Protocol = "math://";

        public string Expression { get; set; } = "";

        [JsonIgnore]
        public SKColor TextColor { get; set; } = SKColors.Black;

        /// <summary>The colour as "#aarrggbb" in the JSON.</summary>
        [JsonProperty(nameof(TextColor))]
        private string TextColorText
        {
            get => TextColor.ToString();
            set => TextColor = SKColor.Parse(value);
        }

        [JsonIgnore]
        public string Address => Protocol + Uri.EscapeDataString(JsonConvert.SerializeObject(this));

        public static MathExpressionInfo FromAddress(string address)
        {
            return JsonConvert.DeserializeObject<MathExpressionInfo>(Uri.UnescapeDataString(address.Substring(Protocol.Length)));
        }
    }
}
