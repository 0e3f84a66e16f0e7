/*
 * Repairs note HTML whose embedded file references lack attachment records, and manages custom
 * ordering of links and attachments around an active thought. For notes, it scans the src paths,
 * restores or copies each missing GUID-named asset, rewrites its reference against a base marker,
 * and then prepares the notes with a base URL. Ordering starts at ReorderThoughtInZoneAsync, which
 * loads a graph, sorts one zone and hands it to one of two reorder methods. Those methods compute
 * positions, pass batches through ApplyNegativeRenumberingRule and save through the link-position
 * setters, which merge the returned links into BrainGraph. A position of zero means a link has no
 * custom order.
 */
using System.Data;
using Humanizer;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using ICSharpCode.SharpZipLib.GZip;
using SQLitePCL;
using WelreLio.Client.Connectors;
using WelreLio.Client.ShadowPlex;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Request;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;
using Timer = System.Timers.Timer;

namespace WelreLio.Client
{
    public abstract partial class BrainContext : IDisposable
    {
        /// <summary>
        /// Returns whether the notes text was rewritten, together with the text after
        /// MakeNotesReadyWithBaseUrl. On cancellation it returns false and the unprepared notes,
        /// even if earlier paths already changed them.
        /// </summary>
        private async Task<(bool, string)> RestoreMissingNotesAssetAttachmentsAndMakeNotesReadyAsync(Guid sourceId, Attachment.EntityType sourceType, string notes, bool useInternalProtocol, bool embedVideos, string notesAssetFolder, CancellationTokenSource cts)
        {
            using var scope = BeginOperation(nameof(RestoreMissingNotesAssetAttachmentsAndMakeNotesReadyAsync));

            bool notesUpdated = false;
            string notesDir = GetNotesDirectory(sourceId);
            // Starts from every src path found in the HTML and drops those already listed for the
            // notes folder, so only the remaining references are processed.
            HashSet<string> missingPaths = GetSrcParameterPathsFromHtml(notes, notesDir);
            HashSet<string> existingPaths = GetPathsToFilesInNotesFolder(sourceId);
            missingPaths.ExceptWith(existingPaths);
            // The normalized directory is used only for the StartsWith checks below; path
            // extraction above used the raw value.
            notesDir = NormalizePathForNotesAttachment(notesDir);

            foreach (string path in missingPaths)
            {
                if (cts != null && cts.Token.IsCancellationRequested)
                {
                    return (false, notes);
                }

                // Remote URLs are never restored or copied.
                if (path.StartsWith("http:") || path.StartsWith("https:"))
                {
                    continue;
                }

                bool fileExists = File.Exists(path);
                string uid;
                try
                {
                    // Paths whose file name can't be extracted are skipped.
                    uid = Path.GetFileNameWithoutExtension(path);
                }
                catch (ArgumentException)
                {
                    continue;
                }

                // Only assets named by a GUID are handled, since that GUID becomes the attachment
                // id passed to the restore call.
                if (!Guid.TryParse(uid, out _))
                {
                    continue;
                }

                // Finds the first occurrence of the GUID in the notes and the nearest preceding
                // internal-protocol, file-protocol or base-marker prefix. The text between them is
                // the directory part that may be replaced.
                int uidIndex = notes.IndexOf(uid);
                int prefixIndex = Math.Max(
                    Math.Max(notes.LastIndexOf(INTERNAL_FILE_PROTOCOL, uidIndex), notes.LastIndexOf(FILE_PROTOCOL, uidIndex)),
                    notes.LastIndexOf("<!--BrainNotesBase-->", uidIndex));
                if (prefixIndex < 0)
                {
                    continue;
                }

                string left = notes.Substring(0, prefixIndex);
                string right = notes.Substring(uidIndex);
                string prefix = notes.Substring(prefixIndex, uidIndex - prefixIndex);

                // A prefix longer than 260 characters or containing a newline or quote is not
                // treated as a single path, so the reference is logged and left alone.
                if (prefix.Length > 260 || prefix.Contains('\n') || prefix.Contains('"') || prefix.Contains('\''))
                {
                    logger.Warn(LogMessage.Create($"RestoreMissingNotesAssetAttachments ignoring \"{path}\" in notes for {sourceId}"));
                }
                else if (!fileExists)
                {
                    // Missing file under the notes directory: the attachment is restored and the
                    // reference already points there, so the notes are not rewritten.
                    if (path.StartsWith(notesDir))
                    {
                        logger.Debug(LogMessage.Create("RestoreMissingNotesAssetAttachments #1 Restoring from trash: " + path));
                        await BrainLogicConnector.RestoreAttachmentAsync(BrainId, sourceId, sourceType, path, new Guid(uid), AttachmentType.NotesAsset);
                    }
                    else
                    {
                        // Missing file elsewhere: after a successful restore, the prefix is
                        // swapped for the base marker, so the reference becomes relative to the
                        // notes base.
                        logger.Debug(LogMessage.Create("RestoreMissingNotesAssetAttachments #2 Restoring from trash: " + path));
                        var restoreResponse = await BrainLogicConnector.RestoreAttachmentAsync(BrainId, sourceId, sourceType, path, new Guid(uid), AttachmentType.NotesAsset);
                        if (restoreResponse.IsSuccess())
                        {
                            notes = left + "<!--BrainNotesBase-->/" + right;
                            notesUpdated = true;
                        }
                    }
                }
                else if (!path.StartsWith(notesDir))
                {
                    // File exists outside the notes directory: it is copied in under a fresh GUID
                    // and attached, and the reference is rewritten to the marker plus the new
                    // name. Replace on right swaps every later occurrence of the old GUID, not
                    // only this reference.
                    logger.Debug(LogMessage.Create("RestoreMissingNotesAssetAttachments #3 Copying from: " + path));
                    Guid newGuid = Guid.NewGuid();
                    string destination = Path.Combine(GetNotesDirectory(sourceId), Path.GetFileName(path).Replace(uid, newGuid.ToString()));
                    File.Copy(path, destination);
                    await AttachNotesAssetAsync(destination, sourceId, sourceType);
                    notes = left + "<!--BrainNotesBase-->/" + right.Replace(uid, newGuid.ToString());
                    notesUpdated = true;
                }
                else
                {
                    // An existing file inside the notes directory is only logged; nothing is
                    // attached or rewritten.
                    logger.Warn(LogMessage.Create("RestoreMissingNotesAssetAttachments #4 File exists without attachment record : " + path));
                }
            }

            // An explicit asset folder overrides the base URL derived from the notes directory.
            string baseUrl = notesAssetFolder ?? GetNotesBaseUrl(GetNotesDirectory(sourceId), useInternalProtocol);
            notes = MakeNotesReadyWithBaseUrl(notes, baseUrl, useInternalProtocol, embedVideos);
            return (notesUpdated, notes);
        }

