using System;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using HtmlAgilityPack;
using ReverseMarkdown;
using System.Text;
using WelreLio.SkiaCommon;
using Keza.Model;

namespace Keza.Core
{
	/// <summary>
	/// Wraps the converted inner HTML back in the element's own tag, so the element passes through
	/// as raw HTML with only its contents turned into markdown.
	/// </summary>
	internal class KeepConverter : ReverseMarkdown.Converters.IConverter
	{
		public KeepConverter(Converter converter)
		{
			Converter = converter;
		}
		public string Convert(HtmlNode node)
		{
			return $"<{node.Name}>{Converter.Convert(node.InnerHtml)}</{node.Name}>";
		}

		// ---------------------------------------------------------------------
		// PRIVATE FIELDS
		// ---------------------------------------------------------------------

		private Converter Converter;
	}

	/// <summary>
	/// An iframe becomes a markdown link to its decoded src, and an iframe without src yields
	/// nothing.
	/// </summary>
	internal class IFrameConverter : ReverseMarkdown.Converters.IConverter
	{
		public IFrameConverter(Converter converter)
		{
			Converter = converter;
		}
		public string Convert(HtmlNode node)
		{
			var attribute = node.Attributes["src"];
			if (attribute != null)
			{
				var src = WebUtility.HtmlDecode(attribute.Value);
				return $"[IFrame Content]({src})";
			}
			return "";
		}

		// ---------------------------------------------------------------------
		// PRIVATE FIELDS
		// ---------------------------------------------------------------------

		private Converter Converter;
	}

	/// <summary>
	/// Only checkboxes produce output. They become placeholder markers that are swapped for the
	/// editor's checkbox syntax elsewhere, and any other input type yields nothing.
	/// </summary>
	internal class InputConverter : ReverseMarkdown.Converters.IConverter
	{
		public InputConverter(Converter converter)
		{
			Converter = converter;
		}
		public string Convert(HtmlNode node)
		{
			// Note that input elements are always self contained tags and
			// hence have no inner html within the node.
			//
			var attribute = node.Attributes["type"];
			// The mere presence of "checked" counts as checked, whatever its value, so
			// checked="false" also gives the checked marker.
			if (attribute != null && attribute.Value == "checkbox")
			{
				// <input type="checkbox" checked>
				//
				if (node.Attributes["checked"] != null)
				{
					// <input type="checkbox" checked/>
					// <input type="checkbox" checked="true"/>
					// <input type="checkbox" checked="false"/> !?!
					return "@@!ManualCheckboxCheckedMarker!@@";
				}
				return "@@!ManualCheckboxUncheckedMarker!@@";
			}
			return "";
		}

		// ---------------------------------------------------------------------
		// PRIVATE FIELDS
		// ---------------------------------------------------------------------

		private Converter Converter;
	}

	internal class UnderlineConverter : ReverseMarkdown.Converters.IConverter
	{
		public UnderlineConverter(Converter converter)
		{
			Converter = converter;
		}
		/// <summary>
		/// Surrounds the converted inner HTML with the shared underline markers, so the pasted text
		/// and the editor's own underline use the same tags.
		/// </summary>
		public string Convert(HtmlNode node)
		{
			var markdownText = Converter.Convert(node.InnerHtml);
			var underlineFormatTagInfo = MarkdownParseUtilities.underlineFormatTagInfo;
			return underlineFormatTagInfo.textMarker + markdownText + underlineFormatTagInfo.textMarkerEnd;
		}

		// ---------------------------------------------------------------------
		// PRIVATE FIELDS
		// ---------------------------------------------------------------------

		private Converter Converter;
	}

	internal class PreformattedConverter : ReverseMarkdown.Converters.IConverter
	{
		public PreformattedConverter(Converter converter)
		{
			Converter = converter;
		}
		public string Convert(HtmlNode node)
		{
			// <pre> ... </pre>
			//
			var markdownText = Converter.Convert(node.OuterHtml);
			// Leading and trailing newlines from the converted block are dropped, so the result
			// does not add blank lines around itself.
			return markdownText.Trim('\n');
		}

		// ---------------------------------------------------------------------
		// PRIVATE FIELDS
		// ---------------------------------------------------------------------

		private Converter Converter;
	}

