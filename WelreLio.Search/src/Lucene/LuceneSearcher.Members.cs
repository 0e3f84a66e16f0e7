using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.Miscellaneous;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Directory = Lucene.Net.Store.Directory;
using Timer = System.Timers.Timer;

namespace WelreLio.Search.Lucene;

/// <summary>
/// The searcher's state, its index fields and its life cycle: opening the index found at
/// CoreConfiguration.SearchIndexDirectory, committing, status checks, backups and disposal.
/// </summary>
public partial class LuceneSearcher
{
    // Index field names. The lower-case ones are the field filters a query may name (see
    // SearchConstants.SearchFilterPrefixDictionary), so they must match those prefixes.
    public const string IdField = "Id";
    public const string EntityTypeField = "entitytype";
    public const string BrainIdField = "brainid";
    public const string BrainVisibilityField = "brainvisibility";
    public const string NameField = "name";
    public const string RawNameField = "rawname";
    public const string ThoughtOrLinkNameField = "thoughtorlinkname";
    public const string ThoughtOrLinkRawNameField = "thoughtorlinkrawname";
    public const string NameInitialismField = "nameinitialism";
    public const string NameSortField = "namesort";
    public const string LabelField = "label";
    public const string LabelInitialismField = "labelinitialism";
    public const string ThoughtKindField = "thoughtkind";
    public const string LinkKindField = "linkkind";
    public const string SourceTypeField = "sourcetype";
    public const string SourceIdField = "sourceid";
    public const string SourceNameField = "sourcename";
    public const string ACTypeField = "actype";
    public const string TypeIdField = "typeid";
    public const string TagIdsField = "tagids";
    public const string TypeField = "type";
    public const string LocationField = "location";
    public const string LocationLengthField = "locationlength";
    public const string ContentField = "content";
    public const string DataLengthField = "datalength";
    public const string CreationDateField = "creationdate";
    public const string ModificationDateField = "modificationdate";
    public const string ForgottenDateField = "forgottendate";
    public const string IndexDateField = "indexdate";
    public const string IsOrphanField = "isorphan";
    public const string IsParentlessField = "isparentless";
    public const string HasTodoField = "hastodo";

    private const int ATTACHMENT_BATCH_SIZE = 100;
    private const int ORPHAN_PRE_PASS_YIELD_EVERY = 500;
    private const int MONTHLY_BACKUPS_TO_RETAIN = 12;
    private const string INCREMENTAL_BACKUP_DIR_NAME = "Incremental";
    private const string BACKUP_INCOMPLETE_INDICATOR_FILENAME = "BackupIncomplete.txt";
    private const string BACKUP_DIR_DATE_FORMAT = "yyyy-MM-dd-HH-mm";
    private static readonly TimeSpan INDEX_CHECKPOINT_INTERVAL = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan TIME_BEFORE_MARKING_BRAINS_STUCK = TimeSpan.FromMinutes(10);

    private readonly CoreConfiguration _coreConfiguration;
    private readonly IClientLogic _clientLogic;
    private readonly ICoreBlobStore _coreBlobStore;
    private readonly IBrainFilePathResolverFactory _brainFilePathResolverFactory;
    private readonly BackendPlatformInfo _backendPlatformInfo;
    private readonly TextExtractor _textExtractor;
    private readonly ISearchResultAccessControlFilter _searchResultAccessControlFilter;
    private readonly AttachmentIndexing _attachmentIndexing;
    private readonly bool _indexExternalAttachmentContent;
    private readonly DateTime _startTime = DateTime.UtcNow;

    private readonly Analyzer _analyzer;
    private Directory _indexDirectory;
    private IndexWriter _indexWriter;
    private SnapshotDeletionPolicy _snapshotDeletionPolicy;
    private SearcherManager _searcherManager;
    private SearchStatusTracker _searchStatusTracker;

    private readonly object _commitLock = new();
    private readonly object _commitPendingLock = new();
    private bool _isCommitPending;
    private Timer _commitPendingTimer;
    private DateTime _lastSuccessfulCommitTime = DateTime.UtcNow;
    private readonly ConcurrentSet<(Guid, Guid)> _brainsPendingCommit = new();

    private volatile bool _isIndexCorrupt;
    private Exception _indexCorruptionException;
    private volatile bool _isOutOfMemory;
    private volatile bool _isWarmingUp;
    private bool _isPerformingWarmupSearch;
    private long _searchTime;
    private long _searchCount;
    private int _brainsIndexedCount;
    private int _indexIntegrityFixCount;
    private long _indexIntegrityCheckTime;
    private int _indexIntegrityCheckCount;
    private readonly ConcurrentBag<string> _unexpectedIndexErrors = new();

