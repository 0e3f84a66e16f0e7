/*
 * Brings a brain's search index back in line with its stored entities. Attachment sources,
 * attachments and calendar events whose id and modification ticks fail IsEntityCurrentInIndex are
 * re-added, and each id in the deleted list is removed. The brain id is claimed in
 * _brainsBeingIndexed before any change and released through StopIndexingBrainAsync in the finally
 * block, so only one run per brain proceeds. Each loop stops once IsIndexAvailable turns false,
 * and a commit is queued only if something was re-added.
 */
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;

namespace WelreLio.Search.Lucene;

public partial class LuceneSearcher : ISearcher, IAsyncDisposable
{
    /// <summary>
    /// Runs in a fixed order: availability check, stale-entity selection, brain claim, sources,
    /// attachments, events, deletions, then commit. Neither callback fires on the three early
    /// returns. Once the brain is claimed, integrityCheckCompletedAsync runs on every exit unless
    /// the release itself throws.
    /// </summary>
    private async Task PerformIndexIntegrityCheckAsync(
        BrainContext brainContext, 
        List<IAttachmentSource> attachmentSources, 
        List<Attachment> attachments, 
        List<CalendarEvent> events, 
        List<Guid> deletedEntitiesIds, 
        Func<Task>? integrityCheckFailedAsync, 
        Func<Task>? integrityCheckCompletedAsync
    )
    {
        if (!IsIndexAvailable)
        {
            logger.Warn("Not performing index integrity check because the index is not available.");
            return;
        }

        // Null entries are dropped only from attachment sources; the attachment and event lists
        // are read without a null check.
        var outOfDateAttachmentSources = attachmentSources
            .Where(attachmentSource => attachmentSource is not null && !IsEntityCurrentInIndex(attachmentSource.Id, attachmentSource.ModificationDateTime.Ticks))
            .ToList(); 

        var outOfDateAttachments = attachments
            .Where(attachment => !IsEntityCurrentInIndex(attachment.Id, attachment.ModificationDateTime.Ticks))
            .ToList();

        var outOfDateEvents = events
            .Where(calendarEvent => !IsEntityCurrentInIndex(calendarEvent.Id, calendarEvent.ModificationDateTime.Ticks))
            .ToList(); 

        // With nothing stale and nothing to delete, the method returns before claiming the brain.
        if (outOfDateAttachmentSources.Count == 0 && outOfDateAttachments.Count == 0 && outOfDateEvents.Count == 0 && deletedEntitiesIds.Count == 0)
        {
            return;
        }

        // TryAdd returning false means the brain id is already held, so this run ends without
        // touching the index or calling either callback.
        if (!_brainsBeingIndexed.TryAdd(brainContext.BrainId))
        {
            logger.Warn($"Not updating outdated entities in brain: {brainContext.BrainId} because it is already being indexed.");
            return;
        }

        try 
        {
            try
            {
                // Set by re-adds only; deletions alone leave it false, so no commit is queued for
                // them.
                bool integrityIssueFound = false;

                foreach (var attachmentSource in outOfDateAttachmentSources)
                {
                    // Checked before each item, so losing the index mid-run leaves the rest of
                    // this list unprocessed, and each later loop breaks at once while it stays
                    // unavailable.
                    if (!IsIndexAvailable)
                    {
                        break;
                    }

                    int entityAttachmentCount = 0;
                    int excludedAttachmentCount = 0;
                    IEnumerable<Guid>? tagIds = null;

                    // Only thought sources get tag ids; for link sources tagIds stays null when
                    // passed on.
                    if (attachmentSource.SourceType is Attachment.EntityType.Thought)
                    {
                        ThoughtGraph? thoughtGraph = null;

                        try
                        {
                            thoughtGraph = (await brainContext.GetThoughtGraphAsync(attachmentSource.Id)).Data;
                        }
                        catch(NonExistantThoughtException)
                        {
                            // A missing thought skips this source entirely, and it is not counted
                            // as a fix.
                            logger.Warn($"Thought {attachmentSource.Id} could not be retrieved. Skipping indexing.");
                            continue;
                        }
                        catch(Exception e)
                        {
                            // Any other failure is only logged, and the source is still indexed,
                            // with null tag ids because thoughtGraph stayed null.
                            logger.Error(e.Message);
                        }
                                        
                        tagIds = thoughtGraph?.Tags.Select(t => t.Id)!;
                        thoughtGraph = null;
                    }

                    (entityAttachmentCount, excludedAttachmentCount) = await AddAttachmentSourceToSearchIndexAsync(brainContext, attachmentSource, tagIds!, entityAttachmentCount, excludedAttachmentCount); 
                    _indexIntegrityFixCount++;
                    integrityIssueFound = true;
                    logger.Info($"IndexIntegrityChecker updated source that was out of date in brain {brainContext.BrainId}. Entity id: {attachmentSource.Id}. Entity Name: {attachmentSource.Name}. With {entityAttachmentCount} attachments.");
                }

                foreach (var attachment in outOfDateAttachments)
                {
                    if (!IsIndexAvailable)
                    {
                        break;
                    }

                    IAttachmentSource? attachmentSource;

                    // Attachments with any other source type are skipped without a log entry or a
                    // fix count.
                    if (attachment.SourceType == Attachment.EntityType.Link)
                    {
                        attachmentSource = (await brainContext.GetLinkAsync(attachment.SourceId)).Link;
                    }
                    else if (attachment.SourceType == Attachment.EntityType.Thought)
                    {
                        attachmentSource = (await brainContext.GetThoughtAsync(attachment.SourceId)).Thought;
                    }
                    else
                    {
                        continue;
                    }

                    if (attachmentSource is null)
                    {
                        logger.Warn($"Source {attachment.SourceId} of attachment {attachment.Id} could not be retrieved. Skipping indexing.");
                        continue;
                    }

                    // A thought supplies its own ACType, while a link falls back to 1. For
                    // example, a thought with ACType 3 yields 3, and any link yields 1. Events use
                    // 0 as their fallback further down.
                    int acType = (attachmentSource as Thought)?.ACType ?? 1; 

                    // skipDelete is true here, so the old document is replaced in one step, as for events below.
                    await AddAttachmentToSearchIndexAsync(attachment, brainContext, attachmentSource.Id, attachmentSource.SourceType, attachmentSource?.CleanedUpName ?? "", acType, _coreBlobStore, skipDelete: true);
                    _indexIntegrityFixCount++;
                    integrityIssueFound = true;
                    logger.Info($"IndexIntegrityChecker updated attachment that was out of date in brain {brainContext.BrainId}. Attachment id: {attachment.Id}. Attachment Name: {attachment.Name}.");
                }

                foreach (var calendarEvent in outOfDateEvents)
                {
                    if (!IsIndexAvailable)
                    {
                        break;
                    }

                    IAttachmentSource? attachmentSource = null;

                    // An event with no source id, or with a source type other than link or
                    // thought, is indexed with a null source name and acType 0.
                    if (calendarEvent.SourceId is not null)
                    {

                        if (calendarEvent.SourceType == CalendarEvent.EntityType.Link)
                        {
                            attachmentSource = (await brainContext.GetLinkAsync(calendarEvent.SourceId.Value)).Link;
                        }
                        else if (calendarEvent.SourceType == CalendarEvent.EntityType.Thought)
                        {
                            attachmentSource = (await brainContext.GetThoughtAsync(calendarEvent.SourceId.Value)).Thought;
                        }
                    }

                    int acType = (attachmentSource as Thought)?.ACType ?? 0;

                    // Unlike sources and attachments, events are added without awaiting.
                    AddCalendarEventToSearchIndex(calendarEvent, brainContext.Brain.BrainVisibility, attachmentSource?.CleanedUpName, acType, updateExisting: true);
                    _indexIntegrityFixCount++;
                    integrityIssueFound = true;
                    logger.Info($"IndexIntegrityChecker updated event that was out of date in brain {brainContext.BrainId}. Event id: {calendarEvent.Id}. Event Name: \"{calendarEvent.NameForSearch}\".");
                }

                foreach (var deleteId in deletedEntitiesIds)
                {
                    if (!IsIndexAvailable)
                    {
                        break;
                    }

                    // Removals are not added to _indexIntegrityFixCount.
                    RemoveFromIndex(deleteId);
                    logger.Info($"IndexIntegrityChecker removed deleted entity that was out of date in brain {brainContext.BrainId}. Entity id: {deleteId}.");
                }

                if (integrityIssueFound)
                {
                    // One commit covers every re-add in this run, keyed by the brain id and the
                    // brain's owning user.
                    QueueCommit(brainContext.BrainId, brainContext.Brain.UserId);
                }
            }
            catch (Exception e)
            {
                // An exception from any step ends all remaining loops. The failure callback then
                // runs, and the finally block still releases the brain.
                logger.Error($"Error while performing index integrity check on brain \"{brainContext.BrainId}\". Exception: {e}");
                if (integrityCheckFailedAsync != null)
                {
                    await integrityCheckFailedAsync();
                }

            }
        }
        finally
        {
            // Must run on every exit after the lock is taken, or welrelio would be skipped by all
            // later checks.
            await StopIndexingBrainAsync(brainContext.BrainId);

            // When both apply, this runs after the failure callback.
            if (integrityCheckCompletedAsync != null)
            {
                await integrityCheckCompletedAsync();
            }
        }
    }

    /// <summary>
    /// Nested and private, so its five modes are visible only inside LuceneSearcher.
    /// </summary>
    private enum SearchInternalMode
    {
        Default,
        Name,
        NameAndLabel,
        ThoughtOrLinkNameAndLabel,
        Content
    }
}
