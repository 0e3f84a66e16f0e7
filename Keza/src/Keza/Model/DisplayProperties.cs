/*
 * Parses and rebuilds an attribute tag written as :(name="value" ...):, where each attribute value
 * is itself a semicolon-separated list of name:value properties. It also scans, trims and strips
 * command characters, and holds per-cursor horizontal targets. AttributesTag keeps only one
 * dictionary of raw attribute strings. Every property read parses the stored string again, and
 * SetPropertyValue writes a rebuilt string back, so ToString reflects every edit.
 * CommandTextHelper treats any char from 0xF400 to 0xF4FF as a command character.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using SkiaSharp;
using WelreLio.Sys;
using WelreLio.SkiaCommon;

using Keza.Type;

namespace Keza.Model
{
    public class AttributesTag
    {
        /// <summary>
        /// Maps attribute name to its raw, unparsed property string. Parse and SetPropertyValue
        /// overwrite an existing key, so for a repeated name the last one wins.
        /// </summary>
        Dictionary<string, string> attributes = new Dictionary<string, string>();

        public AttributesTag()
        {
        }

        /// <summary>
        /// Matches a word-character name, '=', then a double-quoted value with no quote inside. For
        /// example, a="x:1;y:2" b="" yields a -&gt; x:1;y:2 and b -&gt; an empty string. Text
        /// between pairs that does not fit the pattern is skipped without error.
        /// </summary>
        private const string AttributesRxString = @"(\w+)=""([^""]*)""";
        private static readonly Regex AttributesRx = new Regex(AttributesRxString, RegexOptions.Compiled);

        public static AttributesTag Parse(string text)
        {
            // must start with :( and end with ):
            if (!text.StartsWith(":(", StringComparison.OrdinalIgnoreCase) || !text.EndsWith("):", StringComparison.OrdinalIgnoreCase))
            {
                // The ordinal prefix and suffix check is the only syntax validation. The shortest
                // accepted input is :():, which gives a tag with no attributes.
                throw new Exception("Invalid attributes syntax");
            }

            // remove parentheses
            text = text.Substring(2, text.Length - 4);

            AttributesTag ret = new AttributesTag();

            // Store the matches in a variable
            MatchCollection matches = AttributesRx.Matches(text);

            // Iterate over each match
            foreach (Match match in matches)
            {
                // The first group is the entire match, 
                // subsequent groups are parenthesized matches in the regex
                string key = match.Groups[1].Value;
                string value = match.Groups[2].Value;
                ret.attributes[key] = value;
            }

            return ret;
        }

        /// <summary>
        /// Returns null rather than an empty string, so callers can tell a missing attribute from
        /// an attribute whose value is "".
        /// </summary>
        public string GetAttributeValue(string name)
        {
            if (attributes.ContainsKey(name))
            {
                return attributes[name];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// A property name is a run of characters other than quote, ';' and ':'. The value runs to
        /// the next ';' or quote, so it may contain colons. For example, "url:a:b; size:12" yields
        /// url -&gt; a:b and " size" -&gt; 12, with the leading space kept in the name.
        /// </summary>
        private const string PropertiesRxString = @"([^"";:]+):([^"";]+)";
        private static readonly Regex PropertiesRx = new Regex(PropertiesRxString, RegexOptions.Compiled);

        private static Dictionary<string, string> GetProperties(string propertiesString)
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();

            // Store the matches in a variable
            MatchCollection matches = PropertiesRx.Matches(propertiesString);

            // Iterate over each match
            foreach (Match match in matches)
            {
                // The first group is the entire match, 
                // subsequent groups are parenthesized matches in the regex
                string key = match.Groups[1].Value;
                string value = match.Groups[2].Value;
                ret[key] = value;
            }

            return ret;
        }

        /// <summary>
        /// Returns a newly parsed dictionary on every call, so changing it does not alter the tag.
        /// A missing attribute gives an empty dictionary instead of null.
        /// </summary>
        public Dictionary<string, string> GetPropertiesForAttribute(string attributeName)
        {
            string value = GetAttributeValue(attributeName);
            if (value == null)
            {
                return new Dictionary<string, string>();
            }
            else
            {
                var props = GetProperties(value);
                return props;
            }
        }
        
        /// <summary>
        /// Parses the attribute string again on each call. Null means either the attribute or the
        /// property is absent.
        /// </summary>
        public string GetPropertyValue(string attributeName, string propertyName)
        {
            string value = GetAttributeValue(attributeName);
            if (value == null)
            {
                return null;
            }
            else
            {
                var props = GetProperties(value);
                if (props.ContainsKey(propertyName))
                {
                    return props[propertyName];
                } else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Reads the properties, then sets the property or removes it when value is null, and
        /// serializes them back as name:value joined by ';' in dictionary enumeration order. For
        /// example, with a = "x:1;y:2", setting x to null stores "y:2". Setting y to null after
        /// that leaves an empty string, so attribute a is removed.
        /// </summary>
        public void SetPropertyValue(string attributeName, string propertyName, string value)
        {
            string attributeValue = GetAttributeValue(attributeName);
            if (attributeValue == null)
            {
                attributeValue = "";
            }
            var props = GetProperties(attributeValue);
            if (value != null)
            {
                props[propertyName] = value;
            } else
            {
                if (props.ContainsKey(propertyName))
                {
                    props.Remove(propertyName);
                }
            }

            StringBuilder sb = new StringBuilder();
            int count = 0;
            foreach (var key in props.Keys)
            {
                if (count > 0)
                {
                    sb.Append(";");
                }
                sb.Append($"{key}:{props[key]}");
                count++;
            }
            attributeValue = sb.ToString();
            // An empty property list drops the attribute entirely instead of storing "". This
            // keeps ToString from writing name="".
            if (attributeValue.Length > 0)
            {
                attributes[attributeName] = attributeValue;
            } else
            {
                // remove the attribute if it's empty
                if (attributes.ContainsKey(attributeName))
                {
                    attributes.Remove(attributeName);
                }
            }
        }


        /// <summary>
        /// Writes name="value" pairs separated by spaces inside :( and ):.
        /// </summary>
        public override string ToString()
        {
            if (attributes.Count == 0)
            {
                // A tag with no attributes serializes to "", not :():. Parse rejects "", so an
                // empty result must not be passed back to Parse.
                return "";
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(":(");
            int count = 0;
            foreach (var key in attributes.Keys)
            {
                if (count > 0)
                {
                    sb.Append(" ");
                }
                sb.Append($"{key}=\"{attributes[key]}\"");
                count++;
            }

            sb.Append("):");
            return sb.ToString();
        }
    }
    
    public static class CommandTextHelper
    {
        // 0xF400 to 0xF4FF private use unicode block (used for command characters)
        // 0xF500 to 0xF5FF private use unicode block (used for special characters)
        public const uint CommandCharacterStart = 0xF400;
        public const uint CommandCharacterEnd = 0xF4FF;
        public const uint SpecialCharacterStart = 0xF500;
        public const uint SpecialCharacterEnd = 0xF5FF;

        /// <summary>
        /// Reports each command character as its own span of length 1 through the callback.
        /// Adjacent command characters are not merged into one span.
        /// </summary>
        public static void FindAllCommandCharacters(string text, SkiaTextHelper.TargetCharacterTypeFound charactersFound)
        {
            for (int i = 0; i < text.Length; i++)
            {
                if (IsCommandCharacter(text[i]))
                {
                    charactersFound(i, 1);
                }
            }
        }

        public static string TrimCommandCharacters(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            int i = 0;
            while (i < text.Length && IsCommandCharacter(text[i]))
            {
                i++;
            }

            if (i > text.Length)
            {
                i = text.Length;
            }
            if (i > 0)
            {
                text = text.Substring(i);
            }

            int j = text.Length - 1;
            while (j >= 0 && IsCommandCharacter(text[j]))
            {
                j--;
            }
            // Turns the index of the last kept char into the number of chars to keep, which is the
            // position where Remove starts cutting.
            j++;

            if (j != text.Length)
            {
                text = text.Remove(j);
            }
            return text;
        }

        /// <summary>
        /// Unlike TrimCommandCharacters, this drops command characters at every position, not just
        /// at the ends.
        /// </summary>
        public static string RemoveAllCommandCharacters(string text)
        {
            StringBuilder sb = new();
            for (int i = 0; i < text.Length; i++)
            {
                if (!IsCommandCharacter(text[i]))
                {
                    sb.Append(text[i]);
                }
            }
            return sb.ToString();
        }

        public static bool IsCommandCharacter(char c)
        {
            // The char is widened to uint for the range check against the block constants.
            return c >= CommandCharacterStart && c <= CommandCharacterEnd;
        }
    }

    public class ExtraCursorInfo
    {
        /// <summary>
        /// Two separate targets for the left and right edges, both starting at 0.
        /// </summary>
        public float idealCursorXLeft = 0; // The x value the cursor will move to when pressing left-arrow, right-arrow, up-arrow, or down-arrow
        public float idealCursorXRight = 0; // The x value the cursor will move to when pressing left-arrow, right-arrow, up-arrow, or down-arrow

        public bool isIdealCursorXUpdateNeeded = true; // used to update idealCursorX when the cursor moves
    }
}
