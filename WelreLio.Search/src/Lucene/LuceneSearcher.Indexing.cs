using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using WelreLio.Client;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using Thought = WelreLio.Core.Model.Thought;

namespace WelreLio.Search.Lucene;

/// <summary>
/// Adding and updating index entries for single entities (as the ISearcher update calls and the
/// indexing runs do), the query rewriting done before parsing, and the complete-index pass.
/// </summary>
public partial class LuceneSearcher
{
    private const int MAX_INDEXED_TEXT_LENGTH = 32000;
    private const int MAX_INDEXED_PART_LENGTH = 8000;

    public async Task AddOrUpdateAttachmentSourceInIndexAsync(BrainContext brainContext, IAttachmentSource entity, bool indexAttachments, bool indexCalendarEvents, IEnumerable<Guid>? tagIds)
    {
        await AddAttachmentSourceToSearchIndexAsync(brainContext, entity, tagIds, 0, 0,
            indexAttachments: indexAttachments, indexCalendarEvents: indexCalendarEvents);
        QueueCommit(brainContext.BrainId, brainContext.Brain.UserId);
    }

    public async Task AddOrUpdateAttachmentInIndexAsync(BrainContext brainContext, Attachment attachment, IAttachmentSource source)
    {
        await AddAttachmentToSearchIndexAsync(attachment, brainContext, source.Id, source.SourceType, source.CleanedUpName,
            (source as Thought)?.ACType ?? 1, _coreBlobStore);
        QueueCommit(brainContext.BrainId, brainContext.Brain.UserId);
    }

    public Task AddOrUpdateEventInIndexAsync(BrainContext brainContext, CalendarEvent calendarEvent, IAttachmentSource source)
    {
        AddCalendarEventToSearchIndex(calendarEvent, brainContext.Brain.BrainVisibility, source?.CleanedUpName, (source as Thought)?.ACType ?? 0);
        QueueCommit(brainContext.BrainId, brainContext.Brain.UserId);
        return Task.CompletedTask;
    }

    /// <summary>ISearcher's order of the callbacks is completed, then failed; the check is timed for the average.</summary>
    async Task ISearcher.PerformIndexIntegrityCheckAsync(BrainContext brainContext, List<IAttachmentSource> attachmentSources,
        List<Attachment> attachments, List<CalendarEvent> events, List<Guid> deletedEntitiesIds,
        Func<Task> integrityCheckCompletedAsync, Func<Task> integrityCheckFailedAsync)
    {
        var stopwatch = Stopwatch.StartNew();
        await PerformIndexIntegrityCheckAsync(brainContext, attachmentSources, attachments, events, deletedEntitiesIds,
            integrityCheckFailedAsync, integrityCheckCompletedAsync);
        Interlocked.Add(ref _indexIntegrityCheckTime, stopwatch.ElapsedMilliseconds);
        Interlocked.Increment(ref _indexIntegrityCheckCount);
    }

