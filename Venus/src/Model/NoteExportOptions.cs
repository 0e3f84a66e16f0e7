/*
 * Holds page-layout and styling settings for exporting a note, with a list of headings, each
 * carrying its level, text, id and a bookmark-inclusion flag.
 */
using System.Collections.Generic;

namespace Venus.Model
{
    public class NoteExportOptions
    {
        public string PageSize { get; set; } = "A4";
        public bool Landscape { get; set; } = false;
        public double Scale { get; set; } = 1.0;
        public double MarginTop { get; set; } = 1.0;
        public double MarginBottom { get; set; } = 1.0;
        public double MarginLeft { get; set; } = 1.0;
        public double MarginRight { get; set; } = 1.0;
        public bool PrintBackground { get; set; } = true;
        /// <summary>
        /// BackgroundColor, TextColor and FontFamily have no defaults and stay null unless set.
        /// </summary>
        public string BackgroundColor { get; set; }
        public List<HeadingInfo> Headings { get; set; }
        public PageNumberLocation PageNumberLocation { get; set; }
        public string TextColor { get; set; }
        public string FontFamily { get; set; }
        public bool GenerateBookmarks { get; set; } = true;
    }

    public class HeadingInfo
    {
        public int Level { get; set; }
        public string Text { get; set; }
        public string Id { get; set; }
        public bool IncludeInBookmarks { get; set; } = true;
        
        /// <summary>
        /// The constructor leaves IncludeInBookmarks at its default of true, so a heading is only
        /// excluded if a caller sets it false afterwards.
        /// </summary>
        public HeadingInfo(int level, string text, string id)
        {
            Level = level;
            Text = text;
            Id = id;
        }
    }
}