	internal class SubscriptConverter : SubAndSuperscriptConverter
	{
		public SubscriptConverter(Converter converter) : base(converter, "~")
		{
		}
	}

	internal class SuperscriptConverter : SubAndSuperscriptConverter
	{
		public SuperscriptConverter(Converter converter) : base(converter, "^")
		{
		}
	}

	/// <summary>
	/// Works on InnerText, so any markup nested inside a sub or sup element is lost. Each word is
	/// prefixed with the tag, for example "a b" gives "~a ~b".
	/// </summary>
	internal class SubAndSuperscriptConverter : ReverseMarkdown.Converters.IConverter
	{
		public SubAndSuperscriptConverter(Converter converter, string tag)
		{
			Converter = converter;
			this.tag = tag;
		}
		public string Convert(HtmlNode node)
		{
			// Every word of the inner text gets the tag in front of it. A word that
			// contains punctuation gets a closing tag, and so does the end of the text
			// when a word directly follows this node.
			//
			string html = node.InnerText;

			// inWord tracks whether the previous character was non-whitespace. nonWordFound means
			// the current word needs a closing tag.
			bool inWord = false;
			bool nonWordFound = false;
			var sb = new StringBuilder();
			foreach (char c in html)
			{
				// If the character is not a whitespace char, then we're in a word.
				if (!WordBreaker.IsWhitespace(c))
				{
					// We aren't in a word, but we just encountered a character that isn't whitespace, so
					// we must be at the beginning of a true word, hence add the marker characters...
					if (!inWord)
					{
						sb.Append(tag);
						inWord = true;
						nonWordFound = false;
					}

					// If we encounter a punctuation character, we need to add the end marker
					// once the word is over...
					if (WordBreaker.IsPunctuation(c))
					{
						nonWordFound = true;
					}
				}
				else
				{
					// This is a whitespace character, hence we aren't in a word anymore...
					inWord = false;
					// A word that held punctuation is closed before the whitespace is appended,
					// for example "x," gives "~x,~".
					if (nonWordFound)
					{
						sb.Append(tag);
						nonWordFound = false;
					}
				}
				sb.Append(c);
			}

			// Without a closing tag, a word character right after this node would be read as part
			// of the sub or superscript.
			if (!nonWordFound && node.NextSibling != null)
			{
				// We check to see if the next sibling is text that starts with a word character,
				// and if so, we need to add the closing tag...
				//
				var nextSiblingText = node.NextSibling.InnerText;
				if (!String.IsNullOrEmpty(nextSiblingText))
				{
					if (WordBreaker.IsWordCharacter(nextSiblingText[0]))
					{
						nonWordFound = true;
					}
				}
			}

			if (nonWordFound)
			{
				// We ran into a non-word character like a punctuation character, or a word follows
				// right after, so we need to add the closing tag now...
				//
				sb.Append(tag);
			}

			return sb.ToString();
		}

		// ---------------------------------------------------------------------
		// PRIVATE FIELDS
		// ---------------------------------------------------------------------

		private Converter Converter;

		// The subscript/superscript tag, either '~' or '^' at this time...
		//
		private string tag;
	}

