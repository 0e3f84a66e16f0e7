using System;
using WelreLio.Core.Model;

namespace VulcanShared.Model.Orion
{
    // To send JSON data

    /// <summary>
    /// Helper class abstracting the essential parts of a Link, to link to the from the Client.
    /// </summary>
    public class LinkDto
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
        /// Gets or sets the kind.
        /// </summary>
        public int Kind { get; set; }

        /// <summary>
        /// Gets or sets the color.
        /// </summary>
        public string? Color { get; set; }

        /// <summary>
        /// Gets or sets the thickness.
        /// </summary>
        public int? Thickness { get; set; }

        /// <summary>
        /// Gets or sets the thought id a.
        /// </summary>
        public Guid ThoughtIdA { get; set; }

        /// <summary>
        /// Gets or sets the thought id b.
        /// </summary>
        public Guid ThoughtIdB { get; set; }

        /// <summary>
        /// Gets or sets the relation.
        /// </summary>
        public int Relation { get; set; }

        /// <summary>
        /// Gets or sets the direction.
        /// </summary>
        public int Direction { get; set; }

        /// <summary>
        /// Gets or sets the meaning.
        /// </summary>
        public int Meaning { get; set; }

        /// <summary>
        /// Converts a Link to LinkDto.
        /// </summary>
        /// <param name="l">The Link to convert.</param>
        /// <returns>The resulting LinkDto.</returns>
        public static LinkDto FromLink(Link l)
        {
            // Kind, Relation and Meaning are sent as ints for JSON, while Direction is copied as
            // it is. Color is null whenever the link has no stored color value. Otherwise it
            // becomes an RGB string, and Color is dereferenced on the assumption that it is set
            // whenever ColorInt is.
            return new LinkDto()
            {
                Id = l.Id,
                BrainId = l.BrainId,
                CreationDateTime = l.CreationDateTime,
                ModificationDateTime = l.ModificationDateTime,
                Name = l.Name,
                CleanedUpName = l.CleanedUpName,
                TypeId = l.TypeId,
                Kind = (int)l.Kind,

                Color = l.ColorInt.HasValue ? l.Color!.Value.ToRgbString() : null,
                Thickness = l.Thickness,
                ThoughtIdA = l.ThoughtIdA,
                ThoughtIdB = l.ThoughtIdB,
                Relation = (int)l.Relation,
                Direction = l.Direction,
                Meaning = (int)l.Meaning
            };
        }
    }
}
