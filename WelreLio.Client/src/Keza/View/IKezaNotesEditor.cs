/*
 * Exposes, read-only, the settings and helpers a notes view reads: which sections the notes
 * include, how attachments and siblings are listed, sort order, a platform flag, and the
 * formatting of byte sizes and icon URLs.
 */
using SkiaSharp;
using System;
using WelreLio.Client;
using WelreLio.Core.Model;

namespace Keza.View
{
    public interface IKezaNotesEditor
    {
        public Guid AttachmentSourceId { get; }
        public IKezaOrganizer KezaOrganizer { get; }

        public bool NotesIncludeTitle { get; }
        public bool NotesIncludeLabel { get; }
        public bool NotesIncludeAttachments { get; }
        public bool NotesIncludeMappedLinks { get; }
        public bool NotesIncludeBacklinks { get; }
        public bool NotesIncludeUnlinkedMentions { get; }
        public bool HidePrivateBacklinksAndUnlinkedMentions { get; }

        public bool ShowAttachmentsAsList { get; }
        public bool ShowModificationDateTimeInList { get; }
        public bool ShowSiblings { get; }
        public bool ContextSensitiveNames { get; }
        public NotesShowIcon NotesShowIcon { get; }
        public int NotesAttachmentFontSize { get; }

        public SortMethod ThoughtSortMethod { get; }

        /// <summary>
        /// Turns a length in bytes into display text; the unit format is left to the implementer.
        /// </summary>
        public string GetByteSizeString(long length);

        public bool IsMac { get; }

        public string GetLocalUrlToIconFile(Attachment attachment);
    }
}
