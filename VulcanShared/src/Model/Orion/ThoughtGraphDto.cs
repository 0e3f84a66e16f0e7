using System.Collections.Generic;
using System.Linq;
using WelreLio.Core.Model.Transient;

namespace VulcanShared.Model.Orion
{
    /// <summary>
    /// Helper class abstracting an entire thought graph, to link to from the client.
    /// This is the Dto version of ThoughtGraph.
    /// </summary>
    public class ThoughtGraphDto
    {
        /// <summary>
        /// Gets or sets the active thought.
        /// </summary>
        public ThoughtDto ActiveThought { get; set; }

        /// <summary>
        /// Gets or sets the parents.
        /// </summary>
        public IEnumerable<ThoughtDto> Parents { get; set; }

        /// <summary>
        /// Gets or sets the children.
        /// </summary>
        public IEnumerable<ThoughtDto> Children { get; set; }

        /// <summary>
        /// Gets or sets the jumps.
        /// </summary>
        public IEnumerable<ThoughtDto> Jumps { get; set; }

        /// <summary>
        /// Gets or sets the siblings.
        /// </summary>
        public IEnumerable<ThoughtDto> Siblings { get; set; }

        /// <summary>
        /// Gets or sets the tags.
        /// </summary>
        public IEnumerable<ThoughtDto> Tags { get; set; }


        /// <summary>
        /// Gets or sets the type thought.
        /// </summary>
        public ThoughtDto Type { get; set; }

        
        /// <summary>
        /// Gets or sets the links.
        /// </summary>
        public IEnumerable<LinkDto> Links { get; set; }

        /// <summary>
        /// Gets or sets the attachments.
        /// </summary>
        public IEnumerable<AttachmentDto> Attachments { get; set; }


        /// <summary>
        /// Converts a ThoughtGraph to ThoughtGraphDto.
        /// </summary>
        /// <param name="g">The ThoughtGraph to convert.</param>
        /// <returns>The resulting ThoughtGraphDto.</returns>
        public static ThoughtGraphDto FromThoughtGraph(ThoughtGraph g)
        {
            // Each collection is a deferred Select, so the thought, link and attachment
            // conversions run when the DTO is enumerated, for example during serialization, not
            // here. The source graph has to stay readable until then. Siblings is null when the
            // graph did not include siblings, and Type is null when the graph has no type thought.
            return new ThoughtGraphDto()
            {
                ActiveThought = ThoughtDto.FromThought(g.ActiveThought),
                Parents = g.Parents.Select(t => ThoughtDto.FromThought(t)),
                Children = g.Children.Select(t => ThoughtDto.FromThought(t)),
                Jumps = g.Jumps.Select(t => ThoughtDto.FromThought(t)),
                Siblings = g.IncludesSiblings ? g.Siblings.Select(t => ThoughtDto.FromThought(t)) : null,
                Tags = g.Tags.Select(t => ThoughtDto.FromThought(t)),
                Type = g.Type != null ? ThoughtDto.FromThought(g.Type) : null,
                Links = g.Links.Select(l => LinkDto.FromLink(l)),
                Attachments = g.Attachments.Select(a => AttachmentDto.FromAttachment(a)),
            };
        }
    }
}
