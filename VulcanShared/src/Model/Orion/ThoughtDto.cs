using System;
using WelreLio.Core.Model;
using static VulcanShared.Model.Orion.OrionExtensions;

namespace VulcanShared.Model.Orion
{
    /// <summary>
    /// Helper class abstracting the essential parts of a Thought, to link to from the Client.
    /// </summary>
    public class ThoughtDto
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
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the cleaned up name.
        /// </summary>
        public string CleanedUpName { get; set; }

        /// <summary>
        /// Gets or sets the type id.
        /// </summary>
        public Guid? TypeId { get; set; }

        /// <summary>
        /// Gets or sets the display modification date time.
        /// </summary>
        public DateTime? DisplayModificationDateTime { get; set; }

        /// <summary>
        /// Gets or sets the forgotten date time.
        /// </summary>
        public DateTime? ForgottenDateTime { get; set; }

        /// <summary>
        /// Gets or sets the links modification date time.
        /// </summary>
        public DateTime? LinksModificationDateTime { get; set; }

        /// <summary>
        /// Gets the ACType.
        /// </summary>
        public int ACType { get; set; }

        /// <summary>
        /// Gets or sets the kind.
        /// </summary>
        public int Kind { get; set; }

        /// <summary>
        /// Gets or sets the label.
        /// </summary>
        public string Label { get; set; }
        
        /// <summary>
        /// Gets or sets the foreground color.
        /// </summary>
        public string? ForegroundColor { get; set; }

        /// <summary>
        /// Gets or sets the background color.
        /// </summary>
        public string? BackgroundColor { get; set; }

        /// <summary>
        /// Converts a Thought to ThoughtDto.
        /// </summary>
        /// <param name="t">The Thought to convert.</param>
        /// <returns>The resulting ThoughtDto.</returns>
        public static ThoughtDto FromThought(Thought t)
        {
            // Kind is sent as an int for JSON. A color is null whenever its stored int is null,
            // and otherwise it is lowercase "#rrggbb" without alpha.
            return new ThoughtDto()
            {
                Id = t.Id,
                BrainId = t.BrainId,
                CreationDateTime = t.CreationDateTime,
                ModificationDateTime = t.ModificationDateTime,
                Name = t.Name,
                CleanedUpName = t.CleanedUpName,
                TypeId = t.TypeId,
                DisplayModificationDateTime = t.DisplayModificationDateTime,
                ForgottenDateTime = t.ForgottenDateTime,
                LinksModificationDateTime = t.LinksModificationDateTime,
                ACType = t.ACType,
                Kind = (int)t.Kind,
                Label = t.Label,
                ForegroundColor = t.ForegroundColorInt != null ? t.ForegroundColor?.ToRgbString() : null,
                BackgroundColor = t.BackgroundColorInt != null ? t.BackgroundColor?.ToRgbString() : null,
            };
        }
    }
}