        /// <summary>
        /// True only when this context holds the given brain and its active thought has the given
        /// id.
        /// </summary>
        public bool IsCurrentThought(Guid brainId, Guid thoughtId)
        {
            return Brain.Id == brainId && IsCurrentThought(thoughtId);
        }

        private bool IsCurrentThought(Guid thoughtId)
        {
            // False when there is no active thought.
            return ActiveThought != null && ActiveThought.Id == thoughtId;
        }

        public Task<AttachmentsResponse> SetAttachmentNameAsync(string title, Guid attachmentId)
        {
            // Passes IsVulcanBrainContext as the replace-existing flag, so the flag follows this
            // context's value.
            return SetAttachmentNameAsync(title, attachmentId, IsVulcanBrainContext);
        }

        private async Task<AttachmentsResponse> SetAttachmentNameAsync(string title, Guid attachmentId, bool replaceExistingAttachment)
        {
            using var scope = BeginOperation(nameof(SetAttachmentNameAsync));
            logger.Debug(LogMessage.Create("Set Attachment Name to {0} for attachment ID {1}", title, attachmentId));
            // The pause handle is held until the awaited rename completes and is released when the
            // block exits, including on exceptions.
            using (fileSystemEventProcessor.GetPauseHandle(null))
            {
                return await BrainLogicConnector.SetAttachmentNameAsync(Brain.Id, attachmentId, title, replaceExistingAttachment);
            }
        }

