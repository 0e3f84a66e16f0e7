/*
 * Copies an Evictor into a flat shape for serialization. The change reason, ids, refresh flags and
 * favicon thought id are copied one-to-one. Each affected-entity collection is mapped to a set of
 * small records that hold only an Id and a Delete flag. FromEvictor does the copy and uses the
 * nested EntityEvictionDto for each entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelreLio.Core.Model.Dto
{
    /// <summary>
    /// DTO for Evictor, broken out into flatter lists to avoid deep nesting
    /// that causes System.Text.Json stack overflow.
    /// </summary>
    public class EvictorDto
    {
        public Guid Id { get; set; }

        public DataChangeReason Reason { get; set; }

        public Guid BrainId { get; set; }

        public Guid UserId { get; set; }

        public bool NeedsBrainAttachmentsRefresh { get; set; }

        public bool NeedsBrainSettingsRefresh { get; set; }

        public bool RefreshAllContent { get; set; }

        public bool IsNotesOnlyChange { get; set; }

        public bool NeedsTabNameRefresh { get; set; }

        public bool NeedsTypesRefresh { get; set; }

        public bool NeedsTagsRefresh { get; set; }

        public bool NeedsWallpaperRefresh { get; set; }

        public bool NeedsPinsRefresh { get; set; }

        public bool NeedsIconRefresh { get; set; }

        public bool VisibilityChanged { get; set; }

        public bool ThoughtRenamed { get; set; }

        public Guid? UpdatedFaviconThoughtId { get; set; }

        public HashSet<EntityEvictionDto> Thoughts { get; set; } = new HashSet<EntityEvictionDto>();

        public HashSet<EntityEvictionDto> Links { get; set; } = new HashSet<EntityEvictionDto>();

        public HashSet<EntityEvictionDto> Attachments { get; set; } = new HashSet<EntityEvictionDto>();

        public HashSet<EntityEvictionDto> CalendarEvents { get; set; } = new HashSet<EntityEvictionDto>();

        public HashSet<EntityEvictionDto> FieldDefinitions { get; set; } = new HashSet<EntityEvictionDto>();

        public HashSet<EntityEvictionDto> FieldInstances { get; set; } = new HashSet<EntityEvictionDto>();

        public HashSet<Guid> SourceIdsNeedingContentRefresh { get; set; } = new HashSet<Guid>();

        /// <summary>
        /// DTO for EntityEviction, flattened for safe serialization
        /// </summary>
        public class EntityEvictionDto
        {
            public Guid Id { get; set; }
            public bool Delete { get; set; }

            /// <summary>
            /// EntityEvictionDto overrides neither Equals nor GetHashCode, so the HashSets that
            /// hold it compare by reference. Two records with the same Id and Delete value are both
            /// kept.
            /// </summary>
            public static EntityEvictionDto FromEntityEviction(EntityEviction e)
            {
                return new EntityEvictionDto
                {
                    Id = e.Id,
                    Delete = e.Delete
                };
            }
        }

        /// <summary>
        /// Each Select wraps every entity in a new record, so each resulting set has one entry per
        /// item the source collection enumerates. A null source collection makes Select throw
        /// ArgumentNullException.
        /// </summary>
        public static EvictorDto FromEvictor(Evictor e)
        {
            // The object initializer replaces the default empty sets.
            // SourceIdsNeedingContentRefresh is assigned by reference, not copied, so the DTO and
            // the Evictor share one set and a change to either shows in both. The six entity sets
            // are new sets.
            return new EvictorDto
            {
                Id = e.Id,
                Reason = e.Reason,
                BrainId = e.BrainId,
                UserId = e.UserId,
                Thoughts = new HashSet<EntityEvictionDto>(e.Thoughts.Select(EntityEvictionDto.FromEntityEviction)),
                Links = new HashSet<EntityEvictionDto>(e.Links.Select(EntityEvictionDto.FromEntityEviction)),
                Attachments = new HashSet<EntityEvictionDto>(e.Attachments.Select(EntityEvictionDto.FromEntityEviction)),
                CalendarEvents = new HashSet<EntityEvictionDto>(e.CalendarEvents.Select(EntityEvictionDto.FromEntityEviction)),
                FieldDefinitions = new HashSet<EntityEvictionDto>(e.FieldDefinitions.Select(EntityEvictionDto.FromEntityEviction)),
                FieldInstances = new HashSet<EntityEvictionDto>(e.FieldInstances.Select(EntityEvictionDto.FromEntityEviction)),
                NeedsBrainAttachmentsRefresh = e.NeedsBrainAttachmentsRefresh,
                NeedsBrainSettingsRefresh = e.NeedsBrainSettingsRefresh,
                RefreshAllContent = e.RefreshAllContent,
                IsNotesOnlyChange = e.IsNotesOnlyChange,
                SourceIdsNeedingContentRefresh = e.SourceIdsNeedingContentRefresh,
                NeedsTabNameRefresh = e.NeedsTabNameRefresh,
                NeedsTypesRefresh = e.NeedsTypesRefresh,
                NeedsTagsRefresh = e.NeedsTagsRefresh,
                NeedsWallpaperRefresh = e.NeedsWallpaperRefresh,
                NeedsPinsRefresh = e.NeedsPinsRefresh,
                NeedsIconRefresh = e.NeedsIconRefresh,
                VisibilityChanged = e.VisibilityChanged,
                ThoughtRenamed = e.ThoughtRenamed,
                UpdatedFaviconThoughtId = e.UpdatedFaviconThoughtId
            };
        }
    }
}
