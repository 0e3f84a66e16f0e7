using WelreLio.Core.Model;
using WelreLio.Core.Model.Dto;

namespace WelreLio.Core
{
    /// <summary>
    /// The Evictor class represents a 'change' that causes changes in the local db and will cause changes in the UI.
    /// The <see cref="HasChanges"/> property is set to indicate if anything changed. 
    /// Additionally, it represents changes that should trigger a re-eval of UI eviction actions (i.e. this is hard
    /// coded in a number of places so that needs to change to by a dynamic lookup).  
    /// Each set of <see cref="Thought"/> s or <see cref="Link"/> s that are added via their With...() methods,
    /// will double as a list of digits to notify the UI of changes.
    /// For the most part, <see cref="HasChanges"/> true will trigger an update of all content in the UI (this can be
    /// improved over time / refinements made as needed).
    ///
    /// In terms of how it works, the Evictor is the object that ExecuteInsertTransactionAsync / ExecuteDeleteTransactionAsync
    /// methods return the evictor.  
    /// After the SyncOperationProcessor queues up a batch of updates, it saves all. 
    /// The resulting Evictor will get passed up the chain in: 
    ///     OperationProcessorListenerHandler
    ///     ServerConnectorCore.OnChanged
    ///     RegisterChangeListener (in ThoughtClient)
    /// There, the thought client will look at the details of the Evictor for changed tabs and thoughts and update
    /// any needed in-memory structures after finding all changed thoughts present in those IDs.
    /// </summary>
    public sealed class Evictor
    {
        #region  Properties

        /// <summary>
        /// A fresh Guid per instance; FromEvictorDto overwrites it so an evictor keeps its identity
        /// across a DTO round trip.
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// Original data change reason for brain invalidation (connection vs local). This is passed to
        /// the Evictor for UI iteration implications (i.e. show alerts that may confuse the end user).
        /// </summary>
        public DataChangeReason Reason { get; }

        public Guid BrainId { get; }

        public Guid UserId { get; }

        /// <summary>
        /// Force a refresh (i.e. due to a renamed thought / brain name title, deleted thought, etc ; basically anything that
        /// may not cause a delta to welrelio content but does cause updates to the UI).
        /// </summary>
        public bool NeedsBrainAttachmentsRefresh { get; private set; }

        /// <summary>
        /// A new favicon was added for the thoughtId.
        /// </summary>
        public Guid? UpdatedFaviconThoughtId { get; private set; }

        /// <summary>
        /// setting type or value change.
        /// </summary>
        public bool NeedsBrainSettingsRefresh { get; private set; }

        /// <summary>
        /// blunt tool if a brain content tab generation is needed (decided not to do this anymore
        /// but will hold off on the refactor till after the current release).
        /// </summary>
        public bool RefreshAllContent { get; private set; }

        /// <summary>
        /// Did something occur requiring a brain content update (for any source and event edge cases)?
        /// </summary>
        public bool NeedsAnyContentRefresh { get => sourceIdsNeedingContentRefresh.Count > 0 || RefreshAllContent; }

        /// <summary>
        /// Did a specific content source needs a refresh due to a change.
        /// </summary>
        public bool NeedsContentRefresh(Guid sourceId) { return RefreshAllContent || sourceIdsNeedingContentRefresh.Contains(sourceId); }

        /// <summary>
        /// Internal implementation detail for determining the source ids that need a refresh.
        /// </summary>
        public HashSet<Guid> SourceIdsNeedingContentRefresh
        {
            // Returns a copy, so callers cannot change the internal set; each call allocates a new
            // set.
            get { return new HashSet<Guid>(sourceIdsNeedingContentRefresh); }
        }

        /// <summary>
        /// Did the tab name change.
        /// </summary>
        public bool NeedsTabNameRefresh { get; private set; }

        /// <summary>
        /// If the whole tab was deleted.
        /// </summary>
        public bool VisibilityChanged { get; private set; }

        /// <summary>
        /// Welrelio name title changed due to a rename.
        /// </summary>
        public bool ThoughtRenamed { get; private set; }

        /// <summary>
        /// Flag for if a WpfTags list needs to be refreshed.
        /// </summary>
        public bool NeedsTypesRefresh { get; private set; }

        /// <summary>
        /// Flag for if a WpfTags list needs to be refreshed.
        /// </summary>
        public bool NeedsTagsRefresh { get; private set; }

        /// <summary>
        /// Flag for if the wallpaper needs to be refreshed.
        /// </summary>
        public bool NeedsWallpaperRefresh { get; private set; }

        /// <summary>
        /// Flag for if the Pins need to be refreshed.
        /// </summary>
        public bool NeedsPinsRefresh { get; private set; }

        /// <summary>
        /// Flag for if the Icon need to be refreshed.
        /// </summary>
        public bool NeedsIconRefresh { get; private set; }