    /// <summary>
    /// Indexes a thought or link, and optionally its attachments and calendar events. Orphan and
    /// parentless flags come from the pre-pass sets when given, else from the thought's graph.
    /// useAlternate selects replacing an existing document. Returns the attachment and event
    /// counts with this source's ones added.
    /// </summary>
    private async Task<(int, int)> AddAttachmentSourceToSearchIndexAsync(BrainContext brainContext, IAttachmentSource source,
        IEnumerable<Guid>? tagIds, int attachmentCount, int eventCount, bool overwriteForget = false, bool resetWfp = false,
        bool useAlternate = true, Action? flushDocumentLambda = null, Stopwatch? lastCommitStopwatch = null,
        HashSet<Guid>? thoughtsWithParents = null, HashSet<Guid>? thoughtsWithAnyRelation = null,
        bool indexAttachments = true, bool indexCalendarEvents = true)
    {
        var brainVisibility = brainContext.Brain.BrainVisibility;
        int acType = 1;
        if (source is Thought thought)
        {
            acType = thought.ACType;
            bool isOrphan, isParentless;
            if (thoughtsWithParents != null && thoughtsWithAnyRelation != null)
            {
                isParentless = !thoughtsWithParents.Contains(thought.Id);
                isOrphan = !thoughtsWithAnyRelation.Contains(thought.Id);
            }
            else
            {
                var graph = (await brainContext.GetThoughtGraphAsync(thought.Id, false))?.Data;
                isParentless = graph == null || graph.Parents.Count == 0;
                isOrphan = isParentless && (graph == null || graph.Children.Count == 0 && graph.Jumps.Count == 0);
                tagIds ??= graph?.Tags.Select(t => t.Id).ToList();
            }
            AddThoughtToSearchIndex(thought, brainVisibility, tagIds, isOrphan, isParentless, useAlternate);
        }
        else if (source is Link link)
        {
            var linkTypeName = link.TypeId is Guid typeId ? (await brainContext.GetThoughtAsync(typeId))?.Thought?.Name ?? "" : "";
            AddLinkToSearchIndex(link, linkTypeName, brainVisibility, useAlternate);
        }

        if (indexAttachments)
        {
            var attachments = (await brainContext.GetAttachmentsForIndexingAsync(source.Id, source.SourceType))?.Data?.Attachments ?? [];
            foreach (var attachment in attachments)
            {
                await AddAttachmentToSearchIndexAsync(attachment, brainContext, source.Id, source.SourceType, source.CleanedUpName, acType, _coreBlobStore, skipDelete: true);
                attachmentCount++;
            }
        }

        if (indexCalendarEvents && _coreConfiguration.CalendarEventIndexing)
        {
            var events = (await brainContext.GetCalendarEventsForSourceAsync(source.Id))?.CalendarEvents ?? [];
            foreach (var calendarEvent in events)
            {
                AddCalendarEventToSearchIndex(calendarEvent, brainVisibility, source.CleanedUpName, acType, useAlternate);
                eventCount++;
            }
        }

        flushDocumentLambda?.Invoke();
        return (attachmentCount, eventCount);
    }

    /// <summary>
    /// Indexes one attachment with its extracted text. Without skipDelete its old document is
    /// deleted first and the new one added; with it, the old one is replaced in one step.
    /// </summary>
    private async Task AddAttachmentToSearchIndexAsync(Attachment attachment, BrainContext brainContext, Guid sourceId,
        Attachment.EntityType sourceType, string sourceName, int acType, ICoreBlobStore blobStore, bool skipDelete = false)
    {
        var content = await GetAttachmentContentAsync(attachment, blobStore, brainContext, null);
        var hasTodo = await DetermineHasTodoAsync(attachment, content, brainContext, sourceId, sourceType) ? "true" : "false";
        if (!skipDelete)
            RemoveFromIndex(attachment.Id);
        AddToAttachmentIndex(attachment.BrainId.ToString(), (int)brainContext.Brain.BrainVisibility, attachment.Id.ToString(),
            !attachment.IsNote ? attachment.Name ?? "" : "", (int)attachment.Type, sourceId.ToString(), (int)sourceType,
            sourceName ?? "", acType, attachment.Location ?? "", content ?? "", attachment.DataLength,
            attachment.CreationDateTime.Ticks, attachment.ModificationDateTime.Ticks, DateTime.UtcNow.Ticks, hasTodo, skipDelete);
    }

    /// <summary>True when the notes hold an open to-do line ("- ", as the to-do list reads them).</summary>
    private Task<bool> DetermineHasTodoAsync(Attachment attachment, string content, BrainContext brainContext, Guid sourceId, Attachment.EntityType sourceType) =>
        Task.FromResult(!string.IsNullOrEmpty(content) && WelreLio.Client.ToDoList.ToDoSource.ToDoItemRegex.IsMatch(content));

    private static string TruncateTitleAndMarkdown(string text) =>
        string.IsNullOrEmpty(text) ? "" : text.Length <= MAX_INDEXED_TEXT_LENGTH ? text : text.Substring(0, MAX_INDEXED_TEXT_LENGTH);

    private static void AddTruncatedText(StringBuilder builder, string text)
    {
        if (!string.IsNullOrEmpty(text))
            builder.Append(text, 0, Math.Min(text.Length, MAX_INDEXED_PART_LENGTH));
    }

    /// <summary>Date words of a thought (creation then modification) indexed as its content.</summary>
    private void AddToThoughtIndex(string brainId, int brainVisibility, string id, int acType, string name, string thoughtId,
        string creationTime12h, string creationTime24h, string creationTimeOfDay, string creationYear, string creationMonthDay,
        string creationCompleteDate, string creationDayOfWeek, string modificationTime12h, string modificationTime24h,
        string modificationTimeOfDay, string modificationYear, string modificationMonthDay, string modificationCompleteDate,
        string modificationDayOfWeek)
    {
        var dates = string.Join(" ", creationTime12h, creationTime24h, creationTimeOfDay, creationYear, creationMonthDay,
            creationCompleteDate, creationDayOfWeek, modificationTime12h, modificationTime24h, modificationTimeOfDay,
            modificationYear, modificationMonthDay, modificationCompleteDate, modificationDayOfWeek);
        WriteEntryDocument(FieldEntityType.Thought, brainId, brainVisibility, id, thoughtId, name, dates,
            new Int32Field(ACTypeField, acType, Field.Store.YES));
    }