        protected async Task<AttachmentsResponse> SetAttachmentPositionAsync(double position, Guid attachmentId)
        {
            using var scope = BeginOperation(nameof(SetAttachmentPositionAsync));
            logger.Debug(LogMessage.Create("Set Attachment Position to {0} for attachment ID {1}", position, attachmentId));
            AttachmentsResponse response = await BrainLogicConnector.SetAttachmentPositionAsync(Brain.Id, attachmentId, position);
            // Only the first returned attachment is merged into BrainGraph; a failed or empty
            // response leaves the local graph untouched.
            if (response.IsSuccess() && response.Data.Attachments != null && response.Data.Attachments.Count > 0)
            {
                BrainGraph.Coalesce(response.Data.Attachments.FirstOrDefault());
            }
            return response;
        }

        protected async Task<LinkResponse> SetLinkPositionAsync(Guid linkId, Guid activeThoughtId, double position)
        {
            using var scope = BeginOperation(nameof(SetLinkPositionAsync));
            LinkResponse response = await BrainLogicConnector.SetLinkPositionAsync(Brain.Id, linkId, activeThoughtId, position);
            // On success the returned link is merged into BrainGraph, so the local graph carries
            // the saved position.
            if (response.IsSuccess() && response.Link != null)
            {
                BrainGraph.Coalesce(response.Link);
            }
            return response;
        }

        protected async Task<LinkListResponse> SetLinkPositionsAsync(Guid activeThoughtId, List<(Guid, double)> linkPositions)
        {
            using var scope = BeginOperation(nameof(SetLinkPositionsAsync));
            LinkListResponse response = await BrainLogicConnector.SetLinkPositionsAsync(Brain.Id, activeThoughtId, linkPositions);
            // Each returned link is merged; a failed response or null list merges nothing but is
            // still returned to the caller.
            if (response.IsSuccess() && response.Links != null)
            {
                foreach (Link link in response.Links)
                {
                    BrainGraph.Coalesce(link);
                }
            }
            return response;
        }

        public async Task<BasicResponse> ClearLinkPositionsAsync(Guid activeThoughtId)
        {
            using var scope = BeginOperation(nameof(ClearLinkPositionsAsync));
            // Clears positions on the server only; nothing is merged into BrainGraph here.
            return await BrainLogicConnector.ClearLinkPositionsAsync(Brain.Id, activeThoughtId);
        }

        public async Task<bool> HasAnyCustomOrdering(Guid activeThoughtId)
        {
            LinkListResponse response = await GetLinksForThoughtAsync(activeThoughtId, null);
            if (!response.IsSuccess())
            {
                return false;
            }
            // Zero counts as unordered, so any non-zero position for this thought means custom
            // ordering exists. A failed lookup reports none.
            return response.Links.Any(l => l.GetPositionForActiveThought(activeThoughtId) != 0d);
        }

        public async Task<int> CountCustomOrdering(Guid activeThoughtId)
        {
            LinkListResponse response = await GetLinksForThoughtAsync(activeThoughtId, null);
            if (!response.IsSuccess())
            {
                return 0;
            }
            // Same rule as HasAnyCustomOrdering, counting instead of testing; a failed lookup
            // gives 0.
            return response.Links.Count(l => l.GetPositionForActiveThought(activeThoughtId) != 0d);
        }

