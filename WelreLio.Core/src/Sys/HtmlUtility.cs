using System.Net;
using System.Text.RegularExpressions;

namespace WelreLio.Sys;

public static class HtmlUtility
{
    /// <summary>
    /// Replaces <paramref name="find"/> only inside the parts of the text the regex matches.
    /// </summary>
    public static string SmartReplace(Regex regex, string input, string find, string replace) =>
        string.IsNullOrEmpty(input) ? input : regex.Replace(input, m => m.Value.Replace(find, replace));

    private static readonly Regex IframeRegex = new(@"<iframe\b[^>]*?\bsrc\s*=\s*[""']([^""']*)[""'][^>]*>.*?</iframe\s*>|<iframe\b[^>]*?\bsrc\s*=\s*[""']([^""']*)[""'][^>]*/>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>
    /// Puts a link to each embedded frame's address in place of the frame.
    /// </summary>
    public static string ReplaceIframesWithUrls(string html) =>
        string.IsNullOrEmpty(html) ? html : IframeRegex.Replace(html, m =>
        {
            var url = WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
            var encoded = WebUtility.HtmlEncode(url);
            return $"<a href=\"{encoded}\">{encoded}</a>";
        });
}