    /// <summary>A link's name with the names of the thoughts it joins, for finding links by either end.</summary>
    private void AddToLinkIndex(string brainId, int brainVisibility, string id, int direction, int linkTypeRelativeToSource,
        int kind, string text, string parents, string children, string sources, string linkId, string bidirectionalParentsBackward,
        string bidirectionalParentsForward, string bidirectionalChildrenBackward, string bidirectionalChildrenForward, string name)
    {
        var content = string.Join(" ", text, sources, bidirectionalParentsBackward, bidirectionalParentsForward,
            bidirectionalChildrenBackward, bidirectionalChildrenForward);
        WriteEntryDocument(FieldEntityType.Link, brainId, brainVisibility, id, linkId, name, content,
            new Int32Field(LinkKindField, kind, Field.Store.YES));
    }

    /// <summary>A journal entry: its message as the name, its date and time words as content.</summary>
    private void AddToEventIndex(string brainId, int brainVisibility, string id, long ticks, string date, string time24h,
        string time12h, string timeOfDay, string dayOfWeek, string message, int entryType, string flags, double rating,
        double pleasure, double arousal, double dominance, string dateFilters, Dictionary<Guid, string> time24hFilters,
        Dictionary<Guid, string> time12hFilters, Dictionary<Guid, string> timeOfDayFilters, Dictionary<Guid, string> dayOfWeekFilters)
    {
        var content = string.Join(" ", date, time24h, time12h, timeOfDay, dayOfWeek, flags, dateFilters,
            string.Join(" ", time24hFilters.Values), string.Join(" ", time12hFilters.Values),
            string.Join(" ", timeOfDayFilters.Values), string.Join(" ", dayOfWeekFilters.Values));
        WriteEntryDocument(FieldEntityType.Event, brainId, brainVisibility, id, id, message ?? "", content,
            new Int32Field(TypeField, entryType, Field.Store.YES), new Int64Field(CreationDateField, ticks, Field.Store.YES),
            new DoubleField("rating", rating, Field.Store.YES), new DoubleField("pleasure", pleasure, Field.Store.YES),
            new DoubleField("arousal", arousal, Field.Store.YES), new DoubleField("dominance", dominance, Field.Store.YES));
    }

    /// <summary>
    /// Writes (replacing by id) a document of an indexing-run entry; sourceId is the entity it
    /// stands for.
    /// </summary>
    private void WriteEntryDocument(int entityType, string brainId, int brainVisibility, string id, string sourceId, string name, string content, params IIndexableField[] extraFields)
    {
        if (!IsIndexAvailable)
            return;
        var document = new Document
        {
            new Int32Field(EntityTypeField, entityType, Field.Store.YES),
            new StringField(BrainIdField, brainId, Field.Store.YES),
            new Int32Field(BrainVisibilityField, brainVisibility, Field.Store.YES),
            new StringField(IdField, id, Field.Store.YES),
            new StringField(SourceIdField, sourceId, Field.Store.YES),
            new TextField(NameField, name ?? "", Field.Store.YES),
            new TextField(RawNameField, name ?? "", Field.Store.YES),
            new TextField(NameSortField, name ?? "", Field.Store.NO),
            new TextField(ContentField, content ?? "", Field.Store.YES),
            new Int64Field(IndexDateField, DateTime.UtcNow.Ticks, Field.Store.YES)
        };
        foreach (var field in extraFields)
            document.Add(field);
        _indexWriter.UpdateDocument(new Term(IdField, id), document);
    }

    /// <summary>Links whose direction bit says B to A read backward; the rest read forward.</summary>
    private static TypeDirection GetLinkTypeRelativeToSource(Link link) =>
        (link.Direction & (int)LinkDirection.DirectionBA) != 0 ? TypeDirection.Backward : TypeDirection.Forward;

    /// <summary>A link without the directed bit runs both ways.</summary>
    private static bool IsBidirectional(Link link) => (link.Direction & (int)LinkDirection.IsDirected) == 0;