	/// <summary>
	/// Keeps any CSS it does not skip inside a :{ ... :(style="..."): }: span, for example
	/// color:red gives ":{text:(style=\"color:red\"):}:". Underline and strike become placeholder
	/// markers, and font-family, font-size, line-height and mso- styles are dropped.
	/// </summary>
	internal class BrainNotesSpanConverter : ReverseMarkdown.Converters.IConverter
	{
		public BrainNotesSpanConverter(Converter converter, bool ignoreColors)
		{
			Converter = converter;
			IgnoreColors = ignoreColors;
		}
		public string Convert(HtmlNode node)
		{
			// We need to check to see if this content is all spaces, because
			// when that is the case, we need to preserve the node.InnerHtml because
			// it has the spaces intact. The Converter.Convert(node.InnerHtml) trims
			// the spaces and returns an empty string.
			//
			string markdownText;
			// An all-space span keeps its raw inner HTML, because converting it would trim it to
			// an empty string.
			if (HtmlConverter.IsAllSpaces(node.InnerHtml))
			{
				markdownText = node.InnerHtml;
			}
			else
			{
				markdownText = Converter.Convert(node.InnerHtml);
			}

			if (!node.HasAttributes)
				return markdownText;

			var styleAttribute = node.Attributes["style"];
			if (styleAttribute == null)
				return markdownText;

			// Tokenize the style values found...
			//
			var styles = WebUtility.HtmlDecode(styleAttribute.Value);
			var prefix = "";
			var suffix = "";
			var elements = new List<string>();
			bool acceptableStyles = false; // We only show the <span> formatting if we can handle the <style>...
			// Style names and values are lowercased, so the comparisons below and the emitted
			// values are all lowercase.
			var pairs = styles.ToLower().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (var pair in pairs)
			{
				if (!pair.Contains(':'))
					continue;

				// RemoveEmptyEntries plus the count of exactly two skips any value that itself
				// contains a colon, such as a url with a scheme.
				var tokens = pair.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
				if (tokens.Length == 2)
				{
					var style = tokens[0].Trim();
					var value = tokens[1].Trim();
					value = value.Replace("\"", "");

					// We can only deal with hex values...
					//
					if (value.Contains("rgb("))
					{
						// A color that cannot be converted falls back to white for backgrounds and
						// black for everything else.
						var def = style == "background-color" ? WhiteHexCode : BlackHexCode;
						value = HtmlConverter.ConvertRGBToHex(value, def);
					}

					if (style == "text-decoration")
					{
						if (value == "underline")
						{
							prefix += "@@!TagUnderscore!@@";
							suffix += "@@!TagUnderscore!@@";
						}
						else if (value == "line-through")
						{
							prefix += "@@!TagDash!@@";
							suffix += "@@!TagDash!@@";
						}
					}
					else if (IgnoreColors && (style == "color" || style == "background-color"))
					{
						// IGNORE COLORS IN THIS INSTANCE...
						//
					}
					else
					{
						// Sample: <span style="color:rgb(145, 145, 145);">m</span><span style="color:rgb(145, 145, 145);"> </span>

						// <span style="color: red; font-size: 32px"Brain &nbsp;</span>
						// ==> :{:(style="color:#FF0000;font-size:32px"):Brain  :}:

						if (style == "font-family")
						{
							// font-family applies to the whole markdown of the control, so
							// we are ignoring it here.
							//
						}
						else if (style == "font-size")
						{
							// font-size applies to the whole markdown of the control, so
							// we are ignoring it here.
							//
						}
						else if (style == "line-height")
						{
							// line-height applies to the whole markdown of the control, so
							// we are ignoring it here.
							//
						}
						else if (style.StartsWith("mso-", StringComparison.InvariantCulture))
						{
							// Windows Word 2016 includes all kinds of junk in the HTML like mso-bidi-language, etc.
							//
						}
						else
						{
							// The span wrapper is added only once, even when several styles are
							// kept.
							if (!acceptableStyles)
							{
								prefix += ":{";
								suffix += "}:";
								acceptableStyles = true;
							}
							elements.Add(style + ":" + value);
						}
					}
				}
			}

			var extension = "";
			if (elements.Count > 0)
			{
				extension = ":(style=\"" + String.Join(";", elements) + "\"):";
			}
			// The style extension sits inside the suffix, just before the closing markers.
			return prefix + markdownText + extension + suffix;
		}

		// ---------------------------------------------------------------------
		// PRIVATE FIELDS
		// ---------------------------------------------------------------------

		private const string WhiteHexCode = "#FFFFFF";
		private const string BlackHexCode = "#000000";
		private Converter Converter;
		private bool IgnoreColors;
	}

