/*
 * Builds Lucene documents for thoughts, links, attachments and calendar events and writes them
 * through the shared index writer, which removes any earlier document with the same id unless told
 * to only add. It also deletes documents by entity id or by brain id. Writes are not committed on
 * the spot: QueueCommit records the brain/user pair and starts a one-shot five-second timer whose
 * handler calls CommitNow, so writes queued while that timer runs share one commit. CommitNow
 * commits under a lock, clears the pending pairs, refreshes the searcher manager and records the
 * success time. On failure it sets the out-of-memory or corruption state, disposes the writer and
 * rethrows. Every write or delete first checks IsIndexAvailable and does nothing when the index is
 * unavailable.
 */
using Lucene.Net.Documents;
using Lucene.Net.Index;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Timer = System.Timers.Timer;
using WelreLio.Sys.Logging;
using WelreLio.Client;
using WelreLio.SkiaCommon;

namespace WelreLio.Search.Lucene;

public partial class LuceneSearcher : ISearcher, IAsyncDisposable
{
    #region Private methods
    
    private void AddToThoughtIndex(string brainId, int brainVisibility, string id, string name, string label, int kind, 
        int sourceType, int acType, string typeId, string tagIds, long creationDate, long modificationDate, long indexDate,
        long forgottenDate, string isOrphan, string isParentless, bool updateExisting = true)
    {
        // When the index is unavailable the thought is silently not indexed and the caller gets no
        // error; the same guard opens every add and remove method below.
        if (!IsIndexAvailable)
        {
            return;
        }
        
        // The name is written into four text fields: the plain and raw name fields get boost 2,
        // while the thought-or-link fields, shared only by thoughts and links, get boost 12 and so
        // weigh more for matches on those fields.
        var nameField = new TextField(NameField, name, Field.Store.YES) { Boost = 2f };
        var rawNameField = new TextField(RawNameField, name, Field.Store.YES) { Boost = 2f };
        var nameOrTextField = new TextField(ThoughtOrLinkNameField, name, Field.Store.YES) { Boost = 12f };
        var rawNameOrTextField = new TextField(ThoughtOrLinkRawNameField, name, Field.Store.YES) { Boost = 12f };
        
        // StringField values (ids, brain id, type id, orphan flags) are indexed as single
        // untokenized terms, so they can be matched exactly. TextField values are tokenized.
        // NameSortField is indexed but not stored, so it never comes back in a hit.
        var document = new Document
        {
            new Int32Field(EntityTypeField, FieldEntityType.Thought, Field.Store.YES),
            new StringField(BrainIdField, brainId, Field.Store.YES),
            new Int32Field(BrainVisibilityField, brainVisibility, Field.Store.YES),
            new StringField(IdField, id, Field.Store.YES),
            nameField,rawNameField,
            nameOrTextField, rawNameOrTextField,
            new TextField(NameInitialismField, GetInitialism(name), Field.Store.YES),
            new TextField(NameSortField, name, Field.Store.NO),
            new TextField(LabelField, label, Field.Store.YES),
            new TextField(LabelInitialismField, GetInitialism(label), Field.Store.YES),
            new Int32Field(ThoughtKindField, kind, Field.Store.YES),
            new Int32Field(SourceTypeField, sourceType, Field.Store.YES),
            new Int32Field(ACTypeField, acType, Field.Store.YES),
            new StringField(TypeIdField, typeId, Field.Store.YES),
            new TextField(TagIdsField, tagIds, Field.Store.YES),
            new Int64Field(CreationDateField, creationDate, Field.Store.YES),
            new Int64Field(ModificationDateField, modificationDate, Field.Store.YES),
            new Int64Field(ForgottenDateField, forgottenDate, Field.Store.YES),
            new Int64Field(IndexDateField, indexDate, Field.Store.YES),
            new StringField(IsOrphanField, isOrphan, Field.Store.YES),
            new StringField(IsParentlessField, isParentless, Field.Store.YES)
        };
        // UpdateDocument deletes every document whose IdField term equals id and then adds this
        // one. With false no delete happens, so an existing document for the same id stays and a
        // second one is added.
        if(updateExisting)
        {
            _indexWriter.UpdateDocument(new Term(IdField, id), document);
        }
        else
        {
            _indexWriter.AddDocument(document);    
        }
    }
    
