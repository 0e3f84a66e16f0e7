using System;
using WelreLio.Client;

namespace VulcanShared.Model.Orion
{
    /// <summary>
    /// Helper class abstracting the essential part of an ExtendedBrainInfo, to link to from the client.
    /// </summary>
    public class BrainDto
    {
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the home thought id.
        /// </summary>
        public Guid HomeThoughtId { get; set; }

        /// <summary>
        /// Converts an ExtendedBrainInfo to BrainDto.
        /// </summary>
        /// <param name="brain">The ExtendedBrainInfo to convert.</param>
        /// <returns>The resulting BrainDto.</returns>
        public static BrainDto FromBrain(ExtendedBrainInfo brain)
        {
            // Only id, name and home thought id are taken. The other parts of ExtendedBrainInfo
            // are not sent to the client.
            return new BrainDto()
            {
                Id = brain.Id,
                Name = brain.Name,
                HomeThoughtId = brain.HomeThoughtId,
            };
        }
    }
}
