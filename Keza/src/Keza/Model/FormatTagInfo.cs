/*
 * Describes one inline formatting marker: the text that opens it, the text that closes it, the
 * formatting flag it toggles and whether it is a system marker. It also carries three flags for
 * mid-text handling, optional endings and whitespace beside the marker. The identity fields are
 * readonly and fixed at construction, while the three flags stay writable afterwards.
 */
namespace Keza.Model
{
    public class FormatTagInfo
    {
        public readonly string textMarker;
        public readonly string textMarkerEnd;
        public readonly ToggleFormatFlagType toggleFormatFlagType;
        public readonly bool isSystem;
        public bool ignoreInMidText;
        public bool endingIsOptional;
        public bool allowWhitespaceNextToMarker;

        public FormatTagInfo(bool isSystem, string textMarker, ToggleFormatFlagType toggleFormatFlagType, bool ignoreInMidText = false, bool endingIsOptional = false, bool allowWhitespaceNextToMarker = false)
        {
            this.isSystem = isSystem;
            this.textMarker = textMarker;
            // A single-marker tag closes with the same text it opens with, so a marker of "*"
            // gives "*" for both start and end.
            this.textMarkerEnd = textMarker;
            this.toggleFormatFlagType = toggleFormatFlagType;
            this.ignoreInMidText = ignoreInMidText;
            this.endingIsOptional = endingIsOptional;
            this.allowWhitespaceNextToMarker = allowWhitespaceNextToMarker;
        }

        public FormatTagInfo(bool isSystem, string textMarker, string textMarkerEnd, ToggleFormatFlagType toggleFormatFlagType, bool ignoreInMidText = false, bool endingIsOptional = false, bool allowWhitespaceNextToMarkersAtEnds = false)
        {
            this.isSystem = isSystem;
            this.textMarker = textMarker;
            this.textMarkerEnd = textMarkerEnd;
            this.toggleFormatFlagType = toggleFormatFlagType;
            this.ignoreInMidText = ignoreInMidText;
            this.endingIsOptional = endingIsOptional;
            allowWhitespaceNextToMarker = allowWhitespaceNextToMarkersAtEnds;
        }
    }
}