    /// <summary>
    /// Link documents share the thought layout apart from the kind going into LinkKindField and the
    /// absence of access type, tags, forgotten date and orphan flags.
    /// </summary>
    private void AddToLinkIndex(string brainId, int brainVisibility, string id, string name, string label, int kind, 
        int sourceType, string typeId, long creationDate, long modificationDate, long indexDate,
        bool updateExisting = true)
    {
        if (!IsIndexAvailable)
        {
            return;
        }
        
        var nameField = new TextField(NameField, name, Field.Store.YES) { Boost = 2f };
        var rawNameField = new TextField(RawNameField, name, Field.Store.YES) { Boost = 2f };
        var nameOrTextField = new TextField(ThoughtOrLinkNameField, name, Field.Store.YES) { Boost = 12f };
        var rawNameOrTextField = new TextField(ThoughtOrLinkRawNameField, name, Field.Store.YES) { Boost = 12f };
        
        var document = new Document
        {
            new Int32Field(EntityTypeField, FieldEntityType.Link, Field.Store.YES),
            new StringField(BrainIdField, brainId, Field.Store.YES),
            new Int32Field(BrainVisibilityField, brainVisibility, Field.Store.YES),
            new StringField(IdField, id, Field.Store.YES),
            nameField, rawNameField,
            nameOrTextField, rawNameOrTextField,
            new TextField(NameInitialismField, GetInitialism(name), Field.Store.YES),
            new TextField(NameSortField, name, Field.Store.NO),
            new TextField(LabelField, label, Field.Store.YES),
            new TextField(LabelInitialismField, GetInitialism(label), Field.Store.YES),
            new Int32Field(LinkKindField, kind, Field.Store.YES),
            new Int32Field(SourceTypeField, sourceType, Field.Store.YES),
            new StringField(TypeIdField, typeId, Field.Store.YES),
            new Int64Field(CreationDateField, creationDate, Field.Store.YES),
            new Int64Field(ModificationDateField, modificationDate, Field.Store.YES),
            new Int64Field(IndexDateField, indexDate, Field.Store.YES)
        };
        if(updateExisting)
        {
            _indexWriter.UpdateDocument(new Term(IdField, id), document);
        }
        else
        {
            _indexWriter.AddDocument(document);    
        }
    }
    
    /// <summary>
    /// Attachments get no thought-or-link name fields, so queries on those fields never match
    /// attachments. HasTodo is stored as the exact string passed, "false" by default.
    /// </summary>
    private void AddToAttachmentIndex(string brainId, int brainVisibility, string id, string name, int type,
        string sourceId, int sourceType, string sourceName, int sourceAcType, string location, string content,
        long dataLength, long creationDate, long modificationDate, long indexDate, string hasTodo = "false",
        bool updateExisting = true)
    {
        if(!IsIndexAvailable)
        {
            return;
        }

        var nameField = new TextField(NameField, name, Field.Store.YES) { Boost = 2f };
        var rawNameField = new TextField(RawNameField, name, Field.Store.YES) { Boost = 2f };
        
        // LocationLengthField holds the character count of location, for example 12 for a
        // 12-character path, and ContentField carries the attachment text.
        var document = new Document
        {
            new Int32Field(EntityTypeField, FieldEntityType.Attachment, Field.Store.YES),
            new StringField(BrainIdField, brainId, Field.Store.YES),
            new Int32Field(BrainVisibilityField, brainVisibility, Field.Store.YES),
            new StringField(IdField, id, Field.Store.YES),
            nameField, rawNameField,
            new TextField(NameInitialismField, GetInitialism(name), Field.Store.YES),
            new TextField(NameSortField, name, Field.Store.NO),
            new TextField(SourceNameField, sourceName, Field.Store.YES),
            
            new Int32Field(TypeField, type, Field.Store.YES),
            new Int32Field(ACTypeField, sourceAcType, Field.Store.YES),
            new StringField(SourceIdField, sourceId, Field.Store.YES),
            new Int32Field(SourceTypeField, sourceType, Field.Store.YES),
            
            new StringField(LocationField, location, Field.Store.YES),
            new Int32Field(LocationLengthField, location.Length, Field.Store.YES),
            new TextField(ContentField, content, Field.Store.YES),
            new Int64Field(DataLengthField, dataLength, Field.Store.YES),
            new Int64Field(CreationDateField, creationDate, Field.Store.YES),
            new Int64Field(ModificationDateField, modificationDate, Field.Store.YES),
            new Int64Field(IndexDateField, indexDate, Field.Store.YES),
            new StringField(HasTodoField, hasTodo, Field.Store.YES)
        };
        // Same rule as the other adders: true replaces by id, false only adds.
        if(updateExisting)
        {
            _indexWriter.UpdateDocument(new Term(IdField, id), document);
        }
        else
        {
            _indexWriter.AddDocument(document);
        }
    }
    
