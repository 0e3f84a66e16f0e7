using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using ReverseMarkdown;

namespace Keza.Core
{
    /// <summary>
    /// Turns pasted or stored HTML into notes markdown with ReverseMarkdown and the converters in
    /// MarkdownConverter.cs.
    /// </summary>
    public static class HtmlConverter
    {
        /// <summary>
        /// With plainTextAsWWW, spans become plain web markdown (SpanConverter); otherwise they keep
        /// their styles in the notes' own :{ ... }: spans (BrainNotesSpanConverter). Partial HTML
        /// (a fragment without html/body) is wrapped in a body first.
        /// </summary>
        public static string ConvertToMarkdown(string html, bool isPartialHtml, bool plainTextAsWWW, bool ignoreColors)
        {
            if (string.IsNullOrEmpty(html))
                return "";
            var converter = new Converter(new Config
            {
                UnknownTags = Config.UnknownTagsOption.Bypass,
                GithubFlavored = true,
                RemoveComments = true,
                SmartHrefHandling = true,
            });
            converter.Register("u", new UnderlineConverter(converter));
            converter.Register("ins", new UnderlineConverter(converter));
            converter.Register("iframe", new IFrameConverter(converter));
            converter.Register("input", new InputConverter(converter));
            converter.Register("pre", new PreformattedConverter(converter));
            converter.Register("sub", new SubscriptConverter(converter));
            converter.Register("sup", new SuperscriptConverter(converter));
            converter.Register("img", new ImageConverter(converter));
            converter.Register("mark", new KeepConverter(converter));
            converter.Register("span", plainTextAsWWW ? new SpanConverter(converter, ignoreColors) : new BrainNotesSpanConverter(converter, ignoreColors));
            if (isPartialHtml)
                html = "<html><body>" + html + "</body></html>";
            return converter.Convert(html);
        }

        static readonly Regex rgbRx = new Regex(@"^\s*rgba?\(\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})\s*(?:,\s*[\d.]+\s*)?\)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        static readonly Regex hexRx = new Regex(@"^\s*#([0-9a-f]{6}|[0-9a-f]{3})\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>"rgb(255, 0, 0)" gives "#FF0000"; a hex colour is kept; anything else gives defaultValue.</summary>
        public static string ConvertRGBToHex(string value, string defaultValue)
        {
            if (value == null)
                return defaultValue;
            if (hexRx.IsMatch(value))
                return value.Trim();
            var match = rgbRx.Match(value);
            if (!match.Success)
                return defaultValue;
            var channels = Enumerable.Range(1, 3).Select(i => Math.Min(255, int.Parse(match.Groups[i].Value, CultureInfo.InvariantCulture))).ToArray();
            return $"#{channels[0]:X2}{channels[1]:X2}{channels[2]:X2}";
        }

        /// <summary>Whether the HTML text is only spaces (plain or &amp;nbsp;), and not empty.</summary>
        public static bool IsAllSpaces(string html)
        {
            if (string.IsNullOrEmpty(html))
                return false;
            var text = html.Replace("&nbsp;", " ").Replace("&#160;", " ").Replace('\u00A0', ' ');
            return text.All(c => c == ' ');
        }

        /// <summary>Whether the HTML shows one image and no text.</summary>
        public static bool IsHtmlImageOnly(string html)
        {
            if (string.IsNullOrEmpty(html))
                return false;
            var document = new HtmlDocument();
            document.LoadHtml(html);
            var images = document.DocumentNode.Descendants("img").Count();
            var text = HtmlEntity.DeEntitize(document.DocumentNode.InnerText ?? "").Trim();
            return images == 1 && text.Length == 0;
        }
    }
}