    /// <summary>The thought's name, label, kind, type, tags, dates and relation flags.</summary>
    private Document CreateThoughtDocumentCore(Thought thought, BrainContext brainContext)
    {
        var name = thought.NameForSearch ?? "";
        return new Document
        {
            new Int32Field(EntityTypeField, FieldEntityType.Thought, Field.Store.YES),
            new StringField(BrainIdField, brainContext.BrainId.ToString(), Field.Store.YES),
            new Int32Field(BrainVisibilityField, (int)brainContext.Brain.BrainVisibility, Field.Store.YES),
            new StringField(IdField, thought.Id.ToString(), Field.Store.YES),
            new TextField(NameField, name, Field.Store.YES),
            new TextField(RawNameField, name, Field.Store.YES),
            new TextField(ThoughtOrLinkNameField, name, Field.Store.YES),
            new TextField(ThoughtOrLinkRawNameField, name, Field.Store.YES),
            new TextField(NameInitialismField, GetInitialism(name), Field.Store.YES),
            new TextField(NameSortField, name, Field.Store.NO),
            new TextField(LabelField, thought.Label ?? "", Field.Store.YES),
            new Int32Field(ThoughtKindField, (int)thought.Kind, Field.Store.YES),
            new Int32Field(ACTypeField, thought.ACType, Field.Store.YES),
            new StringField(TypeIdField, (thought.TypeId ?? Guid.Empty).ToString(), Field.Store.YES),
            new Int64Field(CreationDateField, thought.CreationDateTime.Ticks, Field.Store.YES),
            new Int64Field(ModificationDateField, thought.ModificationDateTime.Ticks, Field.Store.YES),
            new Int64Field(ForgottenDateField, thought.ForgottenDateTime?.Ticks ?? 0, Field.Store.YES),
            new Int64Field(IndexDateField, DateTime.UtcNow.Ticks, Field.Store.YES)
        };
    }

    /// <summary>The full document of a thought that is not forgotten: core fields, tags, relation flags and text.</summary>
    private Document CreateDocument1ForThought(Thought thought, BrainContext brainContext, string text, List<Guid> tagIds,
        bool hasParents, bool hasAnyRelation, bool useUpdateDocument)
    {
        var document = CreateThoughtDocumentCore(thought, brainContext);
        document.Add(new TextField(TagIdsField, tagIds.Count == 0 ? Guid.Empty.ToString() : string.Join(" ", tagIds), Field.Store.YES));
        document.Add(new StringField(IsOrphanField, (!hasAnyRelation).ToString().ToLowerInvariant(), Field.Store.YES));
        document.Add(new StringField(IsParentlessField, (!hasParents).ToString().ToLowerInvariant(), Field.Store.YES));
        document.Add(new TextField(ContentField, text ?? "", Field.Store.YES));
        document.AddSuggestionTextOnceWelreLioLogic(TruncateTitleAndMarkdown(thought.NameForSearch + "\n" + text));
        return document;
    }

    /// <summary>The document every thought gets, forgotten ones included: the core fields only.</summary>
    private Document CreateDocument2ForThought(Thought thought, BrainContext brainContext, bool useUpdateDocument) =>
        CreateThoughtDocumentCore(thought, brainContext);

    private void NotifyIndexProgress(Guid brainId, ProgressNotification progressNotification, Guid notificationId, int thoughtCount, int linkCount, int attachmentCount, Stopwatch lastUpdateStopwatch, string status = null) =>
        NotifyIndexProgress(brainId, progressNotification == null ? null : new Action<Guid, int, int, int, string>(progressNotification),
            notificationId, thoughtCount, linkCount, attachmentCount, lastUpdateStopwatch, status);

    private Task<int> IndexAttachmentsAsync(BrainContext brainContext, PendingBrainIndexState pendingBrainIndexState, int attachmentCount,
        ProgressNotification progressNotification, Guid notificationId, int thoughtCount, int linkCount, Stopwatch lastUpdateStopwatch,
        Stopwatch resumeIndexStopwatch, DateTime startIndexDateTime, Stopwatch yieldStopwatch, CancellationTokenSource cancellationTokenSource) =>
        IndexAttachmentsAsync(brainContext, pendingBrainIndexState, attachmentCount,
            progressNotification == null ? null : new Action<Guid, int, int, int, string>(progressNotification), notificationId,
            thoughtCount, linkCount, lastUpdateStopwatch, resumeIndexStopwatch, startIndexDateTime, yieldStopwatch, cancellationTokenSource);

