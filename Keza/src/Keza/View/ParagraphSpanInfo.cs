using System.Collections.Generic;
using Ixlerio.View;
using Keza.Core;
using Keza.Model;
using SkiaSharp;

namespace Keza.View
{
    /// <summary>
    /// The styled spans of one paragraph line (":{text:(style="..."):}:"), read from its Span
    /// format flags, and applied to each text sequence made from the line.
    /// </summary>
    internal class ParagraphSpanInfo
    {
        readonly List<(int start, int end, string style)> spans = new List<(int, int, string)>();
        readonly int textStartPosition;

        /// <summary>Flag positions count from the paragraph start; the line's text begins at textStartPosition.</summary>
        public ParagraphSpanInfo(List<ToggleFormatFlag> toggleFormatFlags, int textStartPosition, int textLength)
        {
            this.textStartPosition = textStartPosition;
            var open = new Stack<ToggleFormatFlag>();
            foreach (var flag in toggleFormatFlags)
            {
                if (flag.flag != ToggleFormatFlagType.Span)
                    continue;
                if (flag.isTurningOn)
                    open.Push(flag);
                else if (open.Count > 0)
                {
                    var start = open.Pop();
                    spans.Add((start.position - textStartPosition, flag.position - textStartPosition, start.resourceText ?? flag.resourceText));
                }
            }
            while (open.Count > 0)
            {
                var start = open.Pop();
                spans.Add((start.position - textStartPosition, textLength, start.resourceText));
            }
        }

        /// <summary>Gives sequence the colours, font family and size of the spans its first character is in.</summary>
        public void Apply(TextSequence sequence, int startOffset)
        {
            int index = sequence.Position.Offset - startOffset;
            foreach (var (start, end, style) in spans)
            {
                if (index < start || index >= end || string.IsNullOrEmpty(style))
                    continue;
                foreach (var part in style.Split(';'))
                {
                    var pair = part.Split(':', 2);
                    if (pair.Length != 2)
                        continue;
                    var name = pair[0].Trim().ToLowerInvariant();
                    var value = pair[1].Trim();
                    if ((name == "color" || name == "background-color") && SKColor.TryParse(HtmlConverter.ConvertRGBToHex(value, value), out var color))
                    {
                        if (name == "color")
                            sequence.CustomTextColor = sequence.TextColor = color;
                        else
                            sequence.CustomBackgroundColor = sequence.BackgroundColor = color;
                    }
                    else if (name == "font-family")
                        sequence.CustomFontFamily = value;
                    else if (name == "font-size")
                        sequence.CustomFontSize = value;
                }
            }
        }
    }
}
