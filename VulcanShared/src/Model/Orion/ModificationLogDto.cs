using System;
using WelreLio.Core.Model;
using static WelreLio.Core.Model.ModificationLog;

namespace VulcanShared.Model.Orion
{
    /// <summary>
    /// Helper class abstracting logs for file system entities from the server.
    /// </summary>
    public class ModificationLogDto
    {
        /// <summary>
        /// Gets or sets the source id.
        /// </summary>
        public Guid SourceId { get; set; }

        /// <summary>
        /// Gets or sets the source type.
        /// </summary>
        public EntityType SourceType { get; set; }

        /// <summary>
        /// Gets or sets the extra id A.
        /// </summary>
        public Guid ExtraAId { get; set; }

        /// <summary>
        /// Gets or sets the extra type A.
        /// </summary>
        public EntityType ExtraAType { get; set; }

        /// <summary>
        /// Gets or sets the extra id B.
        /// </summary>
        public Guid ExtraBId { get; set; }

        /// <summary>
        /// Gets or sets the extra type B.
        /// </summary>
        public EntityType ExtraBType { get; set; }

        /// <summary>
        /// Gets or sets the type of the modification.
        /// </summary>
        public ModificationType ModType { get; set; }

        /// <summary>
        /// Gets or sets the old value.
        /// </summary>
        public string? OldValue { get; set; }

        /// <summary>
        /// Gets or sets the new value.
        /// </summary>
        public string? NewValue { get; set; }

        /// <summary>
        /// Gets or sets the user id.
        /// </summary>
        public Guid UserId { get; set; }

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
        /// <remarks>
        /// ModificationDateTime is used for sync purposes, it is set by the cloud, based on the device time.
        /// </remarks>
        public DateTime ModificationDateTime { get; set; }

        /// <summary>
        /// Gets the SyncUpdateDateTime.
        /// </summary>
        public DateTime? SyncUpdateDateTime { get; set; }

        /// <summary>
        /// Converts a ModificationLog to ModificationLogDto.
        /// </summary>
        /// <param name="m"> THe ModificationLog to convert. </param>
        /// <returns> The resulting ModificationLogDto. </returns>
        public static ModificationLogDto FromModificationLog(ModificationLog m)
        {
            // One-to-one copy with no conversion. Enum types stay typed here, unlike the int
            // fields of the other DTOs. The null OldValue, NewValue and SyncUpdateDateTime pass
            // through unchanged, and ModificationDateTime keeps the cloud-set value used for sync.
            return new ModificationLogDto()
            {
                SourceId = m.SourceId,
                SourceType = m.SourceType,
                ExtraAId = m.ExtraAId,
                ExtraAType = m.ExtraAType,
                ExtraBId = m.ExtraBId,
                ExtraBType = m.ExtraBType,
                ModType = m.ModType,
                OldValue = m.OldValue,
                NewValue = m.NewValue,
                UserId = m.UserId,
                BrainId = m.BrainId,
                CreationDateTime = m.CreationDateTime,
                ModificationDateTime = m.ModificationDateTime,
                SyncUpdateDateTime = m.SyncUpdateDateTime
            };
        }
    }
}