    /// <summary>
    /// Before a resumed run re-enumerates from its checkpoint: writes of the interrupted run are
    /// committed, so every entry it re-indexes replaces its earlier document by id instead of
    /// being added twice, and the documents of thoughts, links, attachments and events deleted
    /// meanwhile are removed (re-indexing by id only reaches the entities that still exist).
    /// </summary>
    private async Task ForwardIndexCleanupAsync(BrainContext brainContext, int eventCount, int thoughtCount, int linkCount, Guid notificationId, Action<Guid, int, int, int, string> progressNotification)
    {
        CommitNow();
        var existingIds = new HashSet<Guid>();
        Task Keep(Guid id)
        {
            existingIds.Add(id);
            return Task.CompletedTask;
        }
        var cancellationTokenSource = new CancellationTokenSource();
        await brainContext.PerformActionOnAllThoughtsAsync(Guid.Empty, thought => Keep(thought.Id), cancellationTokenSource);
        await brainContext.PerformActionOnAllLinksAsync(Guid.Empty, link => Keep(link.Id), cancellationTokenSource);
        await brainContext.PerformActionOnAllAttachmentsAsync(Guid.Empty, attachment => Keep(attachment.Id), cancellationTokenSource);
        await brainContext.PerformActionOnAllEventsAsync(Guid.Empty, calendarEvent => Keep(calendarEvent.Id), cancellationTokenSource);

        // Documents of the indexing run carry "brainId/entityId", the others the entity id alone.
        foreach (var id in GetIndexedIds(brainContext.BrainId))
            if (Guid.TryParse(id[(id.LastIndexOf('/') + 1)..], out var entityId) && !existingIds.Contains(entityId))
                _indexWriter.DeleteDocuments(new Term(IdField, id));
        CommitNow();
        NotifyIndexProgress(brainContext.BrainId, progressNotification, notificationId, thoughtCount, linkCount, 0, Stopwatch.StartNew(), "IndexStatusDeletingStaleData");
    }

    /// <summary>The ids of the brain's documents in the committed index.</summary>
    private HashSet<string> GetIndexedIds(Guid brainId)
    {
        if (!IsIndexAvailable)
            return [];
        _searcherManager.MaybeRefresh();
        var searcher = _searcherManager.Acquire();
        try
        {
            var hits = searcher.Search(new TermQuery(new Term(BrainIdField, brainId.ToString())), Math.Max(1, searcher.IndexReader.MaxDoc)).ScoreDocs;
            return hits.Select(hit => searcher.Doc(hit.Doc).Get(IdField)).Where(id => id != null).ToHashSet();
        }
        finally
        {
            _searcherManager.Release(searcher);
        }
    }

    /// <summary>
    /// The complete index of a brain: tags, then the forgotten and relation pre-passes, then every
    /// thought, link and event through the per-item handlers, and a commit.
    /// </summary>
    private async Task ForwardOrCompleteIndex(PendingBrainIndexState pendingBrainIndexState, BrainContext brainContext, long ticks, Guid notificationId, Action<Guid, int, int, int, string> progressNotification)
    {
        var sd = new SearchIndexData
        {
            sa = this, brainContext = brainContext, notificationId = notificationId,
            progressNotification = progressNotification, pendingBrainIndexState = pendingBrainIndexState
        };
        var si = new IndexState { startIndexDateTime = new DateTime(ticks, DateTimeKind.Utc) };
        var cancellationTokenSource = _indexingCancellationTokens.TryGetValue(brainContext.BrainId, out var registered) ? registered : new CancellationTokenSource();

        taggedThoughtsDictionary.Clear();
        tagCount = 0;
        forgottenThoughts.Clear();
        forgottenThoughtsWalked = 0;
        thoughtsWithParents.Clear();
        thoughtsWithAnyRelation.Clear();
        linksWalked = 0;

        await brainContext.PerformActionOnAllTagsAsync(tag => WarmUpTaggedThoughtsDictionary(sd, tag, si), cancellationTokenSource);
        await brainContext.PerformActionOnAllThoughtsAsync(Guid.Empty, thought => ThoughtWarmupForgotHandlerAsync(sd, thought, si), cancellationTokenSource);
        await brainContext.PerformActionOnAllLinksAsync(Guid.Empty, link => LinkWarmupForgotHandlerAsync(sd, link, si), cancellationTokenSource);
        await brainContext.PerformActionOnAllThoughtsAsync(Guid.Empty,
            thought => ProcessThoughtIndexInternalAsync(sd, thought, thoughtsWithParents, thoughtsWithAnyRelation, si), cancellationTokenSource);
        await brainContext.PerformActionOnAllLinksAsync(Guid.Empty, link => ProcessLinkIndexInternalAsync(sd, link, si), cancellationTokenSource);
        await brainContext.PerformActionOnAllEventsAsync(Guid.Empty, calendarEvent => EventIndexInternalEntryHandlerAsync(sd, calendarEvent, si), cancellationTokenSource);
        if (cancellationTokenSource.IsCancellationRequested)
            return;

        CommitNow();
        logger.Info(LogMessage.Create($"Index Brain {brainContext.BrainId}: complete index wrote {si.thoughtCount} thoughts, {si.linkCount} links, {si.eventCount} events and {si.attachmentCount} attachments."));
    }