    private readonly ConcurrentSet<Guid> _brainsBeingIndexed = new();
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _indexingCancellationTokens = new();
    private readonly ConcurrentDictionary<Guid, Guid> _indexingNotifications = new();
    private readonly ConcurrentDictionary<Guid, DateTime> _lastIndexProgressTime = new();
    private readonly ConcurrentDictionary<Guid, DateTime> _stuckBrains = new();
    /// <summary>Brains that are never indexed.</summary>
    private readonly HashSet<Guid> problemBrainIds = new();

    /// <summary>Raised once the index can no longer be written or read safely.</summary>
    public event Action<Exception> UnrecoverableCorruption;

    public LuceneSearcher(CoreConfiguration coreConfiguration, IClientLogic clientLogic, ICoreBlobStore coreBlobStore,
        IBrainFilePathResolverFactory brainFilePathResolverFactory, BackendPlatformInfo backendPlatformInfo,
        TextExtractor textExtractor, ISearchResultAccessControlFilter searchResultAccessControlFilter)
    {
        _coreConfiguration = coreConfiguration;
        _clientLogic = clientLogic;
        _coreBlobStore = coreBlobStore;
        _brainFilePathResolverFactory = brainFilePathResolverFactory;
        _backendPlatformInfo = backendPlatformInfo;
        _textExtractor = textExtractor;
        _searchResultAccessControlFilter = searchResultAccessControlFilter;
        _attachmentIndexing = coreConfiguration.AttachmentIndexing;
        _indexExternalAttachmentContent = coreConfiguration.IndexExternalAttachmentContent;
        _analyzer = CreateAnalyzer();
    }

    /// <summary>
    /// Words go through the standard analyzer without the common English stop words. The raw name
    /// fields keep punctuation (split on white space only), the sort field is one lower-case
    /// token, and id-like fields are matched whole.
    /// </summary>
    private static Analyzer CreateAnalyzer()
    {
        const LuceneVersion version = LuceneVersion.LUCENE_48;
        var raw = Analyzer.NewAnonymous((field, reader) =>
        {
            var tokenizer = new WhitespaceTokenizer(version, reader);
            return new TokenStreamComponents(tokenizer, new LowerCaseFilter(version, tokenizer));
        });
        var sort = Analyzer.NewAnonymous((field, reader) =>
        {
            var tokenizer = new KeywordTokenizer(reader);
            return new TokenStreamComponents(tokenizer, new LowerCaseFilter(version, tokenizer));
        });
        var keyword = new KeywordAnalyzer();
        var fieldAnalyzers = new Dictionary<string, Analyzer>
        {
            { RawNameField, raw }, { ThoughtOrLinkRawNameField, raw }, { NameSortField, sort },
            { IdField, keyword }, { BrainIdField, keyword }, { SourceIdField, keyword }, { TypeIdField, keyword },
            { LocationField, keyword }, { IsOrphanField, keyword }, { IsParentlessField, keyword }, { HasTodoField, keyword }
        };
        var standard = new StandardAnalyzer(version, new CharArraySet(version, _englishStopWords, true));
        return new PerFieldAnalyzerWrapper(standard, fieldAnalyzers);
    }

    private bool IsIndexAvailable => _indexWriter != null && _searcherManager != null && !_isIndexCorrupt && !_isOutOfMemory;

    private string IndexDirectoryPath => _coreConfiguration.SearchIndexDirectory;