        /// <summary>
        /// Moves one link among a zone's links by changing custom positions. zoneThoughts must
        /// already be in display order, because neighbours in that order bound the new position.
        /// Thoughts with no link to the active thought are skipped, so newIndex counts only linked
        /// entries.
        /// </summary>
        public async Task ReorderLinkAsync(int newIndex, Guid draggedThoughtId, Guid activeThoughtId, List<Thought> zoneThoughts, List<Link> graphLinks)
        {
            using var scope = BeginOperation(nameof(ReorderLinkAsync));

            var entries = new List<(Guid ThoughtId, Link Link, double Position)>();
            foreach (Thought thought in zoneThoughts)
            {
                // A link matches in either direction between the active thought and the zone
                // thought; the first match wins.
                Link link = graphLinks.FirstOrDefault(l =>
                    l.ThoughtIdA == activeThoughtId && l.ThoughtIdB == thought.Id ||
                    l.ThoughtIdB == activeThoughtId && l.ThoughtIdA == thought.Id);
                if (link != null)
                {
                    entries.Add((thought.Id, link, link.GetPositionForActiveThought(activeThoughtId)));
                }
            }

            if (entries.Count <= 1)
            {
                return;
            }

            int draggedIndex = entries.FindIndex(x => x.ThoughtId == draggedThoughtId);
            // newIndex is compared before clamping, so an out-of-range index still proceeds and is
            // clamped below.
            if (draggedIndex < 0 || draggedIndex == newIndex)
            {
                return;
            }

            var dragged = entries[draggedIndex];
            var others = entries.Where(x => x.ThoughtId != draggedThoughtId).ToList();
            // targetIndex is a slot in others, the list without the dragged entry. With 4 entries,
            // newIndex is limited to 0..3 and others has 3 items.
            newIndex = Math.Clamp(newIndex, 0, entries.Count - 1);
            int targetIndex = newIndex;

            // Case 1: every other link already has a position, so the dragged one goes before the
            // first, after the last, or at the midpoint of its neighbours. Example: others at -3,
            // -2, -1 with targetIndex 1 gives -2.5.
            if (!others.Any(x => x.Position == 0d))
            {
                double position;
                if (targetIndex <= 0)
                {
                    position = others[0].Position - 1d;
                }
                else if (targetIndex >= others.Count)
                {
                    position = others[others.Count - 1].Position + 1d;
                }
                else
                {
                    position = (others[targetIndex - 1].Position + others[targetIndex].Position) / 2d;
                    if (position == 0d)
                    {
                        position = (others[targetIndex - 1].Position + others[targetIndex].Position) / 1.9;
                    }
                }

                var newPositions = new List<(Guid, double)> { (dragged.Link.Id, position) };
                foreach (var entry in others)
                {
                    newPositions.Add((entry.Link.Id, entry.Position));
                }
                // Every link in the zone is sent in one batch, renumbered when positive values
                // exist.
                newPositions = ApplyNegativeRenumberingRule(newPositions);
                await SetLinkPositionsAsync(activeThoughtId, newPositions);
                return;
            }

            // Case 2: dropping between two unpositioned neighbours. The dragged entry is inserted
            // among the zero-position entries at its offset from the first of them, and those
            // entries are spread evenly below the first positive position. Example: others at 0,
            // 0, 6 with targetIndex 1 gives the order a, dragged, b, a step of 6/4 = 1.5 and
            // positions 1.5, 3, 4.5 and 6, which renumbering turns into -4, -3, -2, -1.
            if (targetIndex > 0 && targetIndex < others.Count && others[targetIndex - 1].Position == 0d && others[targetIndex].Position == 0d)
            {
                var unpositioned = others.Where(x => x.Position == 0d).ToList();
                int firstUnpositionedIndex = others.FindIndex(x => x.Position == 0d);
                int insertIndex = Math.Clamp(targetIndex - firstUnpositionedIndex, 0, unpositioned.Count);
                unpositioned.Insert(insertIndex, dragged);

                // FirstOrDefault yields 0 when no positive exists; the fallback then makes the
                // step 1, giving 1, 2, 3 and so on to the unpositioned entries.
                double firstPositive = others.Where(x => x.Position > 0d).Select(x => x.Position).FirstOrDefault();
                if (firstPositive == 0d)
                {
                    firstPositive = unpositioned.Count + 1;
                }
                double step = firstPositive / (unpositioned.Count + 1);

                var positions = new List<(Guid, double)>();
                for (int index = 0; index < unpositioned.Count; index++)
                {
                    double spacedPosition = (index + 1) * step;
                    positions.Add((unpositioned[index].Link.Id, spacedPosition));
                }
                foreach (var entry in others.Where(x => x.Position != 0d))
                {
                    positions.Add((entry.Link.Id, entry.Position));
                }
                positions = ApplyNegativeRenumberingRule(positions);
                await SetLinkPositionsAsync(activeThoughtId, positions);
                return;
            }

            // Case 3: some links are unpositioned, but the drop is not between two of them. Only
            // the dragged link gets a new position, computed from its neighbours after insertion,
            // whose positions may be zero. Example: neighbours at -2 and 0 give -1.
            var reordered = new List<(Guid ThoughtId, Link Link, double Position)>(others);
            int insertAt = Math.Clamp(targetIndex, 0, reordered.Count);
            reordered.Insert(insertAt, (dragged.ThoughtId, dragged.Link, 0d));

            double? before = null;
            if (insertAt > 0)
            {
                before = reordered[insertAt - 1].Position;
            }
            double? after = null;
            // reordered has one more entry than others, so an after neighbour exists unless the
            // insert is at the end.
            if (insertAt < reordered.Count - 1)
            {
                after = reordered[insertAt + 1].Position;
            }

            double newPosition;
            if (!before.HasValue && !after.HasValue)
            {
                newPosition = 0d;
            }
            else if (!before.HasValue)
            {
                newPosition = after.Value - 1d;
            }
            else if (!after.HasValue)
            {
                newPosition = before.Value + 1d;
            }
            else
            {
                newPosition = (before.Value + after.Value) / 2d;
                if (newPosition == 0d)
                {
                    newPosition = (before.Value + after.Value) / 1.9;
                }
            }

            // The local entry is updated only so the link id can be read for the single save
            // below.
            reordered[insertAt] = (reordered[insertAt].ThoughtId, reordered[insertAt].Link, newPosition);
            await SetLinkPositionAsync(reordered[insertAt].Link.Id, activeThoughtId, newPosition);
        }

