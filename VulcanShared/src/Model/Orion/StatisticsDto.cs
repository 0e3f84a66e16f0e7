using System;
using WelreLio.Core;

namespace VulcanShared.Model.Orion
{
    /// <summary>
    /// A Statistics data transfer object.
    /// </summary>
    public class StatisticsDto
    {
        /// <summary>
        /// Initializes an instance of the <see cref="StatisticsDto">Statistics</see> class.
        /// </summary>
        /// <param name="brainName">The name of welrelio.</param>
        /// <param name="dateGenerated">The date the statistics were generated.</param>
        /// <param name="brainId">The id of welrelio.</param>
        /// <param name="thoughts">The number of thoughts.</param>
        /// <param name="forgottenThoughts">The number of forgotten thoughts.</param>
        /// <param name="links">The number of links.</param>
        /// <param name="linksPerThought">The number of links per thought.</param>
        /// <param name="thoughtTypes">The number of thought types.</param>
        /// <param name="linkTypes">The number of link types.</param>
        /// <param name="tags">The number of tags.</param>
        /// <param name="notes">The number of notes.</param>
        /// <param name="internalFiles">The number of internal files.</param>
        /// <param name="internalFolders">The number of internal folders.</param>
        /// <param name="externalFiles">The number of external files.</param>
        /// <param name="externalFolders">The number of external folders.</param>
        /// <param name="webLinks">The number of web links.</param>
        /// <param name="assignedIcons">The number of assigned icons.</param>
        /// <param name="internalFilesSize">The size of the internal files in bytes.</param>
        /// <param name="iconsFilesSize">The size of the icons files.</param>
        public StatisticsDto(string brainName, DateTime dateGenerated, Guid brainId, float thoughts, float forgottenThoughts, float links,
            float linksPerThought, float thoughtTypes, float linkTypes, float tags, float notes, float internalFiles,
            float internalFolders, float externalFiles, float externalFolders, float webLinks, float assignedIcons, float internalFilesSize, float iconsFilesSize)
        {
            // All counts are floats, so averages such as LinksPerThought fit the same type as
            // whole counts. Sizes such as InternalFilesSize are byte totals stored as float, which
            // loses exact precision on very large values.
            BrainName = brainName;
            DateGenerated = dateGenerated;
            BrainId = brainId;
            Thoughts = thoughts;
            ForgottenThoughts = forgottenThoughts;
            Links = links;
            LinksPerThought = linksPerThought;
            ThoughtTypes = thoughtTypes;
            LinkTypes = linkTypes;
            Tags = tags;
            Notes = notes;
            InternalFiles = internalFiles;
            InternalFolders = internalFolders;
            ExternalFiles = externalFiles;
            ExternalFolders = externalFolders;
            WebLinks = webLinks;
            AssignedIcons = assignedIcons;
            InternalFilesSize = internalFilesSize;
            IconsFilesSize = iconsFilesSize;
        }

        /// <summary>
        /// Gets or sets the name of welrelio.
        /// </summary>
        public string BrainName { get; set; }

        /// <summary>
        /// Gets or sets the date the statistics were generated.
        /// </summary>
        public DateTime DateGenerated { get; set; }

        /// <summary>
        /// Gets or sets welrelio id.
        /// </summary>
        public Guid BrainId { get; set; }

        /// <summary>
        /// Gets or sets the number of thoughts.
        /// </summary>
        public float Thoughts { get; set; }

        /// <summary>
        /// Gets or sets the number of forgotten thoughts.
        /// </summary>
        public float ForgottenThoughts { get; set; }

        /// <summary>
        /// Gets or sets the number of links.
        /// </summary>
        public float Links { get; set; }

        /// <summary>
        /// Gets or sets the number of links per thought.
        /// </summary>
        public float LinksPerThought { get; set; }

        /// <summary>
        /// Gets or sets the number of thought types.
        /// </summary>
        public float ThoughtTypes { get; set; }

        /// <summary>
        /// Gets or sets the number of link types.
        /// </summary>
        public float LinkTypes { get; set; }

        /// <summary>
        /// Gets or sets the number of tags.
        /// </summary>
        public float Tags { get; set; }

        /// <summary>
        /// Gets or sets the number of notes.
        /// </summary>
        public float Notes { get; set; }

        /// <summary>
        /// Gets or sets the number of internal files.
        /// </summary>
        public float InternalFiles { get; set; }

        /// <summary>
        /// Gets or sets the number of internal folders.
        /// </summary>
        public float InternalFolders { get; set; }

        /// <summary>
        /// Gets or sets the number of external files.
        /// </summary>
        public float ExternalFiles { get; set; }

        /// <summary>
        /// Gets or sets the number of external folders.
        /// </summary>
        public float ExternalFolders { get; set; }

        /// <summary>
        /// Gets or sets the number of web links.
        /// </summary>
        public float WebLinks { get; set; }

        /// <summary>
        /// Gets or sets the number of assigned icons.
        /// </summary>
        public float AssignedIcons { get; set; }

        /// <summary>
        /// Gets or sets the size of the internal files in bytes.
        /// </summary>
        public float InternalFilesSize { get; set; }

        /// <summary>
        /// Gets or sets the icons files size in bytes.
        /// </summary>
        public float IconsFilesSize { get; set; }
    }
}