    /// <summary>
    /// Rewrites the user's filter prefixes ("tag:", "kind:", ...) to the index fields they stand
    /// for, and with addPartialWordQueries adds a prefix query ("word*") for each plain word outside
    /// the filters, so a filter's own syntax (the TO of "thoughtkind:[4 TO 4]") stays as written.
    /// </summary>
    private string PreProcessQueryString(string inputString, bool addPartialWordQueries, bool expandFilterPrefixes)
    {
        var query = expandFilterPrefixes ? ExpandFilterPrefixes(inputString) : inputString;
        if (!addPartialWordQueries)
            return query;
        var partialWords = SearchConstants.FilterRegex.Replace(query, " ").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(word => word.Length > 1 && !SearchConstants.BoolOperators.Contains(word) && word.All(char.IsLetterOrDigit))
            .Select(word => word + "*")
            .ToList();
        return partialWords.Count == 0 ? query : query + " " + string.Join(" ", partialWords);
    }

    private static string ExpandFilterPrefixes(string inputString) =>
        SearchConstants.FilterRegex.Replace(inputString, match =>
        {
            int colon = match.Value.IndexOf(':');
            var prefix = match.Value.Substring(0, colon + 1).ToLowerInvariant();
            var value = match.Value.Substring(colon + 1);
            if (!SearchConstants.SearchFilterPrefixDictionary.TryGetValue(prefix, out var fields))
                return match.Value;
            return fields.Length == 1 ? fields[0] + value : "(" + string.Join(" ", fields.Select(field => field + value)) + ")";
        });

    /// <summary>True when every term of the query is excluded ("-word", "!word" or "NOT word").</summary>
    private static bool IsExclusionOnly(string queryString)
    {
        bool sawExclusion = false;
        bool nextIsExcluded = false;
        foreach (var token in queryString.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (token == SearchConstants.BOOL_OPERATOR_NOT)
            {
                nextIsExcluded = true;
                continue;
            }
            if (nextIsExcluded || token.StartsWith('-') || token.StartsWith('!'))
                sawExclusion = true;
            else if (!SearchConstants.BoolOperators.Contains(token))
                return false;
            nextIsExcluded = false;
        }
        return sawExclusion;
    }

    private static IEnumerable<Match> GetThoughtOnlyFilters(string inputString) =>
        SearchConstants.FilterRegex.Matches(ExpandFilterPrefixes(inputString))
            .Where(match => ThoughtOnlyFilterPrefixes.Contains(match.Value.Substring(0, match.Value.IndexOf(':') + 1)));

    private static bool HasThoughtOnlyFilters(string inputString) => GetThoughtOnlyFilters(inputString).Any();

    /// <summary>The query without its thought-only filters (and the groups they leave empty).</summary>
    private static string StripThoughtOnlyFilters(string inputString)
    {
        var stripped = SearchConstants.FilterRegex.Replace(ExpandFilterPrefixes(inputString),
            match => ThoughtOnlyFilterPrefixes.Contains(match.Value.Substring(0, match.Value.IndexOf(':') + 1)) ? "" : match.Value);
        return Regex.Replace(Regex.Replace(stripped, @"\(\s*\)", " "), @"\s+", " ").Trim();
    }

    /// <summary>Only the thought-only filters of the query, space separated.</summary>
    private static string GetThoughtOnlyFiltersQuery(string inputString) =>
        string.Join(" ", GetThoughtOnlyFilters(inputString).Select(match => match.Value));
}
