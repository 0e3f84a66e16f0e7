using System;
using WelreLio.Core.Model;

namespace VulcanShared.Model.Orion
{
    /// <summary>
    /// Helper class abstracting the essential parts of an attachment, to link to from the client.
    /// </summary>
    public class AttachmentDto
    {
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets welrelio id.
        /// </summary>
        public Guid BrainId { get; set; }

        /// <summary>
        /// Gets or sets the source Id.
        /// </summary>
        public Guid SourceId { get; set; }

        /// <summary>
        /// Gets or sets the SourceType as an int.
        /// </summary>
        public int SourceType { get; set; } // To send data in JSON

        /// <summary>
        /// Gets or sets the creation date time.
        /// </summary>
        public DateTime CreationDateTime { get; set; }

        /// <summary>
        /// Gets or sets the modification date time.
        /// </summary>
        public DateTime ModificationDateTime { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// Gets or sets the position.
        /// </summary>
        public double Position { get; set; }

        /// <summary>
        /// Gets or sets the file modification date time of the file they point to.
        /// </summary>
        public DateTime? FileModificationDateTime { get; set; }

        /// <summary>
        /// Gets or sets the type as an int.
        /// </summary>
        public int Type { get; set; } // To send data in JSON

        /// <summary>
        /// Gets or sets whether the attachment is Notes or not.
        /// </summary>
        public bool IsNotes { get; set; }

        /// <summary>
        /// Gets or sets the data length.
        /// </summary>
        public long? DataLength { get; set; }

        /// <summary>
        /// Gets or sets the location of the attachment. Can be null.
        /// </summary>
        public string? Location { get; set; }

        /// <summary>
        /// Creates an AttachmentDto from an Attachment.
        /// </summary>
        /// <param name="a"> The Attachment. </param>
        /// <returns> The AttachmentDto. </returns>
        public static AttachmentDto FromAttachment(Attachment a)
        {
            // Enums are sent as ints for JSON. Name is carried only for external URLs and null for
            // other types. DataLength is null for external URLs and copied from the attachment for
            // every other type.
            return new AttachmentDto()
            {
                Id = a.Id,
                BrainId = a.BrainId,
                SourceId = a.SourceId,
                SourceType = (int)a.SourceType,
                CreationDateTime = a.CreationDateTime,
                ModificationDateTime = a.ModificationDateTime,
                Name = a.Type == AttachmentType.ExternalUrl ? a.Name : null,
                Position = a.Position,
                FileModificationDateTime = a.FileModificationDateTime,
                Type = (int)a.Type,
                IsNotes = a.IsNote,
                DataLength = a.Type == AttachmentType.ExternalUrl ? null : a.DataLength,
                Location = a.Location
            };
        }
    }
}