    /// <summary>
    /// Event documents put the owning source's name and access type alongside the event, and search
    /// its description and location together through ContentField.
    /// </summary>
    private void AddToEventIndex(string brainId, int brainVisibility, string id, string name, string location,
        string description, int sourceType, string sourceName, int sourceAcType, long creationDate,
        long modificationDate, long indexDate, bool updateExisting = true)
    {
        if(!IsIndexAvailable)
        {
            return;
        }

        var nameField = new TextField(NameField, name, Field.Store.YES) { Boost = 2f };
        var rawNameField = new TextField(RawNameField, name, Field.Store.YES) { Boost = 2f };
        // Joining with a space keeps words of both parts apart, so description "Team sync" and
        // location "Room 4" give "Team sync Room 4"; when both are empty the content is a single
        // space.
        var content = description + " " + location;
        var document = new Document
        {
            new Int32Field(EntityTypeField, FieldEntityType.Event, Field.Store.YES),
            new StringField(BrainIdField, brainId, Field.Store.YES),
            new Int32Field(BrainVisibilityField, brainVisibility, Field.Store.YES),
            new StringField(IdField, id, Field.Store.YES),
            nameField, rawNameField,
            new TextField(NameInitialismField, GetInitialism(name), Field.Store.YES),
            new TextField(NameSortField, name, Field.Store.NO),
            new TextField(SourceNameField, sourceName, Field.Store.YES),
            new TextField(ContentField, content, Field.Store.YES),
            new Int32Field(SourceTypeField, sourceType, Field.Store.YES),
            new Int32Field(ACTypeField, sourceAcType, Field.Store.YES),
            new Int64Field(CreationDateField, creationDate, Field.Store.YES),
            new Int64Field(ModificationDateField, modificationDate, Field.Store.YES),
            new Int64Field(IndexDateField, indexDate, Field.Store.YES)
        };
        if(updateExisting)
        {
            _indexWriter.UpdateDocument(new Term(IdField, id), document);
        }
        else
        {
            _indexWriter.AddDocument(document);
        }
    }

    /// <summary>
    /// Takes the first character of each word after punctuation is removed, keeping its case, so
    /// "Project Alpha Launch" gives "PAL". When nothing is left after removing punctuation, the
    /// result is an empty string.
    /// </summary>
    private string GetInitialism(string text)
    {
        var newText = text.RemovePunctuation();
        // Split() with no arguments splits on whitespace and yields empty entries for runs of
        // spaces, which the where clause drops.
        return !string.IsNullOrEmpty(newText) ? string.Join("", from word in newText.Split() where !string.IsNullOrEmpty(word) select word[0]) : "";
    }
    
    /// <summary>
    /// The pair is recorded before the lock so that it is in the pending set even when a commit is
    /// already scheduled; that set is what the failure path in CommitNow walks.
    /// </summary>
    private void QueueCommit(Guid brainId, Guid userId)
    {
        _brainsPendingCommit.TryAdd((brainId, userId));

        lock (_commitPendingLock)
        {
            // A scheduled commit will pick up this write as well, so no new timer is started.
            if (_isCommitPending)
            {
                return;
            }

            _isCommitPending = true;

            // The previous timer is detached and disposed before replacement so that only the
            // newest timer can call the handler.
            if (_commitPendingTimer != null)
            {
                _commitPendingTimer.Elapsed -= OnCommitPendingTimerElapsed;
                _commitPendingTimer.Dispose();
            }
            // AutoReset false makes the timer fire once; Enabled true starts it at once.
            _commitPendingTimer = new Timer(5000) { AutoReset = false, Enabled = true }; // 5 seconds.
            _commitPendingTimer.Elapsed += OnCommitPendingTimerElapsed;
        }
    }
    