        /// <summary>
        /// Add a thought item.
        /// For UI update notifications, not data evaluations.
        /// </summary>
        public HashSet<EntityEviction> Thoughts { get; private set; } = new HashSet<EntityEviction>();

        /// <summary>
        /// Add a link item.
        /// For UI update notifications, not data evaluations.
        /// </summary>
        public HashSet<EntityEviction> Links { get; private set; } = new HashSet<EntityEviction>();

        /// <summary>
        /// Add an attachment item.
        /// For UI update notifications, not data evaluations.
        /// </summary>
        public HashSet<EntityEviction> Attachments { get; private set; } = new HashSet<EntityEviction>();

        /// <summary>
        /// Add a calendar event item.
        /// For UI update notifications, not data evaluations.
        /// </summary>
        public HashSet<EntityEviction> CalendarEvents { get; private set; } = new HashSet<EntityEviction>();

        /// <summary>
        /// Add a field definition item.
        /// </summary>
        public HashSet<EntityEviction> FieldDefinitions { get; private set; } = new HashSet<EntityEviction>();

        /// <summary>
        /// Add a field instance item.
        /// </summary>
        public HashSet<EntityEviction> FieldInstances { get; private set; } = new HashSet<EntityEviction>();

        /// <summary>
        /// Flags that more than thoughts / links / attachments / calendar evets / categories / or a refresh has
        /// happened (ie attachments needs a refresh, etc).
        /// </summary>
        public bool HasChanges
        {
            get
            {
                // Unlike HasData, this also counts IsNotesOnlyChange and RefreshAllContent, so the
                // two checks can disagree when only those are set.
                return
                    Thoughts.Count > 0 ||
                    Links.Count > 0 ||
                    Attachments.Count > 0 ||
                    SourceIdsNeedingContentRefresh.Count > 0 ||
                    CalendarEvents.Count > 0 ||
                    FieldDefinitions.Count > 0 ||
                    FieldInstances.Count > 0 ||
                    NeedsBrainAttachmentsRefresh ||
                    UpdatedFaviconThoughtId != null ||
                    VisibilityChanged ||
                    ThoughtRenamed ||
                    NeedsAnyContentRefresh ||
                    NeedsTabNameRefresh ||
                    NeedsTypesRefresh ||
                    NeedsTagsRefresh ||
                    NeedsWallpaperRefresh ||
                    NeedsPinsRefresh ||
                    NeedsIconRefresh ||
                    IsNotesOnlyChange ||
                    NeedsBrainSettingsRefresh ||
                    RefreshAllContent;
            }
        }

        #endregion

        // Private member to hold the source IDs needing a refresh
        private HashSet<Guid> sourceIdsNeedingContentRefresh = new HashSet<Guid>();

        // Private constructor for internal use only
        private Evictor(Guid brainId, Guid userId, DataChangeReason reason)
        {
            // Every instance gets its own Id, even when the same brain and user are changed twice.
            Id = Guid.NewGuid();
            BrainId = brainId;
            UserId = userId;
            Reason = reason;
        }

        // Public method to check if there's any data
        public bool HasData()
        {
            // IsNotesOnlyChange is not checked here, so an evictor whose only flag is
            // IsNotesOnlyChange reports no data.
            return
                // Bools
                NeedsPinsRefresh ||
                NeedsBrainSettingsRefresh ||
                NeedsAnyContentRefresh ||
                NeedsTabNameRefresh ||
                NeedsTypesRefresh ||
                NeedsTagsRefresh ||
                NeedsWallpaperRefresh ||
                NeedsBrainAttachmentsRefresh ||
                NeedsIconRefresh ||
                UpdatedFaviconThoughtId != null ||
                VisibilityChanged ||
                ThoughtRenamed ||

                // Hashset counts
                Thoughts.Count > 0 ||
                Links.Count > 0 ||
                Attachments.Count > 0 ||
                CalendarEvents.Count > 0 ||
                FieldDefinitions.Count > 0 ||
                FieldInstances.Count > 0;
        }

        /// <summary>
        /// Adds an <see cref="Entity"/> <see cref="Tombstone"/> to the appropriate hash set for
        /// eviction / UI update purposes.
        /// </summary>
        public void AddTombstone(Tombstone tombstone)
        {
            // Tombstones of other entity types are ignored; nothing is recorded for them.
            switch (tombstone.Type)
            {
                case Tombstone.EntityType.Attachment:
                {
                    Attachments.Add(new EntityEviction(tombstone.Id, true));
                    // An attachment deletion sets RefreshAllContent instead of refreshing one
                    // source.
                    WithContentRefresh(null, false);
                    break;
                }
                case Tombstone.EntityType.Link:
                {
                    Links.Add(new EntityEviction(tombstone.Id, true));
                    break;
                }
                case Tombstone.EntityType.Thought:
                {
                    Thoughts.Add(new EntityEviction(tombstone.Id, true));
                    break;
                }
            }
        }

