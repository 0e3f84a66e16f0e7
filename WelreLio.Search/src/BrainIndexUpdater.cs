/*
 * Keeps a search index in step with brain data by turning data-change and brain-list events into
 * index updates, and by starting full brain indexing on request. Each handler first builds a
 * BrainContext through TryGetBrainContextAsync, which resolves a key-based access context, reads
 * brain settings and wraps the result in an ExtendedBrainInfo. The shared _brainsBeingIndexed set
 * connects the paths: IndexBrainAsync adds a brain before a full index starts, and the change
 * handler and needs-indexing checks skip any brain in the set. The set entry is removed only by an
 * early failure or by the searcher's complete or incomplete callback, which also disposes the
 * context.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelreLio.Client;
using WelreLio.Client.Connectors;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Search
{
	public class BrainIndexUpdater
	{
		private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Search.BrainIndexUpdater");

		private const int MAX_RETRIES_TO_CHECK_IF_BRAIN_NEEDS_INDEXING = 3;

		private readonly ISearcher _searcher;
		private IDependencyResolver _dependencyResolver;
		private IBrainDataConnectionManager _brainDataConnectionManager;
		private IClientLogic _clientLogic;
		private readonly EventBus _eventBus;
		protected readonly IBrainFilePathResolverFactory _brainFilePathResolverFactory;
		/// <summary>
		/// Ids of brains with a full index in progress; concurrent because event handlers and
		/// indexing callbacks may touch it from different threads.
		/// </summary>
		private ConcurrentSet<Guid> _brainsBeingIndexed = new ConcurrentSet<Guid>();

		public BrainIndexUpdater(
			ISearcher searcher,
			IDependencyResolver dependencyResolver,
			IBrainDataConnectionManager brainDataConnectionManager,
			IClientLogic clientLogic,
			EventBus eventBus,
			IBrainFilePathResolverFactory brainFilePathResolverFactory)
		{
			_searcher = searcher;
			_dependencyResolver = dependencyResolver;
			_brainDataConnectionManager = brainDataConnectionManager;
			_clientLogic = clientLogic;
			_eventBus = eventBus;
			_brainFilePathResolverFactory = brainFilePathResolverFactory;

			// Event subscriptions are made only for the Lucene searcher, so with any other
			// searcher type no incremental updates or brain-removal handling happen here.
			if (searcher is WelreLio.Search.Lucene.LuceneSearcher)
			{
				_eventBus.SubscribeToSecondDataChanged(null, OnSecondDataChangedAsync);
				_eventBus.SubscribeToUpdatedBrainsList(null, OnBrainsListUpdatedAsync);
			}
		}

		/// <summary>
		/// Returns (null, false) when welrelio key or settings cannot be loaded; the caller owns and
		/// must dispose a returned context.
		/// </summary>
		public async Task<(BrainContext? brainContext, bool isUserMetaBrain)> TryGetBrainContextAsync(Guid userId, Guid brainId)
		{
			BrainContext? brainContext = null;

			// The user meta brain's id is derived from the user id, so only that one id per user
			// takes the second branch, which skips settings lookup.
			if (brainId != UserMetaBrainHelper.GetBrainId(userId))
			{
				var brainInfo = await TryGetBrainAsync(userId, brainId);
				if (brainInfo != null)
				{
					brainContext = _dependencyResolver.Resolve<BrainContext>();
					await brainContext.InitForBackendUseAsync(brainInfo, null);
					return (brainContext, false);
				}
			}
			else if (TryGetUserMetaBrain(userId, out var userMetaBrainInfo))
			{
				brainContext = _dependencyResolver.Resolve<BrainContext>();
				await brainContext.InitForBackendUseAsync(userMetaBrainInfo, null);
				return (brainContext, true);
			}

			return (null, false);
		}

		private async Task<ExtendedBrainInfo?> TryGetBrainAsync(Guid userId, Guid brainId)
		{
			var accessContext = await CreateAccessContextAsync(userId, brainId);
			if (!accessContext.HasValue)
			{
				return null;
			}

			var brainConnection = _brainDataConnectionManager.GetConnection(accessContext.Value);
			try
			{
				var settings = await brainConnection.GetAllInBrainAsync<BrainSetting>();
				// A brain with no stored settings is treated as not loadable, and the caller gets
				// null as for a missing key.
				if (settings.Count == 0)
				{
					return null;
				}

				var brainSettings = WelreLio.Core.BrainSettings.Build(settings, brainId);
				var brainInfo = WelreLio.Core.Model.Transient.BrainInfo.FromSettings(brainId, brainSettings);
				var brainLogicConnector = GetLocalBrainLogicConnector(userId);
				var brainFilePathResolver = _brainFilePathResolverFactory.CreateWithAccessContext(accessContext.Value);
				var brainUser = await _clientLogic.GetBrainUserAsync(userId, brainInfo.Id);

				return new ExtendedBrainInfo(brainInfo, userId, brainLogicConnector, accessContext.Value, brainFilePathResolver, BrainStatus.Local, true, "", brainUser, BrainDatabaseState.Valid);
			}
			finally
			{
				// The connection is needed only to read settings, so it is disposed before
				// returning, and the returned info does not depend on it.
				if (brainConnection != null)
				{
					await brainConnection.DisposeAsync();
				}
			}
		}

		/// <summary>
		/// Every path sets the out value and returns true, so for a meta brain id
		/// TryGetBrainContextAsync yields a context unless an exception is thrown.
		/// </summary>
		private bool TryGetUserMetaBrain(Guid userId, out ExtendedBrainInfo extendedBrainInfo)
		{
			var brainId = UserMetaBrainHelper.GetBrainId(userId);
			var accessContext = new AccessContext(userId, _clientLogic.GetAccountKey(userId), 
				brainId, "", AccessType.Admin, true);
			var brainInfo = new WelreLio.Core.Model.Transient.BrainInfo
			{
				BrainVisibility = BrainVisibility.Private,
				HomeThoughtId = GuidUtility.Create(brainId, "HomeThought"),
				Id = brainId,
				Name = "UserMetaBrain",
				ThumbnailDate = DateTime.UtcNow
			};
			var brainLogicConnector = GetLocalBrainLogicConnector(userId);
			var brainFilePathResolver = _brainFilePathResolverFactory.CreateWithAccessContext(accessContext);

			extendedBrainInfo = new ExtendedBrainInfo(brainInfo, userId, brainLogicConnector, accessContext, brainFilePathResolver,
				BrainStatus.Synced, true, "", null, BrainDatabaseState.Valid);
			return true;
		}

		private LocalBrainLogicConnector GetLocalBrainLogicConnector(Guid userId)
		{
			var brainLogicConnector = _dependencyResolver.Resolve<LocalBrainLogicConnector>();
			// Brain keys are fetched lazily through the callback for whichever brain id the
			// connector asks about, while the account key is read once here.
			brainLogicConnector.SetAccountInfo([], userId, AccountType.Unknown, 
				_clientLogic.GetAccountKey(userId), async brainId => await _clientLogic.GetBrainKeyAsync(userId, brainId));
			return brainLogicConnector;
		}

		/// <summary>
		/// Any failure to get welrelio key is logged at debug level and yields null, which callers
		/// treat as inaccessible.
		/// </summary>
		private async Task<AccessContext?> CreateAccessContextAsync(Guid userId, Guid brainId)
		{
			string brainKey;
			try
			{
				brainKey = await _clientLogic.GetBrainKeyAsync(userId, brainId);
			}
			catch (Exception ex)
			{
				logger.Debug(LogMessage.Create(ex.Message));
				return null;
			}

			return new AccessContext(userId, _clientLogic.GetAccountKey(userId), brainId, brainKey, AccessType.Admin, true);
		}

		private async Task OnSecondDataChangedAsync(object sender, DataChangedEventArgs e)
		{
			// A full index of this brain is running, which will also cover these changes, so the
			// event is dropped.
			if (_brainsBeingIndexed.Contains(e.Evictor.BrainId))
			{
				return;
			}

			BrainContext? brainContext;
			bool isUserMetaBrain;
            try
            {
				(brainContext, isUserMetaBrain) = await TryGetBrainContextAsync(e.Evictor.UserId, e.Evictor.BrainId);
				if (brainContext == null)
                {
					logger.Error(LogMessage.Create($"Failed to get brain context to update index for {e.Evictor.BrainId}"));
					return;
                }
            }
            catch (Exception ex)
            {
				logger.Warn(LogMessage.Create($"Exception geting brain context to update index for {e.Evictor.BrainId}: {ex.Message}"));
				return;
			}

			// The per-entity work runs on the thread pool and is awaited; the using inside
			// disposes the context once all four loops finish or one of them throws.
			await Task.Run(async () =>
			{
				using var contextScope = brainContext;

				foreach (var evictedThought in e.Evictor.Thoughts)
				{
					// The inbox thought of the user meta brain is never indexed, so changes to it
					// are skipped before any lookup.
					var inboxThoughtId = UserMetaBrainHelper.GetInboxThoughtId(e.Evictor.UserId);
					if (isUserMetaBrain && evictedThought.Id == inboxThoughtId)
					{
						continue;
					}

					// Deletions are handled before the notes-only check so that removed thoughts
					// leave the index even when only notes changed.
					if (evictedThought.Delete)
					{
						await _searcher.RemoveEntityFromIndexAndCommitAsync(evictedThought.Id, brainContext.BrainId, brainContext.Brain.UserId);
						continue;
					}

					if (e.Evictor.IsNotesOnlyChange)
					{
						continue;
					}

					// A thought that cannot be loaded any more (for example removed since the
					// event was raised) is skipped without touching the index.
					var thoughtResponse = await brainContext.GetThoughtAsync(evictedThought.Id);
					var thought = thoughtResponse.Thought;
					if (thought == null)
					{
						continue;
					}

					// A failed graph lookup is logged and tolerated; the thought is then indexed
					// with tagIds null instead of being skipped.
					WelreLio.Core.Model.Transient.ThoughtGraph? thoughtGraph = null;
					try
					{
						var thoughtGraphResponse = await brainContext.GetThoughtGraphAsync(evictedThought.Id);
						thoughtGraph = thoughtGraphResponse.Data;
					}
					catch (Exception gex)
					{
						logger.Error(LogMessage.Create(gex.Message));
					}

					IEnumerable<Guid>? tagIds = thoughtGraph?.Tags.Select(t => t.Id);
					await _searcher.AddOrUpdateAttachmentSourceInIndexAsync(brainContext, thought, false, false, tagIds);
				}

				foreach (var evictedLink in e.Evictor.Links)
				{
					if (evictedLink.Delete)
					{
						await _searcher.RemoveEntityFromIndexAndCommitAsync(evictedLink.Id, brainContext.BrainId, 
							brainContext.Brain.UserId);
						continue;
					}

					// As for thoughts, a notes-only change leaves existing link entries as they
					// are, while deletions above still apply.
					if (e.Evictor.IsNotesOnlyChange)
					{
						continue;
					}

					var linkFullResponse = await brainContext.GetLinkAsync(evictedLink.Id, true);
					var link = linkFullResponse.Link;
					if (link == null)
					{
						continue;
					}

					await _searcher.AddOrUpdateAttachmentSourceInIndexAsync(brainContext, link, false, false);
				}

				// Attachments have no notes-only check, so every changed attachment is reindexed
				// along with its source.
				foreach (var evictedAttachment in e.Evictor.Attachments)
				{
					if (evictedAttachment.Delete)
					{
						await _searcher.RemoveEntityFromIndexAndCommitAsync(evictedAttachment.Id, brainContext.BrainId, 
							brainContext.Brain.UserId);
						continue;
					}

					var attachment = await brainContext.GetAttachmentAsync(evictedAttachment.Id);
					if (attachment == null)
					{
						continue;
					}

					// An attachment is indexed with its source entity; a source type other than
					// Link or Thought, or a source that cannot be loaded, leaves the source null
					// and the attachment is skipped.
					IAttachmentSource? attachmentSource = null;
					if (attachment.SourceType == WelreLio.Core.Model.Attachment.EntityType.Link)
					{
						var linkResponse = await brainContext.GetLinkAsync(attachment.SourceId, true);
						attachmentSource = linkResponse.Link;
					}
					else if (attachment.SourceType == WelreLio.Core.Model.Attachment.EntityType.Thought)
					{
						var thoughtResponse = await brainContext.GetThoughtAsync(attachment.SourceId);
						attachmentSource = thoughtResponse.Thought;
					}

					if (attachmentSource == null)
					{
						continue;
					}

					await _searcher.AddOrUpdateAttachmentInIndexAsync(brainContext, attachment, attachmentSource);
				}

				foreach (var evictedCalendarEvent in e.Evictor.CalendarEvents)
				{
					if (evictedCalendarEvent.Delete)
					{
						await _searcher.RemoveEntityFromIndexAndCommitAsync(evictedCalendarEvent.Id, brainContext.BrainId, 
							brainContext.Brain.UserId);
						continue;
					}

					var calendarEventResponse = await brainContext.GetCalendarEventAsync(evictedCalendarEvent.Id);
					var calendarEvent = calendarEventResponse.CalendarEvent;
					if (calendarEvent == null)
					{
						continue;
					}

					// Unlike attachments, a calendar event is indexed even when it has no source
					// or its source cannot be found; source is then passed as null.
					WelreLio.Core.Model.IAttachmentSource? source = null;
					if (calendarEvent.SourceId.HasValue && calendarEvent.SourceType == WelreLio.Core.Model.CalendarEvent.EntityType.Link)
					{
						var linkResponse = await brainContext.GetLinkAsync(calendarEvent.SourceId.Value, true);
						source = linkResponse.Link;
					}
					else if (calendarEvent.SourceId.HasValue && calendarEvent.SourceType == WelreLio.Core.Model.CalendarEvent.EntityType.Thought)
					{
						var thoughtResponse = await brainContext.GetThoughtAsync(calendarEvent.SourceId.Value);
						source = thoughtResponse.Thought;
					}
					await _searcher.AddOrUpdateEventInIndexAsync(brainContext, calendarEvent, source);
				}
			});
		}

		public async Task<bool> IsBrainIndexVersionOutdatedAsync(Guid brainId)
        {
			return await _searcher.IsBrainIndexVersionOutdatedAsync(brainId);
        }

		private async Task OnBrainsListUpdatedAsync(object sender, UpdatedBrainsListEventArgs e)
        {
			// Only brain deletions matter here; added or changed brains are handled through
			// BrainOpenedAsync or IndexBrainAsync.
			if (!e.IsDeleted)
            {
				return;
            }

			// Asking the searcher first avoids a remove-and-commit for brains that were never
			// indexed.
			if (!await _searcher.IsBrainInIndexAsync(e.BrainId))
            {
				return;
            }

			await _searcher.RemoveBrainFromIndexAndCommitAsync(e.BrainId, e.UserId);
        }

		public async Task BrainOpenedAsync(Guid userId, Guid brainId, Func<Guid, Task>? onIndexStartedAsync, 
			Action<Guid, int, int, int>? onIndexComplete, 
			Action<Guid, int, int, int, string>? progressNotification, Action<Guid, string>? onIndexIncomplete)
		{
			bool needsIndexing = false;
			try
			{
				// If the check throws after all retries, needsIndexing stays false, the caller is
				// told through onIndexIncomplete and no indexing starts.
				needsIndexing = await CheckIfBrainNeedsIndexingAsync(userId, brainId);
			}
			catch (Exception ex)
			{
				var message = $"Caught exception checking index status for {brainId}: {ex.Message}";
				logger.Warn(LogMessage.Create(message));
				onIndexIncomplete?.Invoke(brainId, message);
			}
			if (needsIndexing)
			{
				await IndexBrainAsync(userId, brainId, onIndexStartedAsync, onIndexComplete, progressNotification, onIndexIncomplete);
			}
		}

		/// <summary>
		/// Returns false while the brain is being indexed or when its index is current and present,
		/// true otherwise; an exception is retried up to
		/// MAX_RETRIES_TO_CHECK_IF_BRAIN_NEEDS_INDEXING times with no delay, and the third failure
		/// is rethrown. Example: two calls throw, the third finds the brain missing from the index,
		/// so retries goes 3, 2, 1 and the method returns true.
		/// </summary>
		public async Task<bool> CheckIfBrainNeedsIndexingAsync(Guid userId, Guid brainId)
		{
			var retries = MAX_RETRIES_TO_CHECK_IF_BRAIN_NEEDS_INDEXING;
			while (retries > 0)
			{
				try
				{
					if (_brainsBeingIndexed.Contains(brainId))
					{
						return false;
					}
					if (!await IsBrainIndexVersionOutdatedAsync(brainId) 
						&& await _searcher.IsBrainInIndexAsync(brainId))
					{
						return false;
					}
				}
				catch (Exception)
				{
					if (--retries == 0)
					{
						throw;
					}
					continue;
				}

				// Reached only when an attempt ran without throwing and found indexing is needed.
				break;
			}

			return true;
		}

		public async Task<List<Guid>> GetBrainsThatNeedIndexingAsync(Guid userId, List<Guid> brainIds)
		{
			var brainsToCheckIndexFor = new List<Guid>();
			var brainsThatNeedIndexing = new List<Guid>();
			foreach (var brainId in brainIds)
			{
				if (_brainsBeingIndexed.Contains(brainId))
				{
					continue;
				}
				// Brains with an outdated index version are queued without asking whether they are
				// present in the index; the rest are checked together in one batch below.
				if (await IsBrainIndexVersionOutdatedAsync(brainId))
				{
					brainsThatNeedIndexing.Add(brainId);
					continue;
				}
				brainsToCheckIndexFor.Add(brainId);
			}

			var retries = MAX_RETRIES_TO_CHECK_IF_BRAIN_NEEDS_INDEXING;
			while (retries > 0)
			{
				try
				{
					// AddRange runs only when the batch call succeeds, so a failed attempt adds
					// nothing and a retry cannot add duplicates.
					brainsThatNeedIndexing.AddRange(await _searcher.GetBrainsNotInIndexAsync(brainsToCheckIndexFor));
				}
				catch (Exception)
				{
					if (--retries == 0)
					{
						throw;
					}
					continue;
				}

				break;
			}

			return brainsThatNeedIndexing;
		}

		public async Task IndexBrainAsync(Guid userId, Guid brainId, 
			Func<Guid, Task>? onIndexStartedAsync = null, 
			Action<Guid, int, int, int>? onIndexComplete = null, 
			Action<Guid, int, int, int, string>? progressNotification = null, Action<Guid, string>? onIndexIncomplete = null, bool forceIndex = false)
		{
			// Marking welrelio first makes change events and needs-indexing checks skip it while a
			// full index runs; every early return below must remove it again.
			_brainsBeingIndexed.TryAdd(brainId);

			logger.Debug(LogMessage.Create($"Start of IndexBrain {brainId}"));

			BrainContext? brainContext = null;
			// Searchers that do not need a context are called with a null context, and the
			// context-failure checks below do not apply to them.
			if (_searcher.RequireBrainContextWhenIndexing)
			{
				try
				{
					(brainContext, _) = await TryGetBrainContextAsync(userId, brainId);
				}
				catch (Exception)
				{
					_brainsBeingIndexed.TryRemove(brainId);
					throw;
				}
			}
			
			// The context may be null here either because the brain could not be loaded or because
			// the lookup was skipped; only the first case ends indexing.
			if (brainContext == null && _searcher.RequireBrainContextWhenIndexing)
            {
				_brainsBeingIndexed.TryRemove(brainId);

				logger.Error(LogMessage.Create($"Failed to start indexing. Unable to get brain context for: {brainId}"));
				logger.Debug(LogMessage.Create($"End 3 (failed to start) of IndexBrain {brainId}"));
				return;
            }

			// The indexing task is not awaited: this method returns once the context is resolved,
			// and welrelio stays in the in-progress set until the complete or incomplete callback
			// removes it and disposes the context.
			_searcher.IndexBrainAsync(brainContext!, brainId, onIndexStartedAsync, (notificationId, thoughtCount, linkCount, attachmentCount) =>
			{
				logger.Debug(LogMessage.Create($"End 1 (complete) of IndexBrain {brainId}"));

				// Removing the brain before calling the caller's callback lets that callback start
				// a new index or check without the brain still counting as in progress.
				_brainsBeingIndexed.TryRemove(brainId);
				brainContext?.Dispose();
				
				onIndexComplete?.Invoke(notificationId, thoughtCount, linkCount, attachmentCount);
			}, (notificationId, thoughtCount, linkCount, attachmentCount, status) =>
			{
				// Progress reports are passed through unchanged and do not clear the in-progress
				// flag.
				progressNotification?.Invoke(notificationId, thoughtCount, linkCount, attachmentCount, status);
			}, (notificationId, errorMessage) =>
			{
				logger.Debug(LogMessage.Create($"End 2 (incomplete) of IndexBrain {brainId}"));

				_brainsBeingIndexed.TryRemove(brainId);
				brainContext?.Dispose();
				
				onIndexIncomplete?.Invoke(notificationId, errorMessage);
			}, forceIndex).EnableExceptionLogging();
		}

		/// <summary>
		/// Returns 0 when welrelio cannot be loaded, the same as an empty brain.
		/// </summary>
		public async Task<long> CountObjectsToIndexAsync(Guid userId, Guid brainId)
		{
			// A null brain info comes from a missing key or empty settings, as in
			// TryGetBrainAsync.
			var brainInfo = await TryGetBrainAsync(userId, brainId);
			if (brainInfo == null)
            {
				return 0;
            }
			return await CountObjectsToIndexAsync(brainInfo);
		}

		/// <summary>
		/// Static so callers that already hold an ExtendedBrainInfo can count without creating an
		/// updater or a context.
		/// </summary>
		public static async Task<long> CountObjectsToIndexAsync(ExtendedBrainInfo brain)
		{
			// The total is the sum of thought, link and attachment counts; calendar events are not
			// counted. Example: 120 thoughts, 80 links and 5 attachments give 205.
			long thoughts = (await brain.BrainLogicConnector.CountThoughtsAsync(brain.Id)).Item;
			long links = (await brain.BrainLogicConnector.CountLinksAsync(brain.Id)).Item;
			long attachments = (await brain.BrainLogicConnector.CountAttachmentsAsync(brain.Id)).Item;
			return thoughts + links + attachments;
		}

		public async Task<IEnumerable<Guid>> SortBrainsToIndexByInternalFileSizeAsync(Guid userId, IEnumerable<Guid> brainIds)
		{
			var brainsToSizeDict = new Dictionary<Guid, long>();
			foreach (var brainId in brainIds)
			{
				var brainInfo = await TryGetBrainContextAsync(userId, brainId);
				if (brainInfo.brainContext != null)
				{
					// Each context is disposed right after its size is read, so at most one
					// context is open at a time during the loop.
					using var brainContext = brainInfo.brainContext;
					var fileSize = (await brainContext.Brain.BrainLogicConnector.GetInternalFilesSizeAsync(brainId)).Item;
					// TryAdd keeps the first size when an id appears more than once, so duplicate
					// ids are measured again but listed once.
					brainsToSizeDict.TryAdd(brainId, fileSize);
					continue;
				}
				// Brains that cannot be loaded get long.MaxValue, placing them after every brain
				// with a known size.
				brainsToSizeDict.TryAdd(brainId, long.MaxValue);
			}
			// Ascending order puts the smallest brains first; OrderBy is stable, so equal sizes
			// keep their input order.
			return brainsToSizeDict.OrderBy(b => b.Value).Select(b => b.Key);
		}
	}
}