    /// <summary>
    /// Runs on a timer thread, so every exception is caught here. CommitNow already sets the
    /// corruption flag and raises the event before rethrowing a general exception, so the guard
    /// below stops a second raise; for out-of-memory CommitNow raises nothing, so the event is
    /// raised here.
    /// </summary>
    private void OnCommitPendingTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            CommitNow();
        }
        catch (OutOfMemoryException oome)
        {
            _isOutOfMemory = true;
            logger.Error($"OutOfMemoryException in commit timer: {oome}");
            RaiseUnrecoverableCorruption(oome);
        }
        catch (Exception ex)
        {
            logger.Error($"Exception in commit timer: {ex}");
            if (!_isIndexCorrupt && !_isOutOfMemory)
            {
                _isIndexCorrupt = true;
                _indexCorruptionException = ex;
                RaiseUnrecoverableCorruption(ex);
            }
        }
    }

    /// <summary>
    /// The locks are always taken in the order commit lock, then pending lock. Clearing the pending
    /// flag before the commit means writes queued during the commit start a new timer and are
    /// committed later.
    /// </summary>
    private void CommitNow()
    {
        if (!IsIndexAvailable)
        {
            return;
        }

        lock (_commitLock)
        {
            lock (_commitPendingLock)
            {
                _isCommitPending = false;
            }

            logger.Debug("Commit index starting...");

            try
            {
                _indexWriter.Commit();
                // Pending pairs are cleared only after a successful commit; on failure they stay
                // so the catch below can mark each brain.
                _brainsPendingCommit.Clear();
            }
            catch (OutOfMemoryException oome)
            {
                _isOutOfMemory = true;
                logger.Error($"OutOfMemoryException caught during commit. \n" +
                             $"Exception: {oome}");
                DisposeWriterQuietly(); // close it to prevent future commits
                throw;
            }
            catch (Exception ex)
            {
                _isIndexCorrupt = true;
                _indexCorruptionException = ex;
                logger.Error($"Exception caught during commit. \n" +
                             $"Exception: {ex}");
                
                // Each pending brain's integrity-check time is set to five minutes before the last
                // successful commit, for example 10:00 becomes 09:55. The task is not awaited; its
                // exceptions are only logged.
                var integrityCheckDateTime = _lastSuccessfulCommitTime.AddMinutes(-5);
                SetIndexIntegrityCheckDateTimeForBrainsPendingCommitAsync(integrityCheckDateTime).EnableExceptionLogging();
                
                RaiseUnrecoverableCorruption(ex);
                // Rethrowing after disposing lets the timer handler see the failure after the
                // corruption event was already raised.
                DisposeWriterQuietly();
                throw;
            }
        }

        // MaybeRefresh is not harmful if no progress was made
        _searcherManager.MaybeRefresh();
        logger.Debug("Commit index complete.");

        // The success time is recorded only after the commit, the refresh and this status check
        // all finish without throwing.
        CheckIndexStatus();

        _lastSuccessfulCommitTime = DateTime.UtcNow;
    }

    /// <summary>
    /// Updates run one at a time in set order; Item1 is the brain id and Item2 the user id,
    /// matching the tuple order in QueueCommit.
    /// </summary>
    private async Task SetIndexIntegrityCheckDateTimeForBrainsPendingCommitAsync(DateTime integrityCheckDateTime)
    {
        foreach (var item in _brainsPendingCommit)
        {
            await _clientLogic.SetLastIndexIntegrityCheckDateTimeAsync(item.Item1, item.Item2, integrityCheckDateTime);
        }
    }

    private void RemoveFromIndex(Guid id)
    {
        if (!IsIndexAvailable)
        {
            return;
        }

        // Deletes every document whose id term matches, whatever the entity type. Like all writes
        // it takes effect for searches only after a commit.
        _indexWriter.DeleteDocuments(new Term(IdField, id.ToString()));
    }

    private void RemoveBrainFromIndex(Guid brainId)
    {
        if (!IsIndexAvailable)
        {
            return;
        }

        // Every document type stores BrainIdField, so this removes all thoughts, links,
        // attachments and events of the brain.
        _indexWriter.DeleteDocuments(new Term(BrainIdField, brainId.ToString()));
    }

    private void AddThoughtToSearchIndex(Thought thought, BrainVisibility brainVisibility,
        IEnumerable<Guid>? tagIds, bool isOrphan, bool isParentless, bool updateExisting = true)
    {
        // A missing type id becomes the Guid.Empty string so the exact-match field always has a
        // value. Missing or empty tags likewise become a single Guid.Empty string; otherwise the
        // ids are joined with spaces.
        var typeId = thought.TypeId == null ? Guid.Empty.ToString() : thought.TypeId.Value.ToString();
        var tags = tagIds == null || !tagIds.Any() ? Guid.Empty.ToString() : string.Join(" ", tagIds);
        var creationDate = thought.CreationDateTime.Ticks;
        var modificationDate = thought.ModificationDateTime.Ticks;
        // Dates are stored as ticks, and 0 marks a thought that was never forgotten.
        var forgottenDate = thought.ForgottenDateTime == null ? 0 : thought.ForgottenDateTime.GetValueOrDefault().Ticks;
        var indexDate = DateTime.UtcNow.Ticks;
        
        // The orphan and parentless flags go in as "true" or "false" in lower case, which queries
        // must match exactly; the label is passed as an empty string when null.
        AddToThoughtIndex(thought.BrainId.ToString(), (int)brainVisibility, thought.Id.ToString(), 
            thought.NameForSearch, thought.Label ?? "", (int)thought.Kind, (int)thought.SourceType, 
            thought.ACType, typeId, tags, creationDate, modificationDate, indexDate, forgottenDate, 
            isOrphan.ToString().ToLowerInvariant(), isParentless.ToString().ToLowerInvariant(), updateExisting);
    }
    
    private void AddLinkToSearchIndex(Link link, string linkTypeName, BrainVisibility brainVisibility,
        bool updateExisting = true)
    {
        // Only normal links are indexed; for any other kind nothing is written and any earlier
        // document for the link stays as it is.
        if (link.Kind != LinkKind.Normal)
        {
            return;
        }

        // Falls back to the link type name, so a link with an empty search name and type name
        // "depends on" is indexed under "depends on". When both are empty, the link is not
        // indexed.
        var nameForSearch = !string.IsNullOrEmpty(link.NameForSearch) ? link.NameForSearch : linkTypeName;

        if (string.IsNullOrEmpty(nameForSearch))
        {
            return;
        }

        var typeId = link.TypeId == null ? Guid.Empty.ToString() : link.TypeId.Value.ToString();
        var creationDate = link.CreationDateTime.Ticks;
        var modificationDate = link.ModificationDateTime.Ticks;
        
        var indexDate = DateTime.UtcNow.Ticks;
        
        AddToLinkIndex(link.BrainId.ToString(), (int)brainVisibility, link.Id.ToString(),
            nameForSearch, "",
            (int)link.Kind, (int)link.SourceType, typeId, 
            creationDate, modificationDate, indexDate,
            updateExisting);
    }

    private void AddCalendarEventToSearchIndex(CalendarEvent calendarEvent, BrainVisibility brainVisibility, string sourceName, int sourceAcType, bool updateExisting = true)
    {
        // Cancelled events are skipped but not removed, so an earlier document for the event stays
        // in the index.
        if (calendarEvent.Status == CalendarEventStatus.Cancelled)
        {
            return;
        }

        var indexDate = DateTime.UtcNow.Ticks;
        var creationDate = calendarEvent.CreationDateTime.Ticks;
        var modificationDate = calendarEvent.ModificationDateTime.Ticks;
        
        // Null location, description and source name become empty strings before the event
        // document is built.
        AddToEventIndex(calendarEvent.BrainId.ToString(), (int)brainVisibility, calendarEvent.Id.ToString(),
            calendarEvent.NameForSearch, calendarEvent.Location ?? "", calendarEvent.Description ?? "",
            (int)calendarEvent.SourceType, sourceName ?? "", sourceAcType,
            creationDate, modificationDate, indexDate,
            updateExisting);
    }

    #endregion
}