        /// <summary>
        /// Constructs a new Evictor object.
        /// </summary>
        public static Evictor Create(
            Guid brainId,
            Guid userId)
        {
            // Uses DataChangeReason.Unspecified when the caller gives no reason.
            return new Evictor(brainId, userId, DataChangeReason.Unspecified);
        }

        /// <summary>
        /// Constructs a new Evictor object, specifying a reason for welrelio invalidation
        /// (i.e. connection hit or local user event).
        /// </summary>
        public static Evictor Create(
            Guid brainId,
            Guid userId,
            DataChangeReason reason)
        {
            return new Evictor(brainId, userId, reason);
        }

        /// <summary>
        /// Converts an evictor DTO to an evictor.
        /// </summary>
        public static Evictor FromEvictorDto(EvictorDto e)
        {
            // Null collections in the DTO become empty sets, so later Count checks never hit null.
            var evictor = new Evictor(e.BrainId, e.UserId, e.Reason)
            {
                Id = e.Id,
                Thoughts = new HashSet<EntityEviction>(e.Thoughts?.Select(EntityEviction.FromEntityEvictionDto) ?? Enumerable.Empty<EntityEviction>()),
                Links = new HashSet<EntityEviction>(e.Links?.Select(EntityEviction.FromEntityEvictionDto) ?? Enumerable.Empty<EntityEviction>()),
                Attachments = new HashSet<EntityEviction>(e.Attachments?.Select(EntityEviction.FromEntityEvictionDto) ?? Enumerable.Empty<EntityEviction>()),
                CalendarEvents = new HashSet<EntityEviction>(e.CalendarEvents?.Select(EntityEviction.FromEntityEvictionDto) ?? Enumerable.Empty<EntityEviction>()),
                FieldDefinitions = new HashSet<EntityEviction>(e.FieldDefinitions?.Select(EntityEviction.FromEntityEvictionDto) ?? Enumerable.Empty<EntityEviction>()),
                FieldInstances = new HashSet<EntityEviction>(e.FieldInstances?.Select(EntityEviction.FromEntityEvictionDto) ?? Enumerable.Empty<EntityEviction>()),
                NeedsBrainAttachmentsRefresh = e.NeedsBrainAttachmentsRefresh,
                NeedsBrainSettingsRefresh = e.NeedsBrainSettingsRefresh,
                RefreshAllContent = e.RefreshAllContent,
                IsNotesOnlyChange = e.IsNotesOnlyChange,
                sourceIdsNeedingContentRefresh = new HashSet<Guid>(e.SourceIdsNeedingContentRefresh ?? Enumerable.Empty<Guid>()),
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

            return evictor;
        }

        /// <summary>
        /// Mark that we need a brain settings refresh.
        /// </summary> 
        public Evictor WithBrainSettingsRefresh()
        {
            NeedsBrainSettingsRefresh = true;
            return this;
        }

        /// <summary>
        /// Mark that we need a wallpaper refresh.
        /// </summary> 
        public Evictor WithWallpaperRefresh()
        {
            NeedsWallpaperRefresh = true;
            return this;
        }

        /// <summary>
        /// Mark that a content source needs to be refreshed.
        /// </summary> 
        public Evictor WithContentRefresh(Guid? sourceId, bool isNotesOnlyChange)
        {
            // A null sourceId means every source, so RefreshAllContent is set and no id is added.
            if (sourceId == null)
            {
                RefreshAllContent = true;
            }
            else
            {
                sourceIdsNeedingContentRefresh.Add((Guid)sourceId);
            }
            // This overwrites rather than combines, so the last call decides IsNotesOnlyChange; a
            // later call with false clears an earlier true.
            IsNotesOnlyChange = isNotesOnlyChange;
            return this;
        }

        /// <summary>
        /// Set only through WithContentRefresh or FromEvictorDto.
        /// </summary>
        public bool IsNotesOnlyChange { get; private set; } = false;

        /// <summary>
        /// Mark that a tab's name changed.
        /// </summary>        
        public Evictor WithTabNameRefresh()
        {
            NeedsTabNameRefresh = true;
            return this;
        }

        /// <summary>
        /// Mark that a tab was deleted.
        /// </summary>        
        public Evictor WithVisibilityChange()
        {
            VisibilityChanged = true;
            return this;
        }

        /// <summary>
        /// Mark that a thought was renamed.
        /// </summary>        
        public Evictor WithThoughtRename()
        {
            ThoughtRenamed = true;
            return this;
        }

        /// <summary>
        /// Mark that the Categories list in the wpf tags control needs to be refreshed.
        /// </summary>
        public Evictor WithTypesRefresh()
        {
            NeedsTypesRefresh = true;
            return this;
        }

        /// <summary>
        /// Mark that the Tags list in the wpf tags control needs to be refreshed.
        /// </summary>
        public Evictor WithTagsRefresh()
        {
            NeedsTagsRefresh = true;
            return this;
        }

        /// <summary>
        /// Mark that the Pins need to be refreshed.
        /// </summary>
        public Evictor WithPinsRefresh()
        {
            NeedsPinsRefresh = true;
            return this;
        }

        /// <summary>
        /// Mark that we need a brain icon refresh.
        /// </summary> 
        public Evictor WithIconRefresh()
        {
            NeedsIconRefresh = true;
            return this;
        }

        /// <summary>
        /// Mark that welrelio's attachments need to be refreshed.
        /// </summary>
        public Evictor WithBrainAttachments()
        {
            NeedsBrainAttachmentsRefresh = true;
            return this;
        }

        /// <summary>
        /// Specify an array of thought guids that were updated.
        /// </summary>       
        public Evictor WithThoughts(params Guid[] thoughtIds)
        {
            // An empty array adds nothing, and a repeated id is stored only as far as
            // EntityEviction equality merges it.
            foreach (var thoughtId in thoughtIds)
            {
                Thoughts.Add(new EntityEviction(thoughtId));
            }
            return this;
        }

        /// <summary>
        /// Specify an array of field definition guids that were updated.
        /// </summary>       
        public Evictor WithFieldDefinitions(params Guid[] fieldDefinitionIds)
        {
            foreach (var id in fieldDefinitionIds)
            {
                FieldDefinitions.Add(new EntityEviction(id));
            }
            return this;
        }

        /// <summary>
        /// Specify an array of field instance guids that were updated.
        /// </summary>       
        public Evictor WithFieldInstances(params Guid[] fieldInstanceIds)
        {
            foreach (var id in fieldInstanceIds)
            {
                FieldInstances.Add(new EntityEviction(id));
            }
            return this;
        }

        public Evictor UpdatedFavicon(Guid thoughtId)
        {
            // Only one favicon thought is kept; a second call replaces the first id.
            UpdatedFaviconThoughtId = thoughtId;
            return this;
        }

        /// <summary>
        /// Specify an array of thought guids that were deleted.
        /// </summary>       
        public Evictor WithDeletedThoughts(params Guid[] thoughtIds)
        {
            foreach (var thoughtId in thoughtIds)
            {
                // The true flag marks the entry as a deletion, unlike WithThoughts.
                Thoughts.Add(new EntityEviction(thoughtId, true));
            }
            return this;
        }

        /// <summary>
        /// Specify an array of link guids that were updated.
        /// </summary>    
        public Evictor WithLinks(params Guid[] linkIds)
        {
            foreach (var linkId in linkIds)
            {
                Links.Add(new EntityEviction(linkId));
            }
            return this;
        }

        /// <summary>
        /// Specify an array of link guids that were deleted.
        /// </summary>    
        public Evictor WithDeletedLinks(params Guid[] linkIds)
        {
            foreach (var linkId in linkIds)
            {
                Links.Add(new EntityEviction(linkId, true));
            }
            return this;
        }

        /// <summary>
        /// Specify an array of attachment guids that were updated.
        /// </summary>   
        public Evictor WithAttachments(params Guid[] attachmentIds)
        {
            foreach (var attachmentId in attachmentIds)
            {
                Attachments.Add(new EntityEviction(attachmentId));
            }
            // Any attachment update forces a full content refresh and also resets
            // IsNotesOnlyChange to false.
            WithContentRefresh(null, false);
            return this;
        }

        /// <summary>
        /// Specify an array of attachment guids that were deleted.
        /// </summary>   
        public Evictor WithDeletedAttachments(params Guid[] attachmentIds)
        {
            foreach (var attachmentId in attachmentIds)
            {
                Attachments.Add(new EntityEviction(attachmentId, true));
            }
            // Like WithAttachments, this sets RefreshAllContent and clears IsNotesOnlyChange.
            WithContentRefresh(null, false);
            return this;
        }

        /// <summary>
        /// Specify an array of calendar event guids that were updated.
        /// </summary>   
        public Evictor WithCalendarEvents(params Guid[] eventIds)
        {
            foreach (var eventId in eventIds)
            {
                CalendarEvents.Add(new EntityEviction(eventId));
            }
            return this;
        }

        /// <summary>
        /// Specify an array of calendar event guids that were deleted.
        /// </summary>   
        public Evictor WithDeletedCalendarEvents(params Guid[] eventIds)
        {
            foreach (var eventId in eventIds)
            {
                CalendarEvents.Add(new EntityEviction(eventId, true));
            }
            return this;
        }
    }
}