        /// <summary>
        /// Rewrites a batch that has at least one positive and no zero position into consecutive
        /// negatives in sorted order, the highest getting -1. Example: 1, 2, 3 becomes -3, -2, -1,
        /// and 2.5, 7 becomes -2, -1. A list with any zero, or with no positive, is returned
        /// unchanged.
        /// </summary>
        public List<(Guid, double)> ApplyNegativeRenumberingRule(List<(Guid, double)> initial)
        {
            bool hasZero = initial.Any(pair => pair.Item2 == 0d);
            bool hasPositive = initial.Any(pair => pair.Item2 > 0d);
            if (!hasZero && hasPositive)
            {
                var ordered = initial.OrderBy(pair => pair.Item2).ToList();
                var renumbered = new List<(Guid, double)>();
                for (int index = 0; index < ordered.Count; index++)
                {
                    renumbered.Add((ordered[index].Item1, -(ordered.Count - index)));
                }
                return renumbered;
            }
            return initial;
        }

        /// <summary>
        /// Builds an explicit order from the zone's current order. The dragged entry moves to
        /// newIndex and every linked entry gets a position, even when the index is unchanged.
        /// </summary>
        public async Task ReorderLinkFromNaturalOrderAsync(int newIndex, Guid draggedThoughtId, Guid activeThoughtId, List<Thought> zoneThoughts, List<Link> graphLinks)
        {
            using var scope = BeginOperation(nameof(ReorderLinkFromNaturalOrderAsync));

            var entries = new List<(Guid ThoughtId, Link Link)>();
            foreach (Thought thought in zoneThoughts)
            {
                Link link = graphLinks.FirstOrDefault(l =>
                    l.ThoughtIdA == activeThoughtId && l.ThoughtIdB == thought.Id ||
                    l.ThoughtIdB == activeThoughtId && l.ThoughtIdA == thought.Id);
                if (link != null)
                {
                    entries.Add((thought.Id, link));
                }
            }

            if (entries.Count <= 1)
            {
                return;
            }

            int draggedIndex = entries.FindIndex(x => x.ThoughtId == draggedThoughtId);
            if (draggedIndex < 0)
            {
                return;
            }

            var dragged = entries[draggedIndex];
            entries.RemoveAt(draggedIndex);
            // Clamped after removal, so newIndex may equal the count and append the entry at the
            // end.
            newIndex = Math.Clamp(newIndex, 0, entries.Count);
            entries.Insert(newIndex, dragged);

            var positions = new List<(Guid, double)>();
            for (int index = 0; index < entries.Count; index++)
            {
                // Positions 1..n, which renumbering turns into -n..-1; for example, three links
                // become -3, -2, -1.
                positions.Add((entries[index].Link.Id, index + 1));
            }
            positions = ApplyNegativeRenumberingRule(positions);
            await SetLinkPositionsAsync(activeThoughtId, positions);
        }