    private string BackupsContainerPath => !string.IsNullOrEmpty(_coreConfiguration.SearchIndexBackupDirectory)
        ? _coreConfiguration.SearchIndexBackupDirectory
        : Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(IndexDirectoryPath)) ?? "", "SearchIndexBackups");

    public bool RequireBrainContextWhenIndexing => true;

    /// <summary>
    /// Opens (or creates) the index, starts the stuck-brain monitor and runs a warm-up search. An
    /// index that cannot be opened is reported as corrupt.
    /// </summary>
    public async Task InitializeAsync(SearchStatusTracker searchStatusTracker)
    {
        _searchStatusTracker = searchStatusTracker;
        try
        {
            OpenIndex();
        }
        catch (Exception ex)
        {
            _isIndexCorrupt = true;
            _indexCorruptionException = ex;
            logger.Error(LogMessage.Create($"Failed to open search index at {IndexDirectoryPath}. Exception: {ex}"));
            return;
        }

        _ = MonitorIndexingProgressAsync();
        _ = BackUpPeriodicallyAsync();
        await Task.Run(WarmUp);
    }

    /// <summary>
    /// Makes a hot backup whenever the newest one is older than
    /// CoreConfiguration.HoursBeforeAttemptingIndexBackup (checked hourly; 0 turns backups off).
    /// </summary>
    private async Task BackUpPeriodicallyAsync()
    {
        while (_coreConfiguration.HoursBeforeAttemptingIndexBackup > 0)
        {
            try
            {
                var newest = (await GetIndexBackupPathsAsync()).Select(Path.GetFileName)
                    .Where(name => name != INCREMENTAL_BACKUP_DIR_NAME).FirstOrDefault();
                bool isDue = newest == null || !DateTime.TryParseExact(newest, BACKUP_DIR_DATE_FORMAT, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var last) ||
                    DateTime.UtcNow - last > TimeSpan.FromHours(_coreConfiguration.HoursBeforeAttemptingIndexBackup);
                if (isDue && IsIndexAvailable && _brainsBeingIndexed.Count == 0)
                    await PerformHotBackupAsync();
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Periodic search index backup failed: {ex.Message}"));
            }
            await Task.Delay(TimeSpan.FromHours(1));
        }
    }

    private void OpenIndex()
    {
        System.IO.Directory.CreateDirectory(IndexDirectoryPath);
        _indexDirectory = FSDirectory.Open(IndexDirectoryPath);
        _snapshotDeletionPolicy = new SnapshotDeletionPolicy(new KeepOnlyLastCommitDeletionPolicy());
        var config = new IndexWriterConfig(LuceneVersion.LUCENE_48, _analyzer)
        {
            OpenMode = OpenMode.CREATE_OR_APPEND,
            IndexDeletionPolicy = _snapshotDeletionPolicy
        };
        if (_coreConfiguration.IndexWriterRamBufferMb > 0)
            config.RAMBufferSizeMB = _coreConfiguration.IndexWriterRamBufferMb;
        _indexWriter = new IndexWriter(_indexDirectory, config);
        _indexWriter.Commit();
        _searcherManager = new SearcherManager(_indexWriter, true, null);
        _isIndexCorrupt = false;
        _indexCorruptionException = null;
    }

    private void WarmUp()
    {
        _isWarmingUp = true;
        _isPerformingWarmupSearch = true;
        try
        {
            ScoreDoc after = null;
            SearchInternal("warmup", 1, ref after, null, null, null, null, SearchInternalMode.Default, false, null);
        }
        catch (Exception ex)
        {
            logger.Warn(LogMessage.Create($"Warm-up search failed: {ex.Message}"));
        }
        finally
        {
            _isPerformingWarmupSearch = false;
            _isWarmingUp = false;
        }
    }

    /// <summary>Reads the index's document count; a failure marks the index corrupt.</summary>
    private void CheckIndexStatus()
    {
        var searcher = _searcherManager.Acquire();
        try
        {
            _ = searcher.IndexReader.NumDocs;
        }
        catch (Exception ex)
        {
            _isIndexCorrupt = true;
            _indexCorruptionException = ex;
            RaiseUnrecoverableCorruption(ex);
        }
        finally
        {
            _searcherManager.Release(searcher);
        }
    }

    private void RaiseUnrecoverableCorruption(Exception exception)
    {
        logger.Error(LogMessage.Create($"Search index is unrecoverable: {exception.Message}"));
        UnrecoverableCorruption?.Invoke(exception);
    }

    private void DisposeWriterQuietly()
    {
        try
        {
            _searcherManager?.Dispose();
        }
        catch (Exception)
        {
            // ignored
        }
        try
        {
            _indexWriter?.Dispose();
        }
        catch (Exception)
        {
            // ignored
        }
        _searcherManager = null;
        _indexWriter = null;
    }

    /// <summary>Writes buffered documents to the index files without committing them.</summary>
    private void FlushLuceneDocumentToIndexWriter()
    {
        if (IsIndexAvailable)
            _indexWriter.Flush(false, false);
    }

    private async Task YieldForUIAsync(Stopwatch yieldStopwatch)
    {
        if (yieldStopwatch.ElapsedMilliseconds >= 50)
        {
            await Task.Delay(1);
            yieldStopwatch.Restart();
        }
    }

    /// <summary>Backup folders are named by their UTC creation time.</summary>
    private static DateTime GetDirectoryDate(string directoryName) =>
        DateTime.ParseExact(directoryName, BACKUP_DIR_DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    /// <summary>True when the index holds a document with this id and this modification time.</summary>
    private bool IsEntityCurrentInIndex(Guid id, long modificationTicks)
    {
        if (!IsIndexAvailable)
            return false;
        var searcher = _searcherManager.Acquire();
        try
        {
            var hits = searcher.Search(new TermQuery(new Term(IdField, id.ToString())), 1).ScoreDocs;
            return hits.Length > 0 &&
                   searcher.Doc(hits[0].Doc).GetField(ModificationDateField)?.GetInt64Value() == modificationTicks;
        }
        finally
        {
            _searcherManager.Release(searcher);
        }
    }

    private int CountDocuments(Query query)
    {
        if (!IsIndexAvailable)
            return 0;
        _searcherManager.MaybeRefresh();
        var searcher = _searcherManager.Acquire();
        try
        {
            return searcher.Search(query, 1).TotalHits;
        }
        finally
        {
            _searcherManager.Release(searcher);
        }
    }

    public Task<bool> IsBrainInIndexAsync(Guid brainId) =>
        Task.FromResult(CountDocuments(new TermQuery(new Term(BrainIdField, brainId.ToString()))) > 0);

    public async Task<bool> IsBrainInIndexAndNotUpdatingAsync(Guid brainId) =>
        await IsBrainInIndexAsync(brainId) && !await IsBrainIndexUpdatingAsync(brainId);

    public async Task<List<Guid>> GetBrainsNotInIndexAsync(List<Guid> brainIds)
    {
        var missing = new List<Guid>();
        foreach (var brainId in brainIds)
            if (!await IsBrainInIndexAsync(brainId))
                missing.Add(brainId);
        return missing;
    }

    public Task<bool> IsBrainIndexUpdatingAsync(Guid brainId) => Task.FromResult(_brainsBeingIndexed.Contains(brainId));

    public async Task<bool> IsBrainIndexVersionOutdatedAsync(Guid brainId) =>
        await _clientLogic.GetIndexVersionAsync(brainId) != SearchConstants.INDEX_VERSION;

    public Task<string?> GetIndexDirectoryAsync() => Task.FromResult<string?>(IndexDirectoryPath);
    public Task<bool> IsIndexAvailableAsync() => Task.FromResult(IsIndexAvailable);
    public Task<bool> IsIndexCorruptAsync() => Task.FromResult(_isIndexCorrupt);
    public Task<bool> IsIndexWarmingUpAsync() => Task.FromResult(_isWarmingUp);
    public Task<bool> IsOutOfMemoryAsync() => Task.FromResult(_isOutOfMemory);
    public Task<DateTime> GetServerStartTimeAsync() => Task.FromResult(_startTime);

    /// <summary>The index is local and subscribes to nothing, so there is no subscription to fail.</summary>
    public Task<bool> IsEventBusSubscriptionHealthy() => Task.FromResult(true);

    public Task<bool> PerformConnectionHealthCheckAsync() => Task.FromResult(IsIndexAvailable);

    public Task<double> GetAverageIndexIntegrityCheckTimeAsync() =>
        Task.FromResult(_indexIntegrityCheckCount == 0 ? 0d : (double)_indexIntegrityCheckTime / _indexIntegrityCheckCount);

    public Task<string> GetIndexSummaryAsync()
    {
        int documentCount = IsIndexAvailable ? CountDocuments(new MatchAllDocsQuery()) : 0;
        var averageSearchTime = _searchCount == 0 ? 0 : _searchTime / _searchCount;
        return Task.FromResult(
            $"Index directory: {IndexDirectoryPath}\n" +
            $"Available: {IsIndexAvailable}, corrupt: {_isIndexCorrupt}, out of memory: {_isOutOfMemory}\n" +
            $"Documents: {documentCount:N0}\n" +
            $"Searches: {_searchCount:N0}, average search time: {averageSearchTime:N0} ms\n" +
            $"Brains indexed: {_brainsIndexedCount}, being indexed: {_brainsBeingIndexed.Count}, stuck: {_stuckBrains.Count}\n" +
            $"Integrity fixes: {_indexIntegrityFixCount}");
    }

    public async Task RemoveEntityFromIndexAndCommitAsync(Guid entityId, Guid brainId, Guid userId)
    {
        RemoveFromIndex(entityId);
        QueueCommit(brainId, userId);
        await Task.CompletedTask;
    }

    public async Task RemoveBrainFromIndexAndCommitAsync(Guid brainId, Guid userId)
    {
        await StopIndexingBrainAsync(brainId);
        RemoveBrainFromIndex(brainId);
        CommitNow();
        await _clientLogic.SetIndexVersionAsync(brainId, 0);
    }

    public async Task DisposeSearcherAsync(bool disposeIndexDir = true)
    {
        await StopAllIndexingAsync();
        lock (_commitPendingLock)
        {
            _commitPendingTimer?.Dispose();
            _commitPendingTimer = null;
            _isCommitPending = false;
        }
        if (IsIndexAvailable)
        {
            try
            {
                CommitNow();
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Final commit failed: {ex.Message}"));
            }
        }
        DisposeWriterQuietly();
        if (disposeIndexDir)
        {
            _indexDirectory?.Dispose();
            _indexDirectory = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await DisposeSearcherAsync();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Copies the last commit to a new folder named by the time (or, when updating, refreshes the
    /// incremental folder), then prunes old backups. A marker file stays in the folder until the
    /// copy is complete.
    /// </summary>
    public async Task<bool> PerformHotBackupAsync(string? path = null, bool isUpdatingPrevBackup = false)
    {
        if (!IsIndexAvailable)
            return false;
        var container = path ?? BackupsContainerPath;
        var target = Path.Combine(container, isUpdatingPrevBackup ? INCREMENTAL_BACKUP_DIR_NAME : DateTime.UtcNow.ToString(BACKUP_DIR_DATE_FORMAT, CultureInfo.InvariantCulture));
        CommitNow();
        IndexCommit commit = _snapshotDeletionPolicy.Snapshot();
        try
        {
            System.IO.Directory.CreateDirectory(target);
            var marker = Path.Combine(target, BACKUP_INCOMPLETE_INDICATOR_FILENAME);
            await File.WriteAllTextAsync(marker, DateTime.UtcNow.ToString("o"));
            var files = commit.FileNames.ToHashSet();
            foreach (var stale in System.IO.Directory.GetFiles(target).Where(f => f != marker && !files.Contains(Path.GetFileName(f))))
                File.Delete(stale);
            foreach (var file in files)
            {
                var destination = Path.Combine(target, file);
                if (isUpdatingPrevBackup && File.Exists(destination) && new FileInfo(destination).Length == new FileInfo(Path.Combine(IndexDirectoryPath, file)).Length)
                    continue;
                await Task.Run(() => File.Copy(Path.Combine(IndexDirectoryPath, file), destination, true));
            }
            File.Delete(marker);
            logger.Info(LogMessage.Create($"Search index backed up to {target}."));
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Search index backup to {target} failed: {ex}"));
            return false;
        }
        finally
        {
            _snapshotDeletionPolicy.Release(commit);
            _indexWriter?.DeleteUnusedFiles();
        }

        if (path == null)
            DeleteOldBackups();
        return true;
    }

    public Task<List<string>> GetIndexBackupPathsAsync(bool sortByMostRecent = true)
    {
        if (!System.IO.Directory.Exists(BackupsContainerPath))
            return Task.FromResult(new List<string>());
        var complete = new DirectoryInfo(BackupsContainerPath).GetDirectories()
            .Where(d => !File.Exists(Path.Combine(d.FullName, BACKUP_INCOMPLETE_INDICATOR_FILENAME)))
            .OrderBy(d => d.LastWriteTimeUtc)
            .Select(d => d.FullName)
            .ToList();
        if (sortByMostRecent)
            complete.Reverse();
        return Task.FromResult(complete);
    }

    /// <summary>Replaces the index files with those of the backup and reopens the index.</summary>
    public async Task<bool> RestoreIndexFromBackupAsync(string backupPath)
    {
        if (!System.IO.Directory.Exists(backupPath) || File.Exists(Path.Combine(backupPath, BACKUP_INCOMPLETE_INDICATOR_FILENAME)))
            return false;
        await StopAllIndexingAsync();
        DisposeWriterQuietly();
        _indexDirectory?.Dispose();
        try
        {
            foreach (var file in System.IO.Directory.GetFiles(IndexDirectoryPath))
                File.Delete(file);
            foreach (var file in System.IO.Directory.GetFiles(backupPath))
                File.Copy(file, Path.Combine(IndexDirectoryPath, Path.GetFileName(file)), true);
            OpenIndex();
            return true;
        }
        catch (Exception ex)
        {
            _isIndexCorrupt = true;
            _indexCorruptionException = ex;
            logger.Error(LogMessage.Create($"Restoring search index from {backupPath} failed: {ex}"));
            return false;
        }
    }
}

internal static class ConcurrentDictionaryExtensions
{
    public static bool TryRemove<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, TKey key) where TKey : notnull =>
        dictionary.TryRemove(key, out _);
}