	/// <summary>
	/// Keeps only color and background-color, and emits plain "_" and "-" markers for underline and
	/// line-through. When IgnoreColors is set, every style except text-decoration is dropped.
	/// </summary>
	internal class SpanConverter : ReverseMarkdown.Converters.IConverter
	{
		public SpanConverter(Converter converter, bool ignoreColors)
		{
			Converter = converter;
			IgnoreColors = ignoreColors;
		}
		public string Convert(HtmlNode node)
		{
			// We need to check to see if this content is all spaces, because
			// when that is the case, we need to preserve the node.InnerHtml because
			// it has the spaces intact. The Converter.Convert(node.InnerHtml) trims
			// the spaces and returns an empty string.
			//
			string markdownText;
			if (HtmlConverter.IsAllSpaces(node.InnerHtml))
			{
				markdownText = node.InnerHtml;
			}
			else
			{
				markdownText = Converter.Convert(node.InnerHtml);
			}

			// CONSIDER: There are 100's of css properties, but we will
			// only worry about the background color and the text color. We
			// will end up with an extension-less :{}: tag and text inside that
			// should be colored.
			//
			if (!node.HasAttributes)
				return markdownText;

			var styleAttribute = node.Attributes["style"];
			if (styleAttribute == null)
				return markdownText;

			// Tokenize the style values found...
			//
			var styles = WebUtility.HtmlDecode(styleAttribute.Value);
			var prefix = "";
			var suffix = "";
			var elements = new List<string>();
			bool acceptableStyles = false; // We only show the <span> formatting if we can handle the <style>...
			var pairs = styles.ToLower().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (var pair in pairs)
			{
				var tokens = pair.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
				if (tokens.Length == 2)
				{
					var style = tokens[0].Trim();
					var value = tokens[1].Trim();
					value = value.Replace("\"", "");

					// We can only deal with hex values...
					//
					if (value.Contains("rgb("))
					{
						var def = style == "background-color" ? WhiteHexCode : BlackHexCode;
						value = HtmlConverter.ConvertRGBToHex(value, def);
					}

					if (style == "text-decoration")
					{
						if (value == "underline")
						{
							prefix += "_";
							suffix += "_";
						}
						else if (value == "line-through")
						{
							prefix += "-";
							suffix += "-";
						}
					}
					else if (IgnoreColors)
					{
						// IGNORE COLORS IN THIS INSTANCE...
						//
					}
					else
					{
						// Sample: <span style="color:rgb(145, 145, 145);">m</span><span style="color:rgb(145, 145, 145);"> </span>

						if (style == "color" || style == "background-color")
						{
							elements.Add(style + ":" + value);

							if (!acceptableStyles)
							{
								prefix += ":{";
								suffix += "}:";
								acceptableStyles = true;
							}
						}
					}
				}
			}

			var extension = "";
			if (elements.Count > 0)
			{
				extension = ":(style=\"" + String.Join(";", elements) + "\"):";
			}
			return prefix + markdownText + extension + suffix;
		}

		// ---------------------------------------------------------------------
		// PRIVATE FIELDS
		// ---------------------------------------------------------------------

		private const string WhiteHexCode = "#FFFFFF";
		private const string BlackHexCode = "#000000";
		private Converter Converter;
		private bool IgnoreColors;
	}

	/// <summary>
	/// Uses src, then data-src, and emits nothing if neither is present. A class of the form
	/// "width-NN" adds a width suffix in percent.
	/// </summary>
	internal class ImageConverter : ReverseMarkdown.Converters.IConverter
	{
		public ImageConverter(Converter converter)
		{
			Converter = converter;
		}
		public string Convert(HtmlNode node)
		{
			var attribute = node.Attributes["src"];
			if (attribute == null)
			{
				attribute = node.Attributes["data-src"];
			}
			if (attribute == null)
			{
				return "";
			}

			var src = WebUtility.HtmlDecode(attribute.Value);

			var clazz = node.Attributes["class"];
			if (clazz == null)
			{
				return "![](" + src + ")";
			}

			var class_ = WebUtility.HtmlDecode(clazz.Value);
			if (!class_.StartsWith("width-", StringComparison.OrdinalIgnoreCase))
			{
				return "![](" + src + ")";
			}

			int percent;
			// Reads up to two characters after "width-", so a class of "width-" plus fewer
			// than two characters reads only what is there.
			var success = Int32.TryParse(class_.Substring(6, Math.Min(2, class_.Length - 6)), out percent);
			if (success)
			{
				// Round the width to the nearest multiple of 5 percent...
				//
				percent = (int)(percent / 5.0f + 0.5);
				percent *= 5;
				return $"![]({src}#$width={percent}p$)";
			}
			return "![](" + src + ")";
		}

		// ---------------------------------------------------------------------
		// PRIVATE FIELDS
		// ---------------------------------------------------------------------

		private Converter Converter;
	}
}