        /// <summary>
        /// Returns false for a negative drop index, an unknown relation type, a missing graph, or a
        /// zone with fewer than two thoughts. Otherwise it sorts, dispatches and returns true,
        /// whether or not any position was written.
        /// </summary>
        public async Task<bool> ReorderThoughtInZoneAsync(Guid draggedThoughtId, Guid topoRootId, string relationType, int dropIndex, SortMethod sortMethod, bool isNaturalOrdering)
        {
            if (dropIndex < 0)
            {
                return false;
            }
            if (relationType != "child" && relationType != "parent" && relationType != "jump")
            {
                return false;
            }

            ThoughtGraph graph = (await GetThoughtGraphAsync(topoRootId, false, null))?.Data;
            if (graph == null)
            {
                return false;
            }

            List<Thought> zoneThoughts = relationType switch
            {
                "child" => graph.Children,
                "parent" => graph.Parents,
                "jump" => graph.Jumps,
                _ => null
            };
            if (zoneThoughts == null || zoneThoughts.Count <= 1)
            {
                return false;
            }

            List<Link> graphLinks = graph.Links.ToList();
            ThoughtTypeTree typeTree = await GetThoughtTypeTreeAsync();
            var sorter = new ThoughtSorter(sortMethod, typeTree);

            if (!isNaturalOrdering)
            {
                // Gives the sorter each link's custom position, keyed by the thought at the other
                // end from topoRootId. Links not touching the root are skipped, and a repeated
                // thought keeps the last link's position.
                var linkPositions = new Dictionary<Guid, double>();
                foreach (Link link in graphLinks)
                {
                    Guid otherThoughtId;
                    if (link.ThoughtIdA == topoRootId)
                    {
                        otherThoughtId = link.ThoughtIdB;
                    }
                    else if (link.ThoughtIdB == topoRootId)
                    {
                        otherThoughtId = link.ThoughtIdA;
                    }
                    else
                    {
                        continue;
                    }
                    linkPositions[otherThoughtId] = link.GetPositionForActiveThought(topoRootId);
                }
                sorter.SetLinkPositions(linkPositions);
            }

            // Sorts the graph's own zone list in place, so the reorder methods see the display
            // order their index math relies on.
            zoneThoughts.Sort(sorter.GetThoughtSorter());

            if (isNaturalOrdering)
            {
                await ReorderLinkFromNaturalOrderAsync(dropIndex, draggedThoughtId, topoRootId, zoneThoughts, graphLinks);
            }
            else
            {
                await ReorderLinkAsync(dropIndex, draggedThoughtId, topoRootId, zoneThoughts, graphLinks);
            }
            return true;
        }

        public async Task SetAttachmentIndexAsync(int newIndex, Guid attachmentGuid)
        {
            using var scope = BeginOperation(nameof(SetAttachmentIndexAsync));
            // Delegates to the list overload with a one-item list.
            Attachment attachment = await GetAttachmentAsync(attachmentGuid);
            var attachments = new List<Attachment> { attachment };
            await SetAttachmentIndexAsync(newIndex, attachments);
        }
    }
}
