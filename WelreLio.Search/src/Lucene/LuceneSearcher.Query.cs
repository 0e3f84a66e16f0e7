/*
 * Searches a Lucene index for documents in up to three stages: thought or link names and labels,
 * then names and labels, then content. Each stage has its own search-after cursor and a share of
 * one result budget. Each stage's hits are sorted for wildcard input, added to the combined list
 * and passed to an optional callback. SearchInternal builds each stage's query by parsing the
 * preprocessed input with a multi-field StandardQueryParser and a classic QueryParser on the raw
 * name field, falling back to simpler parses on failure. It then adds required brain and
 * visibility filters and sorts by score, name and descending document number. The helpers escape
 * or strip Lucene syntax and expose the recorded index errors.
 */
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.QueryParsers.Flexible.Core;
using Lucene.Net.QueryParsers.Flexible.Standard;
using Lucene.Net.QueryParsers.Flexible.Standard.Config;
using Lucene.Net.Search;
using Lucene.Net.Util;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Search.Lucene
{

  public partial class LuceneSearcher : ISearcher, IAsyncDisposable
  {
    /// <summary>
    /// Runs the stages in order and returns the combined documents with all three cursors, so a
    /// caller can pass them back to fetch the next page. The budget is shared: each later stage
    /// asks for maxResults minus what is already collected. For example, with maxResults 50 and 30
    /// first-stage hits, the second stage asks for 20; if it returns 20, the content stage asks for
    /// 0 and SearchInternal returns empty without searching. Nothing here removes a document that
    /// two stages both return.
    /// </summary>
    private async Task<(List<Document>, ScoreDoc, ScoreDoc, ScoreDoc)> SearchDefaultAsync(string inputString, int maxResults, ScoreDoc searchAfterHitThoughtOrLinkNameLabel, ScoreDoc searchAfterHitNameLabel, ScoreDoc searchAfterHitContent, Guid? brainId, List<Guid> excludeBrainIds, List<Guid> limitToBrainIds, List<string> searchInfo, bool isPublicBrainSearch, bool isWildcardSearch, CancellationTokenSource cancellationTokenSource, Func<List<Document>, Task> displayAvailableResultsAsync)
    {

      List<Document> results = [];

      // The cursor is passed by ref, so SearchInternal moves it to this stage's last hit.
      List<Document> hitDocuments = SearchInternal(inputString, maxResults, ref searchAfterHitThoughtOrLinkNameLabel, brainId, excludeBrainIds, limitToBrainIds, searchInfo, SearchInternalMode.ThoughtOrLinkNameAndLabel, isPublicBrainSearch, cancellationTokenSource);
      // On cancellation, the results gathered so far are returned with the cursors as they stand.
      if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
        return (results, searchAfterHitThoughtOrLinkNameLabel, searchAfterHitNameLabel, searchAfterHitContent);
      // DocumentsComparer reorders hits within this stage only; the stages still follow one
      // another in the combined list.
      if (isWildcardSearch)
        hitDocuments.Sort(new DocumentsComparer(inputString));
      if (hitDocuments.Count > 0) {
        results.AddRange(hitDocuments);
        // The callback gets only this stage's batch, not the accumulated list, so it can show
        // results as each stage finishes.
        if (displayAvailableResultsAsync != null)
          await displayAvailableResultsAsync(hitDocuments);
      }

      // The second stage gets whatever budget the first stage left.
      hitDocuments = SearchInternal(inputString, maxResults - results.Count, ref searchAfterHitNameLabel, brainId, excludeBrainIds, limitToBrainIds, searchInfo, SearchInternalMode.NameAndLabel, isPublicBrainSearch, cancellationTokenSource);
      if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
        return (results, searchAfterHitThoughtOrLinkNameLabel, searchAfterHitNameLabel, searchAfterHitContent);
      if (isWildcardSearch)
        hitDocuments.Sort(new DocumentsComparer(inputString));
      if (hitDocuments.Count > 0) {
        results.AddRange(hitDocuments);
        if (displayAvailableResultsAsync != null)
          await displayAvailableResultsAsync(hitDocuments);
      }

      // Handle thought-only filters
      bool hasContentFilters = HasThoughtOnlyFilters(inputString);
      // This set stays null unless the input holds thought-only filters; it is filled only when a
      // query remains after stripping them.
      HashSet<Guid> matchingSourceIds = null;

      if (hasContentFilters) {
        // The text left after removing the filters is what the content stage searches.
        string thoughtOrLinkQuery = StripThoughtOnlyFilters(inputString);

        // When only filters were typed, no content search runs and this stage adds nothing.
        if (!string.IsNullOrWhiteSpace(thoughtOrLinkQuery)) {
          // Get source IDs from thought/link search combined with any extra type filters
          matchingSourceIds = [];
          // Collects source ids from the thought and link documents already found in the first two
          // stages. A document without a SourceId field falls back to its own IdField. If the type
          // text fails to parse, TryParse leaves entityType at the enum's default value, and the
          // check is made against that value.
          foreach (Document doc in results) {
            _ = Enum.TryParse<EntityType>(doc.Get(EntityTypeField), out EntityType entityType);
            if (entityType == EntityType.Thought || entityType == EntityType.Link)
              matchingSourceIds.Add(Guid.Parse(doc.Get(SourceIdField) ?? doc.Get(IdField)));
          }

          // Include any extra entity type constraints
          string thoughtOrLinkTypeQuery = GetThoughtOnlyFiltersQuery(inputString);
          // The filter-only query runs as a separate search so that matches beyond the first two
          // stages can also qualify content hits.
          if (!string.IsNullOrWhiteSpace(thoughtOrLinkTypeQuery)) {
            ScoreDoc extraThoughtAfter = null;
            // This search starts from a fresh local cursor and asks for twice the budget. Its
            // documents only feed the id set and are never added to the results, so the returned
            // cursors are not moved by it.
            List<Document> extraDocs = SearchInternal(thoughtOrLinkTypeQuery, maxResults * 2, ref extraThoughtAfter, brainId, excludeBrainIds, limitToBrainIds, searchInfo, SearchInternalMode.ThoughtOrLinkNameAndLabel, isPublicBrainSearch, cancellationTokenSource);
            foreach (Document doc in extraDocs) {
              _ = Enum.TryParse<EntityType>(doc.Get(EntityTypeField), out EntityType entityType);
              if (entityType == EntityType.Thought || entityType == EntityType.Link)
                matchingSourceIds.Add(Guid.Parse(doc.Get(SourceIdField) ?? doc.Get(IdField)));
            }
          }

          // Then search content and filter by SourceId
          hitDocuments = SearchInternal(thoughtOrLinkQuery, maxResults - results.Count, ref searchAfterHitContent, brainId, excludeBrainIds, limitToBrainIds, searchInfo, SearchInternalMode.Content, isPublicBrainSearch, cancellationTokenSource);

          // Filter content hits to only include those whose source is in our matching set
          hitDocuments = [.. hitDocuments.Where(doc => {
            // A content hit without a SourceId is dropped. TryParse, rather than Parse, makes a
            // malformed id exclude the hit instead of throwing. The filter runs after the fetch,
            // so this stage can return fewer than it asked for while searchAfterHitContent has
            // already moved past the dropped hits.
            string sourceIdStr = doc.Get(SourceIdField);
            if (string.IsNullOrEmpty(sourceIdStr)) return false;
            return Guid.TryParse(sourceIdStr, out Guid sourceId) && matchingSourceIds.Contains(sourceId);
          })];
        }
        else {
          // No content query, just return empty
          hitDocuments = [];
        }
      }
      else {
        // Normal content search
        hitDocuments = SearchInternal(inputString, maxResults - results.Count, ref searchAfterHitContent, brainId, excludeBrainIds, limitToBrainIds, searchInfo, SearchInternalMode.Content, isPublicBrainSearch, cancellationTokenSource);
      }

      // Cancellation is checked again after the content stage, before its hits are added.
      if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
        return (results, searchAfterHitThoughtOrLinkNameLabel, searchAfterHitNameLabel, searchAfterHitContent);
      if (isWildcardSearch)
        hitDocuments.Sort(new DocumentsComparer(inputString));
      if (hitDocuments.Count > 0) {
        results.AddRange(hitDocuments);
        if (displayAvailableResultsAsync != null)
          await displayAvailableResultsAsync(hitDocuments);
      }

      // The cursors come back in the same order as the parameters that took them in.
      return (results, searchAfterHitThoughtOrLinkNameLabel, searchAfterHitNameLabel, searchAfterHitContent);
    }

    /// <summary>
    /// Runs one query for a single stage and moves searchAfterHit to the last hit returned. If
    /// there are no hits, the cursor stays where it was, so a later call does not start again. An
    /// empty inputString matches only through welrelio and visibility filters added below.
    /// </summary>
    private List<Document> SearchInternal(string inputString, int maxResults, ref ScoreDoc searchAfterHit, Guid? brainId, List<Guid> excludeBrainIds, List<Guid> limitToBrainIds, List<string> searchInfo, SearchInternalMode searchInternalMode, bool isPublicBrainSearch, CancellationTokenSource cancellationTokenSource, bool isRawNameOnly = false)
    {

      // With no index open, nothing is searched and the cursor is left unchanged.
      if (!IsIndexAvailable)
        return [];
      // A used-up budget returns at once, so later stages with nothing left to fill cost no
      // search.
      if (maxResults <= 0)
        return [];

      // The acquired searcher is a fixed view of the index and must be released; the finally block
      // at the end of this method does that on every exit path.
      IndexSearcher indexSearcher = _searcherManager.Acquire();
      try {
        // don't proceed if the task is cancelled
        if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
          return [];

        // When inputString is empty, these stay null, and the query is made only from the brain
        // and visibility filters below.
        Query rawNameQuery = null;
        StandardQueryParser standardQueryParser = null;
        Query rawNameAndLabelQuery = null;
        QueryParser rawNameAndLabelQueryParser = null;

        // Only runs if inputString is not empty - empty indicates a search all in a brain
        if (!string.IsNullOrEmpty(inputString)) {

          // These constants are passed as the second argument of PreProcessQueryString. The first
          // and third calls pass false and the second passes true, so queryString and its variant
          // differ only in that flag. Every call passes !isPublicBrainSearch as the third
          // argument.
          const bool addPartialNameWordQueries = false;
          const bool addPartialWordQueries = false;
          const bool useThoughtOrLinkContent = true;
          string queryString = PreProcessQueryString(inputString, addPartialNameWordQueries, !isPublicBrainSearch);
          string queryStringWithAddedContentOrThoughtOrLinkName = PreProcessQueryString(inputString, useThoughtOrLinkContent, !isPublicBrainSearch);
          // Exclusion-only is judged on the preprocessed string, since that is what the flexible
          // parser will see.
          bool isExclusionOnly = IsExclusionOnly(queryString);
          // Every Lucene special character is escaped without surrounding quotes, so the classic
          // parser reads the text literally before preprocessing.
          string rawNameAndLabelQueryString = PreProcessQueryString(CreateEscapedQueryStatic(inputString, false), addPartialWordQueries, !isPublicBrainSearch);

          // Find the boolean operators.
          MatchCollection matches = SearchConstants.BoolOperatorsRegex.Matches(rawNameAndLabelQueryString);
          // Iterate backwards so that index positions are not affected by string length changes.
          for (int i = matches.Count - 1; i >= 0; i--) {
            // The classic QueryParser treats only uppercase AND, OR and NOT as operators.
            // Lowercasing each match makes it a plain word searched in the raw name. For example,
            // "Rock AND Roll" becomes "Rock and Roll", and with the AND default below every word
            // is required.
            Match match = matches[i];
            // Replace the matched operator with its lowercase version.
            rawNameAndLabelQueryString = rawNameAndLabelQueryString.Remove(match.Index) + match.Value.ToLowerInvariant() + rawNameAndLabelQueryString.Substring(match.Index + match.Length);
          }

          // With AND as the default operator, a raw name must contain every parsed term to match.
          rawNameAndLabelQueryParser = new QueryParser(LuceneVersion.LUCENE_48, RawNameField, _analyzer) {
            DefaultOperator = global::Lucene.Net.QueryParsers.Classic.Operator.AND
          };

          // Raw-name-only mode skips the flexible parser entirely; it is used for the retry after
          // TooManyClausesException below.
          if (!isRawNameOnly) {

            // configure query parser
            standardQueryParser = new StandardQueryParser(_analyzer) {
              DefaultOperator = StandardQueryConfigHandler.Operator.OR // also default
            };

            // field routing per search internal mode. A query of excluded words only is parsed
            // over all fields in every stage: it starts from all documents (see below), and the
            // other documents of a thought, such as its date words or notes, lack a stage's own
            // fields, so excluding by those alone would let them, and the thought they map to, in.
            string[] fields = (isExclusionOnly ? SearchInternalMode.Default : searchInternalMode) switch {
              SearchInternalMode.Name => [NameField, RawNameField, ThoughtOrLinkNameField, ThoughtOrLinkRawNameField, NameInitialismField, SourceNameField],
              SearchInternalMode.ThoughtOrLinkNameAndLabel => [ThoughtOrLinkNameField, ThoughtOrLinkRawNameField, NameInitialismField, LabelField, LabelInitialismField],
              SearchInternalMode.NameAndLabel => [NameField, RawNameField, ThoughtOrLinkNameField, ThoughtOrLinkRawNameField, NameInitialismField, SourceNameField, LabelField, LabelInitialismField],
              SearchInternalMode.Content => [ContentField],
              SearchInternalMode.Default or _ => [NameField, RawNameField, ThoughtOrLinkNameField, ThoughtOrLinkRawNameField, NameInitialismField, SourceNameField, LabelField, LabelInitialismField, ContentField],
            };
            // Unqualified terms are searched in each listed field, joined by the OR default set
            // above.
            standardQueryParser.SetMultiFields(fields);

            // Numeric range queries only match reliably when their precision step equals the one
            // the fields were indexed with.
            const int PrecisionStep = NumericUtils.PRECISION_STEP_DEFAULT;
            // With this map, a field:[a TO b] range on these fields is parsed as a numeric range
            // query, reading the numbers in the current culture. Dates and DataLengthField use
            // 64-bit values; kinds, types and LocationLengthField use 32-bit values.
            NumberFormat numericFormat = new CustomNumberFormat(NumberFormatInfo.CurrentInfo);
            NumericConfig dateNumericConfig = new NumericConfig(PrecisionStep, numericFormat, NumericType.INT64);
            NumericConfig numericConfig = new NumericConfig(PrecisionStep, numericFormat, NumericType.INT32);

            // apply to all these numeric fields
            Dictionary<string, NumericConfig> numericConfigMap = new Dictionary<string, NumericConfig>() {
            { CreationDateField, dateNumericConfig },
            { ModificationDateField, dateNumericConfig },
            { ForgottenDateField, dateNumericConfig },
            { DataLengthField, dateNumericConfig },
            { ACTypeField, numericConfig },
            { ThoughtKindField, numericConfig },
            { LinkKindField, numericConfig },
            { TypeField, numericConfig },
            { LocationLengthField, numericConfig }
            };

            // Fields missing from the map are parsed as ordinary text.
            standardQueryParser.NumericConfigMap = numericConfigMap;
          }

          // Parse failures move to the fallbacks in the catch block below.
          try {
            if (!isRawNameOnly) {
              // Lucene's query parser reserves certain characters for specific purposes and uses them as operators (e.g. ( etc. )
              rawNameQuery = standardQueryParser.Parse(queryString, null);
              // A query made only of exclusions matches nothing in Lucene. Requiring all documents
              // and then excluding the query turns it into "everything except". The parser drops
              // the minus of a lone excluded word, but keeps several as MUST_NOT clauses, which
              // then only need all documents beside them.
              if (rawNameQuery != null && isExclusionOnly) {
                // For example, "-a -b" parses as a BooleanQuery with only prohibited clauses,
                // which is reused as it is. "-a" parses as a plain term query, which gets wrapped
                // as MUST_NOT. Either way the MatchAllDocsQuery added next supplies the documents
                // to exclude from.
                BooleanQuery booleanQuery = rawNameQuery is BooleanQuery parsedQuery && parsedQuery.Clauses.All(clause => clause.IsProhibited) ? parsedQuery : new BooleanQuery { { rawNameQuery, Occur.MUST_NOT } };
                booleanQuery.Add(new MatchAllDocsQuery(), Occur.MUST);
                rawNameQuery = booleanQuery;
              }
              // When preprocessing with the extra flag changes the string, both forms are kept as
              // SHOULD clauses. With no MUST clause beside them, a document must match at least
              // one form.
              if (queryStringWithAddedContentOrThoughtOrLinkName != queryString) {
                //  redo raw name query, but with extra query
                Query queryWithAddedContentOrThoughtOrLinkName = standardQueryParser.Parse(queryStringWithAddedContentOrThoughtOrLinkName, null);
                // If the first parse produced nothing, the variant stands alone.
                rawNameQuery = rawNameQuery == null ? queryWithAddedContentOrThoughtOrLinkName : new BooleanQuery { { rawNameQuery, Occur.SHOULD }, { queryWithAddedContentOrThoughtOrLinkName, Occur.SHOULD } };
              }
            }

            // The literal raw-name query is ORed with the flexible one. A document matching both
            // collects the scores of both clauses and ranks higher.
            rawNameAndLabelQuery = rawNameAndLabelQueryParser.Parse(rawNameAndLabelQueryString);
            rawNameQuery = rawNameQuery == null ? rawNameAndLabelQuery : new BooleanQuery { { rawNameQuery, Occur.SHOULD }, { rawNameAndLabelQuery, Occur.SHOULD } };
          }
          catch (Exception exception) {
            // First fallback: both parsers read the fully escaped string, so characters that broke
            // the first parse become literal text.
            try {
              if (!isRawNameOnly)
                rawNameQuery = standardQueryParser.Parse(rawNameAndLabelQueryString, null);
              rawNameAndLabelQuery = rawNameAndLabelQueryParser.Parse(rawNameAndLabelQueryString);
              rawNameQuery = rawNameQuery == null ? rawNameAndLabelQuery : new BooleanQuery { { rawNameQuery, Occur.SHOULD }, { rawNameAndLabelQuery, Occur.SHOULD } };
            }
            catch (Exception) {
              // don't throw an exception, just try stripping out lucene operators and special characters and try again
              string strippedInputString = StripLuceneOperatorsAndSpecialCharacters(inputString);
              // The exception logged is the original parse failure, not the one from the first
              // fallback.
              logger.Debug(LogMessage.Create($"Parse exception on attempt to search for query \"{inputString}\". Simplified to \"{strippedInputString}\". {exception.Message}"));
              // If stripping leaves nothing, the search returns empty and the cursor is left
              // unchanged.
              if (string.IsNullOrWhiteSpace(strippedInputString))
                return [];
              // Last attempt, using the flexible parser only, so no raw-name clause is added; an
              // exception here propagates to the caller.
              rawNameQuery = standardQueryParser.Parse(strippedInputString, null);
              // should occur without exception
            }
          }
        }

        // Filters are wrapped in ConstantScoreQuery so that requiring them does not change
        // relevance scores, and so does not change the score order.
        if (brainId != null) {
          ConstantScoreQuery brainQuery = new ConstantScoreQuery(new TermQuery(new Term(BrainIdField, brainId.ToString())));
          BooleanQuery booleanQuery = rawNameQuery == null ? new BooleanQuery { { brainQuery, Occur.MUST } } : new BooleanQuery { { rawNameQuery, Occur.MUST }, { brainQuery, Occur.MUST } };
          rawNameQuery = booleanQuery;
        }

        // The brain clauses are SHOULD inside one BooleanQuery, so a document from any listed
        // brain passes; the group as a whole is required.
        if (limitToBrainIds != null && limitToBrainIds.Count > 0) {
          BooleanQuery brainQuery = new BooleanQuery();
          foreach (Guid brainIdToLimitTo in limitToBrainIds) {
            ConstantScoreQuery subBrainQuery = new ConstantScoreQuery(new TermQuery(new Term(BrainIdField, brainIdToLimitTo.ToString())));
            brainQuery.Add(subBrainQuery, Occur.SHOULD);
          }
          BooleanQuery booleanQuery = rawNameQuery == null ? new BooleanQuery { { brainQuery, Occur.MUST } } : new BooleanQuery { { rawNameQuery, Occur.MUST }, { brainQuery, Occur.MUST } };
          rawNameQuery = booleanQuery;
        }

        // Each excluded brain adds a MUST_NOT clause to the same BooleanQuery.
        if (excludeBrainIds != null && excludeBrainIds.Count > 0) {
          BooleanQuery booleanQuery = rawNameQuery == null ? new BooleanQuery() : new BooleanQuery { { rawNameQuery, Occur.MUST } };
          foreach (Guid brainIdToExclude in excludeBrainIds) {
            ConstantScoreQuery brainQuery = new ConstantScoreQuery(new TermQuery(new Term(BrainIdField, brainIdToExclude.ToString())));
            booleanQuery.Add(brainQuery, Occur.MUST_NOT);
          }
          rawNameQuery = booleanQuery;
        }

        //  Limit to thoughts in public brains
        if (isPublicBrainSearch) {
          // A public search requires both the brain visibility and the ACType to equal Public; an
          // inclusive range whose two bounds are the same value matches exactly that value.
          BooleanQuery booleanQuery = rawNameQuery == null ? new BooleanQuery() : new BooleanQuery { { rawNameQuery, Occur.MUST } };
          ConstantScoreQuery filter = new ConstantScoreQuery(NumericRangeQuery.NewInt32Range(BrainVisibilityField, BrainVisibility.Public.AsInt(), BrainVisibility.Public.AsInt(), true, true));
          booleanQuery.Add(filter, Occur.MUST);
          ConstantScoreQuery filterACType = new ConstantScoreQuery(NumericRangeQuery.NewInt32Range(ACTypeField, ACType.Public.AsInt(), ACType.Public.AsInt(), true, true));
          booleanQuery.Add(filterACType, Occur.MUST);
          rawNameQuery = booleanQuery;
        }

        // don't proceed if the task is cancelled
        if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
          return [];

        // Create sort order with descending score, then ascending name sort field, then descending document number
        Stopwatch stopwatch = Stopwatch.StartNew();

        // Passing true reverses document order, so the final tie-break is the higher document
        // number first.
        SortField sortDocDescending = new SortField(null, SortFieldType.DOC, true);
        // Score descending, then NameSortField ascending, then document number gives every hit a
        // distinct position, which SearchAfter needs to continue paging without repeating or
        // skipping hits.
        Sort sortField = new Sort(SortField.FIELD_SCORE, new SortField(NameSortField, SortFieldType.STRING), sortDocDescending);

        ScoreDoc[] scoreDocs = [];
        try {
          // The first page uses Search; later pages continue after the cursor with the same sort.
          scoreDocs = searchAfterHit == null
            ? indexSearcher.Search(rawNameQuery, maxResults, sortField).ScoreDocs
            : indexSearcher.SearchAfter(searchAfterHit, rawNameQuery, maxResults, sortField).ScoreDocs;
          // The cursor moves to the last hit of this page; an empty page leaves it where it was.
          searchAfterHit = scoreDocs.LastOrDefault() ?? searchAfterHit;
        }
        catch (BooleanQuery.TooManyClausesException ex) {
          // If even the raw-name-only query has too many clauses, the exception goes to the
          // caller.
          if (isRawNameOnly)
            throw;
          logger.Error(LogMessage.Create($"TooManyClausesException when query \"{inputString}\" was expanded. Performing raw name only search. Exception: {ex}"));
          // Retries with the same cursor in raw-name-only mode, which skips the flexible parser
          // and its expanded fields. The inner call acquires and releases its own searcher; this
          // frame's finally still releases the outer one.
          return SearchInternal(inputString, maxResults, ref searchAfterHit, brainId, excludeBrainIds, limitToBrainIds, searchInfo, searchInternalMode, isPublicBrainSearch, cancellationTokenSource, true);
        }
        // Warmup searches are left out of the statistics; Interlocked keeps the totals consistent
        // when searches run on several threads at once.
        if (!_isPerformingWarmupSearch) {
          _ = Interlocked.Add(ref _searchTime, stopwatch.ElapsedMilliseconds);
          _ = Interlocked.Increment(ref _searchCount);
        }

        // Messages go to the log and, when a list is given, to searchInfo for the caller.
        string allHitsMessage = $"Internal search for query \"{inputString}\" of search type {searchInternalMode} completed in {stopwatch.ElapsedMilliseconds:N0} ms with {scoreDocs.Length} hits.";
        logger.Debug(LogMessage.Create(allHitsMessage));
        searchInfo?.Add(allHitsMessage);

        if (scoreDocs.Length == 0)
          return [];

        List<Document> documents = [];
        foreach (ScoreDoc hit in scoreDocs) {

          // Cancellation while loading returns the documents loaded so far; the cursor has already
          // moved to the last hit of the page.
          if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
            break;

          // Loads the stored fields for the hit's document number from the acquired searcher.
          Document integerHitDocument = indexSearcher.Doc(hit.Doc);
          documents.Add(integerHitDocument);
        }

        // The stopwatch was not restarted, so this time covers both the search and the document
        // loading.
        string processingHitsMessage = $"Getting documents for query \"{inputString}\" of search type {searchInternalMode} from hits completed in {stopwatch.ElapsedMilliseconds} ms with {scoreDocs.Length} hits.";
        logger.Debug(LogMessage.Create(processingHitsMessage));
        searchInfo?.Add(processingHitsMessage);

        return documents;
      }
      finally {
        // Runs on every return path, including the early returns, the empty-hit case and after the
        // raw-name-only retry.
        _searcherManager.Release(indexSearcher);
      }
    }

    /// <summary>
    /// Returns up to maxResults documents of one brain, ordered by name and then descending
    /// document number, without scoring or paging. Unlike SearchInternal, searchInfo is written
    /// without a null check here, so callers must pass a list.
    /// </summary>
    private List<Document> GetAllDocumentsInBrain(Guid brainId, int maxResults, List<string> searchInfo, CancellationTokenSource cancellationTokenSource)
    {

      if (!IsIndexAvailable)
        return [];

      IndexSearcher indexSearcher = _searcherManager.Acquire();
      try {
        // don't proceed if the task is cancelled
        if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
          return [];

        Query query = null;

        ConstantScoreQuery brainQuery = new ConstantScoreQuery(new TermQuery(new Term(BrainIdField, brainId.ToString())));
        // query is always null here, so only welrelio-only branch is ever used.
        BooleanQuery booleanQuery = query == null ? new BooleanQuery { { brainQuery, Occur.MUST } } : new BooleanQuery { { query, Occur.MUST }, { brainQuery, Occur.MUST } };
        query = booleanQuery;

        // Create sort order with ascending name sort field then descending document number
        Stopwatch stopwatch = Stopwatch.StartNew();
        SortField sortDocDescending = new SortField(null, SortFieldType.DOC, true);
        // No score sort is used, since every document matches the constant-score brain filter
        // equally.
        Sort sortField = new Sort(new SortField(NameSortField, SortFieldType.STRING), sortDocDescending);

        ScoreDoc[] scoreDocs = indexSearcher.Search(query, maxResults, sortField).ScoreDocs;
        _searchTime += stopwatch.ElapsedMilliseconds;
        _searchCount += 1;

        string allHitsMessage = $"Internal search to get all in brain {brainId} completed in {stopwatch.ElapsedMilliseconds} ms with {scoreDocs.Length} hits.";
        logger.Debug(LogMessage.Create(allHitsMessage));
        searchInfo.Add(allHitsMessage);

        // An empty brain returns a new empty list before any documents are loaded.
        if (scoreDocs.Length == 0)
          return [];

        List<Document> documents = [];
        foreach (ScoreDoc hit in scoreDocs) {

          if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
            break;

          Document integerHitDocument = indexSearcher.Doc(hit.Doc);
          documents.Add(integerHitDocument);
        }

        string processingHitsMessage = $"Getting documents from hits for get all in brain {brainId} completed in {stopwatch.ElapsedMilliseconds} ms with {scoreDocs.Length} hits.";
        logger.Debug(LogMessage.Create(processingHitsMessage));
        searchInfo.Add(processingHitsMessage);

        return documents;
      }
      finally {
        _searcherManager.Release(indexSearcher);
      }
    }

    /// <summary>
    /// Replaces every character in LuceneSpecialChars with a space, splits on spaces, and drops
    /// each part equal to an entry of BoolOperators. For example, if BoolOperators holds "AND",
    /// then "cats AND dogs" becomes "cats dogs". The parts that remain are joined with single
    /// spaces, and the trailing space is trimmed.
    /// </summary>
    private string StripLuceneOperatorsAndSpecialCharacters(string inputString)
    {

      // Replace Lucene specific characters with spaces
      foreach (char c in SearchConstants.LuceneSpecialChars)
        inputString = inputString.Replace(c, ' ');

      // Split the string into parts by spaces
      string[] parts = inputString.Split(' ', StringSplitOptions.RemoveEmptyEntries);

      // Analyze tokens and remove operators
      StringBuilder result = new StringBuilder();
      // Empty parts were already removed by the split, so repeated spaces leave no gaps.
      foreach (string part in parts) {

        // Check if part is an operator and skip adding it to result
        if (SearchConstants.BoolOperators.Contains(part))
          continue;

        // Append part to result
        result.Append(part + " ");
      }

      // Return the final modified string
      return result.ToString().Trim();
    }

    /// <summary>
    /// Quoting the escaped text makes the parser read it as one phrase.
    /// </summary>
    public string CreateEscapedQuery(string query)
    {
      return CreateEscapedQueryStatic(query, true);
    }

    /// <summary>
    /// Puts a backslash before each character found in LuceneSpecialChars. For example, if '+' is
    /// in that set, "a+b" becomes a\+b, and with addQuotes it is wrapped in double quotes. An empty
    /// query gives an empty string, or just the two quotes.
    /// </summary>
    public static string CreateEscapedQueryStatic(string query, bool addQuotes)
    {

      StringBuilder queryBuilder = new StringBuilder();

      foreach (char escapedChar in query) {
        if (SearchConstants.LuceneSpecialChars.Contains(escapedChar))
          queryBuilder.Append('\\');
        queryBuilder.Append(escapedChar);
      }

      return addQuotes ? $"\"{queryBuilder?.ToString()}\"" : queryBuilder.ToString();
    }

    public Task<List<string>> GetUnexpectedIndexErrorsAsync()
    {
      // ToList copies the collection, so callers get a snapshot they cannot use to change the
      // recorded errors; the result is an already-completed task.
      return Task.FromResult(_unexpectedIndexErrors.ToList());
    }
  }
}
