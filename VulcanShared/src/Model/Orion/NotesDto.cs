using System;
using WelreLio.Core.Model;

namespace VulcanShared.Model.Orion
{
    /// <summary>
    /// Helper class abstracting the essential parts of a Notes, to link to from the client.
    /// </summary>
    public class NotesDto
    {
        /// <summary>
        /// Gets or sets welrelio id.
        /// </summary>
        public Guid BrainId { get; set; }

        /// <summary>
        /// Gets or sets the source id.
        /// </summary>
        public Guid SourceId { get; set; }

        /// <summary>
        /// Gets or sets the source type as an int.
        /// </summary>
        public int SourceType { get; set; } // To send data in JSON

        /// <summary>
        /// Gets or sets the modification date time.
        /// </summary>
        public DateTime ModificationDateTime { get; set; }

        /// <summary>
        /// Gets or sets the markdown.
        /// </summary>
        public string Markdown { get; set; }

        /// <summary>
        /// Gets or sets the HTML.
        /// </summary>
        public string Html { get; set; }

        /// <summary>
        /// Gets or sets the text
        /// </summary>
        public string Text { get; set; }
    }
}
