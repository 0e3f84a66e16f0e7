/*
 * Writes a pasted clipboard bundle into the current brain inside one transaction and records
 * undo/redo steps for every change. It runs in fixed stages: pasted thoughts first, then links,
 * then link types, then links from the paste target to each thought group, and last the
 * attachments. Each stage applies the per-item conflict choice from the PasteConflictResponse
 * (overwrite, copy under a new Guid, skip, or plain insert). The later stages depend on id maps
 * built by the earlier ones. Links and attachments are retargeted to the new ids of copied
 * thoughts, so the order of the stages cannot change.
 */
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Request;
using WelreLio.Core.Response;
using WelreLio.Core.Undo;
using WelreLio.Sys;
using static WelreLio.Core.Model.Link;
using static WelreLio.Core.Model.Thought;
using static WelreLio.Core.Request.ThoughtUpdateRequest;
using IdResponse = WelreLio.Core.Response.IdResponse;
using Path = System.IO.Path;

namespace WelreLio.Core
{
    public partial class BrainLogic
    {
        /// <summary>
        /// Returns an error response as soon as a link creation or attachment step reports errors.
        /// Changes already written through tx stay in the transaction. Otherwise it returns
        /// success. Thoughts are finished before links because links look up their endpoints in the
        /// id maps built by the thought loop.
        /// </summary>
        public async Task<BasicResponse> FinalizeThoughtPasteOperationAsync(
            ThoughtClipboardBundle bundle, Guid targetThoughtId, bool pasteFromTextOutline, bool wasDuplicated,
            BrainTransaction tx, PasteConflictResponse pasteConflictResponse)
        {
            // Registers the paste target with the transaction's evictor even when nothing else
            // gets added, so the target is always refreshed.
            tx.Evictor.WithThoughts(targetThoughtId);

            // The target thought itself is never re-inserted. If the bundle holds only the target,
            // the method returns before any undo/redo action is started.
            var addedOrphan = bundle.AllThoughts.Where(x => x.Id.Equals(targetThoughtId) == false).ToList();
            if (addedOrphan.Count == 0)
                return BasicResponse.CreateSuccess();

            // Only pasted thoughts that have a conflict entry are loaded here, through a separate
            // connection. This happens before any write, so the overwrite branch gets the stored
            // version to use as its undo state.
            List<Thought> addedThoughts;
            await using (var engine = brainDataConnectionManager.GetConnection(tx.AccessContext, "FinalizeThoughtPasteOperationAsync"))
            {
                addedThoughts = await engine.GetThoughtsAsync(
                    addedOrphan.Where(t => pasteConflictResponse.ThoughtConflictResolutions.ContainsKey(t.Id)).Select(t => t.Id).ToHashSet(), true, false);
            }

            // Maps each pasted thought id resolved as CreateCopy to its freshly generated id. For
            // example, pasted thought X saved as Y lets links and attachments that point at X be
            // rewritten to Y.
            var addedIds = new Dictionary<Guid, Guid>();
            // Maps the old id of a link to a new id when one of its endpoints was remapped, so
            // attachments of that link follow it.
            var modifiedLinkIds = new Dictionary<Guid, Guid>();
            // Final ids of every thought that was overwritten or inserted. Links and attachments
            // are only written when their source is in this list or the link list.
            var addedThoughtIds = new List<Guid>();
            // Ids of links that were inserted or overwritten. Despite the name, it selects which
            // links receive pasted attachments and which have their old attachments cleared at the
            // end.
            var modifiedLinkIdsToDelete = new List<Guid>();

            // The undo entry's label depends on whether the paste came from a duplicate command.
            tx.InitUndoRedo(wasDuplicated ? "Undo.DuplicateThought" : "Undo.PasteThoughts");

            foreach (Thought pastedThought in addedOrphan)
            {
                // A thought with no entry in the resolution map counts as NoConflict.
                PasteConflictResolution resolution = PasteConflictResolution.NoConflict;

                if (pasteConflictResponse.ThoughtConflictResolutions.ContainsKey(pastedThought.Id))
                {
                    resolution = pasteConflictResponse.ThoughtConflictResolutions[pastedThought.Id];
                }

                pastedThought.BrainId = tx.BrainId;

                // Overwrite keeps the pasted id and updates the stored row in place. The undo
                // command is taken from the pre-loaded original before the update, and the redo
                // command from the pasted version after it.
                if (resolution == PasteConflictResolution.Overwrite)
                {
                    tx.Evictor.WithThoughts(pastedThought.Id);

                    // capture the original thought without modifications
                    pastedThought.ModificationDateTime = DateTime.UtcNow;
                    pastedThought.SyncReceivedId = null;
                    pastedThought.SyncSentId = null;
                    // Single throws if the original was not loaded at the top, so every Overwrite
                    // entry must refer to a thought that exists.
                    var originalThought = addedThoughts.Single(t => t.Id == pastedThought.Id);

                    tx.UndoRedoAction.AddUndoCommand(originalThought, UndoRedoCommandType.Update);
                    tx.Conn.UpdateSyncable(pastedThought, raiseEvents: false);
                    await this.LogModificationAsync(tx, pastedThought, ModificationLog.ModificationType.ModifiedByPaste,
                        originalThought.Name, pastedThought.Name);
                    tx.UndoRedoAction.AddRedoCommand(pastedThought, UndoRedoCommandType.Update);
                    // The eviction request goes into the undo/redo result, so caches drop this
                    // thought when the action is replayed.
                    tx.UndoRedoAction.Result.AddThoughtUpdateRequest(Request.ThoughtUpdateRequest.ForEviction(pastedThought.Id));

                    addedThoughtIds.Add(pastedThought.Id);
                }
                else
                {
                    // Every resolution other than Overwrite inserts a new row. Only CreateCopy
                    // changes the id first.
                    if (resolution == PasteConflictResolution.CreateCopy)
                    {
                        var newId = Guid.NewGuid();
                        addedIds.Add(pastedThought.Id, newId);
                        pastedThought.Id = newId;
                    }

                    pastedThought.CreationDateTime = DateTime.UtcNow;
                    pastedThought.ModificationDateTime = DateTime.UtcNow;
                    pastedThought.SyncReceivedId = null;
                    pastedThought.SyncSentId = null;
                    // For an insert, undo means delete and redo means insert again. The
                    // delete-style eviction request lets caches forget the thought on undo.
                    tx.UndoRedoAction.AddUndoCommand(pastedThought, UndoRedoCommandType.Delete);
                    tx.UndoRedoAction.AddRedoCommand(pastedThought, UndoRedoCommandType.Insert);
                    tx.UndoRedoAction.Result.AddThoughtUpdateRequest(Request.ThoughtUpdateRequest.ForEvictionWithDelete(pastedThought.Id));

                    await tx.Conn.InsertAsync(pastedThought);

                    tx.Evictor.WithThoughts(pastedThought.Id);
                    await this.LogModificationAsync(tx, pastedThought, ModificationLog.ModificationType.CreatedByPaste,
                        null, pastedThought.Name);

                    // delete any tombstone that may exist for this attachment
                    var tombstone = await tx.Conn.GetAsync<Tombstone>(pastedThought.Id);
                    if (tombstone != null)
                    {
                        tx.Conn.Delete(tombstone);
                        tx.UndoRedoAction.AddUndoCommand(tombstone, UndoRedoCommandType.Insert);
                        tx.UndoRedoAction.AddRedoCommand(tombstone, UndoRedoCommandType.Delete);
                    }

                    addedThoughtIds.Add(pastedThought.Id);
                }

                // Pasting a type or a tag invalidates the cached type or tag lists.
                if (pastedThought.Kind == ThoughtKind.Type)
                    tx.Evictor.WithTypesRefresh();

                if (pastedThought.Kind == ThoughtKind.Tag)
                    tx.Evictor.WithTagsRefresh();
            }

            // Collects both endpoints of every bundle link, using the ids as they are in the
            // bundle before any remapping.
            var pastedThoughtIds = new HashSet<Guid>();
            foreach (var pastedLink in bundle.Links)
            {
                pastedThoughtIds.Add(pastedLink.ThoughtIdA);
                pastedThoughtIds.Add(pastedLink.ThoughtIdB);
            }

            // Keeps only the endpoint ids that resolve to a thought through the transaction
            // connection. These count as valid partners for a link whose other end was added.
            var allPastedThoughts = await tx.Conn.GetThoughtsAsync(pastedThoughtIds, true, false);
            var allPastedThoughtIds = allPastedThoughts.Select(t => t.Id).ToList();

            // insert the new links from pasted data
            List<Link> existingLinks;
            await using (var engine = brainDataConnectionManager.GetConnection(tx.AccessContext, "FinalizeThoughtPasteOperationAsync"))
            {
                // The stored versions of the pasted links are loaded before any link is written.
                // The overwrite branch uses them as the undo state.
                existingLinks = await engine.GetManyAsync<Link>(bundle.Links.Select(l => l.Id).ToHashSet());
            }

            // Collects links and link types inserted by this paste. The group stage searches it
            // when the connection finds no link between the target and a group.
            var addModifiedLinks = new List<Link>();
            foreach (var pastedLink in bundle.Links)
            {
                PasteConflictResolution resolution = PasteConflictResolution.NoConflict;

                if (pasteConflictResponse.LinkConflictResolutions.ContainsKey(pastedLink.Id))
                {
                    resolution = pasteConflictResponse.LinkConflictResolutions[pastedLink.Id];
                }

                // Skip drops the link. Self-links are never written.
                if (resolution == PasteConflictResolution.Skip)
                    continue;

                if (pastedLink.ThoughtIdA == pastedLink.ThoughtIdB)
                    continue;

                // cleanup link from root to thought that was already linked to another root or thought
                if (pastedLink.ThoughtIdA == targetThoughtId && pastedLink.Relation == LinkRelation.Child)
                {
                    var rootChildLink =
                        bundle.Links.FirstOrDefault(l => l.ThoughtIdB == pastedLink.ThoughtIdA && l.Id != pastedLink.Id);
                    var existingRootChildLink =
                        bundle.Links.FirstOrDefault(l => l.ThoughtIdB == pastedLink.ThoughtIdB && l.Id != pastedLink.Id);
                    if (rootChildLink != null || existingRootChildLink != null)
                        continue;
                }

                // link to a new thought that was created
                pastedLink.BrainId = tx.BrainId;

                bool conflictingLink = false;
                // Endpoints of copied thoughts are rewritten to their new ids. conflictingLink
                // marks that the link now differs from its stored counterpart.
                if (addedIds.ContainsKey(pastedLink.ThoughtIdA))
                {
                    pastedLink.ThoughtIdA = addedIds[pastedLink.ThoughtIdA];
                    conflictingLink = true;
                }
                
                if (addedIds.ContainsKey(pastedLink.ThoughtIdB))
                {
                    pastedLink.ThoughtIdB = addedIds[pastedLink.ThoughtIdB];
                    conflictingLink = true;
                }

                // link added to an existing link
                // add link id replacement so it's updated when modification is applied
                if ((addedThoughtIds.Contains(pastedLink.ThoughtIdA) && addedThoughtIds.Contains(pastedLink.ThoughtIdB)) 
                    || (addedThoughtIds.Contains(pastedLink.ThoughtIdA) && allPastedThoughtIds.Contains(pastedLink.ThoughtIdB))
                    || (addedThoughtIds.Contains(pastedLink.ThoughtIdB) && allPastedThoughtIds.Contains(pastedLink.ThoughtIdA)))
                {
                    var originalLinkId = pastedLink.Id;

                    // A link with a remapped endpoint also gets a fresh id, so it cannot overwrite
                    // the stored link that joins the original thoughts.
                    if (conflictingLink)
                    {
                        var newId = Guid.NewGuid();
                        modifiedLinkIds.Add(pastedLink.Id, newId);
                        pastedLink.Id = newId;
                    }

                    // Overwriting an unchanged link updates the stored row and skips the insert
                    // below. Single needs the link to have been loaded into existingLinks.
                    if (resolution == PasteConflictResolution.Overwrite && !conflictingLink)
                    {
                        var previousLink = existingLinks.Single(l => l.Id == originalLinkId);
                        tx.UndoRedoAction.AddUndoCommand(previousLink, UndoRedoCommandType.Update);
                        tx.Conn.UpdateSyncable(pastedLink, raiseEvents: false);
                        await this.LogModificationAsync(tx, pastedLink, ModificationLog.ModificationType.ModifiedByPaste,
                            previousLink.Name, pastedLink.Name);
                        tx.UndoRedoAction.AddRedoCommand(pastedLink, UndoRedoCommandType.Update);
                        modifiedLinkIdsToDelete.Add(pastedLink.Id);
                        continue;
                    }

                    // Resolutions of the endpoint thoughts are looked up by their current ids. A
                    // remapped endpoint carries a new Guid that is not a key, so it stays
                    // NoConflict.
                    PasteConflictResolution thoughtAResolution = PasteConflictResolution.NoConflict;
                    PasteConflictResolution thoughtBResolution = PasteConflictResolution.NoConflict;
                    if (pasteConflictResponse.ThoughtConflictResolutions.Count > 0)
                    {
                        if (pasteConflictResponse.ThoughtConflictResolutions.ContainsKey(pastedLink.ThoughtIdA))
                        {
                            thoughtAResolution = pasteConflictResponse.ThoughtConflictResolutions[pastedLink.ThoughtIdA];
                        }

                        if (pasteConflictResponse.ThoughtConflictResolutions.ContainsKey(pastedLink.ThoughtIdB))
                        {
                            thoughtBResolution = pasteConflictResponse.ThoughtConflictResolutions[pastedLink.ThoughtIdB];
                        }
                    }

                    // When the link or one of its endpoints is overwritten, the old link is
                    // deleted before the new one is inserted. With a remapped endpoint, the link
                    // at the original link id is deleted. Otherwise any stored link from A to B is
                    // deleted.
                    if (resolution == PasteConflictResolution.Overwrite
                        || thoughtAResolution == PasteConflictResolution.Overwrite
                        || thoughtBResolution == PasteConflictResolution.Overwrite)
                    {
                        if (conflictingLink)
                        {
                            await this.DeleteLinksAsync(tx, new List<Guid> { originalLinkId });
                        }
                        else
                        {
                            Link? existingLink = await tx.Conn.GetLinkBetweenThoughtsAsync(pastedLink.ThoughtIdA, pastedLink.ThoughtIdB);
                            if (existingLink != null)
                                await this.DeleteLinksAsync(tx, new List<Guid>{existingLink.Id});
                        }

                        // For an instance or type relation, the B thought's TypeId is set to A.
                        // The in-memory pasted object is used when B was part of the paste,
                        // otherwise the stored thought is loaded.
                        if (pastedLink.Meaning == LinkMeaning.InstanceOf || pastedLink.Meaning == LinkMeaning.TypeOf)
                        {
                            // given it's an instance, thought A is the type
                            var existingTypeThought = addedOrphan.FirstOrDefault(t => t.Id == pastedLink.ThoughtIdB);
                            if (existingTypeThought == null)
                            {
                                existingTypeThought = await tx.Conn.GetAsync<Thought>(pastedLink.ThoughtIdB); // hasn't been added?
                            }

                            existingTypeThought!.TypeId = pastedLink.ThoughtIdA;
                        }
                    }

                    // add link to two added thoughts
                    var linkThought = await tx.Conn.GetAsync<Thought>(pastedLink.ThoughtIdA); // hasn't been added?
                    if (linkThought == null)
                    {
                        linkThought = tx.Conn.GetAdded<Thought>(pastedLink.ThoughtIdA);
                    }

                    if (pasteFromTextOutline && pastedLink.Relation == LinkRelation.Child &&
                        linkThought.Kind == ThoughtKind.Type)
                    {
                        // outline items after types are probably contained inside notes unless they are indented.
                        // When pasting, we don't support indenting so set them to jump (otherwise they are duplicated)
                        pastedLink.Relation = LinkRelation.Jump;
                    }

                    // Inserted links get fresh timestamps and no sync ids, the same as inserted
                    // thoughts, so they count as new local records.
                    pastedLink.CreationDateTime = DateTime.UtcNow;
                    pastedLink.ModificationDateTime = DateTime.UtcNow;
                    pastedLink.SyncReceivedId = null;
                    pastedLink.SyncSentId = null;
                    tx.UndoRedoAction.AddUndoCommand(pastedLink, UndoRedoCommandType.Delete);
                    tx.UndoRedoAction.AddRedoCommand(pastedLink, UndoRedoCommandType.Insert);
                    await tx.Conn.InsertAsync(pastedLink);
                    tx.Evictor.WithLinks(pastedLink.Id);

                    await this.LogModificationAsync(tx, pastedLink, ModificationLog.ModificationType.CreatedByPaste,
                        null, pastedLink.Name);

                    // delete any tombstone that may exist for this attachment
                    var tombstone = await tx.Conn.GetAsync<Tombstone>(pastedLink.Id);
                    if (tombstone != null)
                    {
                        tx.Conn.Delete(tombstone);
                        tx.UndoRedoAction.AddUndoCommand(tombstone, UndoRedoCommandType.Insert);
                        tx.UndoRedoAction.AddRedoCommand(tombstone, UndoRedoCommandType.Delete);
                    }

                    addModifiedLinks.Add(pastedLink);
                    modifiedLinkIdsToDelete.Add(pastedLink.Id);
                }
            }

            // should have already autogenerated the links between a thought and a type
            List<Link> pastedLinkTypesToUpdate;
            // Stored versions of the pasted link types are loaded before the loop, to serve as
            // undo state for overwrites.
            await using (var engine1 = brainDataConnectionManager.GetConnection(tx.AccessContext, "FinalizeThoughtPasteOperationAsync"))
            {
                pastedLinkTypesToUpdate = await engine1.GetManyAsync<Link>(bundle.LinkTypes.Select(l => l.Id).ToHashSet());
            }

            // Link types follow the same resolution rules as thoughts: Skip ignores the row,
            // Overwrite updates it with the stored copy as undo state, and anything else inserts
            // it. Every link type that is not skipped triggers a refresh of the type cache.
            foreach (var linkTypeToUpdate in bundle.LinkTypes)
            {
                PasteConflictResolution resolution = PasteConflictResolution.NoConflict;

                if (pasteConflictResponse.LinkConflictResolutions.ContainsKey(linkTypeToUpdate.Id))
                {
                    resolution = pasteConflictResponse.LinkConflictResolutions[linkTypeToUpdate.Id];
                }

                if (resolution == PasteConflictResolution.Skip)
                    continue;

                linkTypeToUpdate.BrainId = tx.BrainId;

                if (resolution == PasteConflictResolution.Overwrite)
                {
                    // capture the original link type without modifications
                    var originalLinkId = linkTypeToUpdate.Id;
                    // Single throws unless an overwritten link type already exists in storage.
                    var originalLinkType = pastedLinkTypesToUpdate.Single(l => l.Id == originalLinkId);

                    tx.UndoRedoAction.AddUndoCommand(originalLinkType, UndoRedoCommandType.Update);
                    tx.UndoRedoAction.AddRedoCommand(linkTypeToUpdate, UndoRedoCommandType.Update);
                    tx.Conn.UpdateSyncable(linkTypeToUpdate, raiseEvents: false);
                    await this.LogModificationAsync(tx, linkTypeToUpdate, ModificationLog.ModificationType.ModifiedByPaste,
                        originalLinkType.Name, linkTypeToUpdate.Name);
                }
                else
                {
                    linkTypeToUpdate.CreationDateTime = DateTime.UtcNow;
                    linkTypeToUpdate.ModificationDateTime = DateTime.UtcNow;
                    linkTypeToUpdate.SyncReceivedId = null;
                    linkTypeToUpdate.SyncSentId = null;
                    tx.UndoRedoAction.AddUndoCommand(linkTypeToUpdate, UndoRedoCommandType.Delete);
                    tx.UndoRedoAction.AddRedoCommand(linkTypeToUpdate, UndoRedoCommandType.Insert);
                    await tx.Conn.InsertAsync(linkTypeToUpdate);

                    await this.LogModificationAsync(tx, linkTypeToUpdate, ModificationLog.ModificationType.CreatedByPaste,
                        null, linkTypeToUpdate.Name);

                    // delete any tombstone that may exist for this attachment
                    var tombstone = await tx.Conn.GetAsync<Tombstone>(linkTypeToUpdate.Id);
                    if (tombstone != null)
                    {
                        tx.Conn.Delete(tombstone);
                        tx.UndoRedoAction.AddUndoCommand(tombstone, UndoRedoCommandType.Insert);
                        tx.UndoRedoAction.AddRedoCommand(tombstone, UndoRedoCommandType.Delete);
                    }
                    // Only inserted link types join addModifiedLinks. Overwritten ones do not.
                    addModifiedLinks.Add(linkTypeToUpdate);
                }

                tx.Evictor.WithTypesRefresh();
            }

            // For each thought group in the bundle, the first thought that was added decides
            // whether the group is attached to the target. Groups whose first added thought is not
            // Normal, or is the target itself, are left alone.
            foreach (var addedThoughts2 in bundle.ThoughtGroups)
            {
                var firstAddedThought = addedThoughts2.FirstOrDefault(t => addedThoughtIds.Contains(t.Id));
                if (firstAddedThought != null && firstAddedThought.Kind == ThoughtKind.Normal)
                {
                    if (firstAddedThought.Id.Equals(targetThoughtId))
                        continue;

                    // A link in either direction counts. The check looks at the connection first,
                    // then at the links inserted above.
                    var link = await tx.Conn.GetLinkBetweenThoughtsAsync(targetThoughtId, firstAddedThought.Id);
                    if (link == null)
                    {
                        link = await tx.Conn.GetLinkBetweenThoughtsAsync(firstAddedThought.Id, targetThoughtId);
                    }

                    if (link == null)
                    {
                        link= addModifiedLinks.SingleOrDefault(l =>
                                                        (firstAddedThought.Id == l.ThoughtIdA && targetThoughtId == l.ThoughtIdB) ||
                                                        (firstAddedThought.Id == l.ThoughtIdB && targetThoughtId == l.ThoughtIdA));
                    }

                    // With no link found, the group is joined to the target. It uses a Jump link
                    // when the target is a type and a Child link otherwise. An error stops the
                    // whole paste.
                    if (link == null)
                    {
                        var thought = await tx.Conn.GetAsync<Thought>(targetThoughtId);
                        if (thought == null)
                        {
                            thought = tx.Conn.GetAdded<Thought>(targetThoughtId);
                        }

                        var relation = thought.Kind == ThoughtKind.Type ? LinkRelation.Jump : LinkRelation.Child;
                        var createResult = await this.ThoughtManager_CreateLinkAsync(tx, thought, new List<Thought>
                        {
                            firstAddedThought
                        }, relation);

                        if (createResult.HasErrors())
                            return BasicResponse.CreateError(createResult.Errors);
                    }
                }
            }

            // copy attachments
            var linksWithAttachments = new List<Tuple<Attachment, Attachment>>();
            foreach (var pastedAttachment in bundle.Attachments)
            {
                // A JSON round trip gives a deep copy, so the id rewrites below do not change the
                // copy.
                var originalAttachment = JsonConvert.DeserializeObject<Attachment>(JsonConvert.SerializeObject(pastedAttachment));

                // Attachments from another brain are moved to the current brain. Except for an
                // outline paste, Id and SourceId are rebuilt as name-based Guids from the target
                // brain id and the old id, so the same source id always gives the same new id in a
                // given brain.
                if (pastedAttachment.BrainId != tx.BrainId)
                {
                    pastedAttachment.BrainId = tx.BrainId;

                    // generating ids that are identical post pasting for built-in attachments
                    if (pasteFromTextOutline == false)
                    {
                        pastedAttachment.Id = GuidUtility.Create(tx.BrainId, pastedAttachment.Id.ToString());
                        pastedAttachment.SourceId = GuidUtility.Create(tx.BrainId, pastedAttachment.SourceId.ToString());
                    }
                }

                // An attachment of a copied thought or a remapped link gets a new id and the new
                // source id. For example, an attachment on X where X was copied to Y ends up with
                // SourceId Y.
                if (addedIds.ContainsKey(pastedAttachment.SourceId))
                {
                    pastedAttachment.Id = Guid.NewGuid();
                    pastedAttachment.SourceId = addedIds[pastedAttachment.SourceId];
                }

                if (modifiedLinkIds.ContainsKey(pastedAttachment.SourceId))
                {
                    pastedAttachment.Id = Guid.NewGuid();
                    pastedAttachment.SourceId = modifiedLinkIds[pastedAttachment.SourceId];
                }

                // Note assets and markdown images are stored under their own id plus the old
                // extension. For example, Location "a.png" with Id G becomes "G.png" for both
                // Location and Name.
                bool isNote = pastedAttachment.Type == AttachmentType.NotesAsset || pastedAttachment.Type == AttachmentType.MarkdownImage;
                if (isNote)
                {
                    var ext = Path.GetExtension(pastedAttachment.Location);
                    pastedAttachment.Location = pastedAttachment.Id + ext;
                    pastedAttachment.Name = pastedAttachment.Id + ext;
                }

                // Attachments whose source was not written by this paste are dropped.
                if (addedThoughtIds.Contains(pastedAttachment.SourceId) || modifiedLinkIdsToDelete.Contains(pastedAttachment.SourceId))
                {
                    pastedAttachment.CreationDateTime = DateTime.UtcNow;
                    pastedAttachment.ModificationDateTime = DateTime.UtcNow;
                    pastedAttachment.SyncReceivedId = null;
                    pastedAttachment.SyncSentId = null;
                    linksWithAttachments.Add(new Tuple<Attachment, Attachment>(pastedAttachment, originalAttachment));
                }
            }

            // Finds attachments that already exist under the final ids, so they can be updated in
            // place and not duplicated.
            var existingAttachments = await tx.Conn.GetManyAsync<Attachment>(linksWithAttachments.Select(a => a.Item1.Id).ToHashSet());
            var groups = linksWithAttachments.GroupBy(t => t.Item1.SourceId).ToList();

            // Each group holds every pasted attachment of one source thought or link.
            foreach (var g in groups)
            {
                // Stored attachments of the source that are missing from the pasted set are
                // removed first, so the source ends with exactly the pasted attachments.
                var originalIds = (await tx.Conn.GetAllAttachmentsAsync(g.Key)).Select(a => a.Id).ToList();
                foreach (var aId in originalIds)
                {
                    if (g.Count(g => g.Item1.Id == aId) == 0)
                    {
                        var result = await this.RemoveAttachmentAsync(tx, aId, true);
                        if (result.HasErrors())
                            return BasicResponse.CreateError(result.Errors);
                    }
                }


                foreach (var linkInfo in g)
                {
                    var pastedAttachment = linkInfo.Item1;
                    var existingAttachment = existingAttachments.SingleOrDefault(a => a.Id == pastedAttachment.Id);
                    // These types are backed by a file. The blob is read from the source brain
                    // with the untouched copy, and a failed read aborts the paste.
                    if (pastedAttachment.Type == AttachmentType.InternalFile 
                        || pastedAttachment.Type == AttachmentType.NotesV9
                        || pastedAttachment.Type == AttachmentType.Icon
                        || pastedAttachment.Type == AttachmentType.SubFile
                        || pastedAttachment.Type == AttachmentType.NotesAsset
                        || pastedAttachment.Type == AttachmentType.MarkdownImage
                        || pastedAttachment.Type == AttachmentType.DynamicWallpaperImage)
                    {
                        var existingLinkAttachment = linkInfo.Item2;
                        await using var attachmentFile = await this.blobStore.ReadAttachmentAsync(bundle.SourceAccessContext, existingLinkAttachment);
                        if (attachmentFile.HasErrors())
                            return BasicResponse.CreateError(attachmentFile.Errors);

                        // When the source blob is missing, nothing is written for this attachment.
                        if (attachmentFile.BlobExists)
                        {
                            System.IO.Stream stream;
                            // Notes and markdown files are rewritten so the Guids inside them
                            // match the ids of this group and the target brain. The original
                            // stream is disposed once the rewritten one exists.
                            if (pastedAttachment.IsNote ||
                                (pastedAttachment.Type == AttachmentType.InternalFile &&
                                 pastedAttachment.Location.EndsWith(".md", StringComparison.InvariantCultureIgnoreCase)))
                            {
                                stream = this.UpdateGuidsInsideOfNotes(attachmentFile.Stream, g, bundle.SourceAccessContext.BrainId, tx.BrainId,
                                    pastedAttachment.NoteType);
                                await attachmentFile.Stream.DisposeAsync();
                            }
                            else
                            {
                                stream = attachmentFile.Stream;
                            }

                            // An existing attachment of the same type gets its file replaced and,
                            // where the names differ, is renamed. A type change or a missing row
                            // leads to removal and a fresh attach.
                            if (existingAttachment != null && existingAttachment.Type == pastedAttachment.Type)
                            {
                                var result = await this.ChangeAttachmentFileAsync(tx, existingAttachment, stream);
                                if (result.HasErrors())
                                    return result;

                                // A null name is left untouched.
                                if (existingAttachment.Name != null &&
                                    existingAttachment.Name.Equals(pastedAttachment.Name) == false) // external attachments don't have a name
                                {
                                    await this.SetAttachmentNameAsync(tx, existingAttachment.Id, pastedAttachment.Name, raiseEvents: false);
                                }
                            }
                            else
                            {
                                if (existingAttachment != null)
                                {
                                    await this.RemoveAttachmentAsync(tx, existingAttachment.Id, true);
                                }
                                await this.AttachInternalFileAsync(tx, pastedAttachment, raiseEvents: true, stream, false, "");

                                // delete any tombstone that may exist for this attachment
                                var tombstone = await tx.Conn.GetAsync<Tombstone>(pastedAttachment.Id);
                                if (tombstone != null)
                                {
                                    tx.Conn.Delete(tombstone);
                                    tx.UndoRedoAction.AddUndoCommand(tombstone, UndoRedoCommandType.Insert);
                                    tx.UndoRedoAction.AddRedoCommand(tombstone, UndoRedoCommandType.Delete);
                                }

                                tx.UndoRedoAction.UndoCommands.Reverse();
                            }
                            // Disposes whichever stream was used: the rewritten one or the
                            // original.
                            await stream.DisposeAsync();
                        }
                    }
                    else
                    {
                        // Directory and external attachments are always removed and added again,
                        // never updated in place.
                        if (existingAttachment != null)
                        {
                            await this.RemoveAttachmentAsync(tx, existingAttachment.Id, true);
                        }

                        if (pastedAttachment.Type == AttachmentType.InternalDirectory || pastedAttachment.Type == AttachmentType.SubDirectory)
                        {
                            await this.AttachInternalFileAsync(tx, pastedAttachment, raiseEvents: true, null, true, "");
                        }
                        else if (pastedAttachment.Type == AttachmentType.ExternalFile 
                                 || pastedAttachment.Type == AttachmentType.ExternalDirectory
                                 || pastedAttachment.Type == AttachmentType.ExternalUrl)
                        {
                            // External files, directories and URLs are re-added with a
                            // favicon-only URL update. Any other type gets only the removal and
                            // tombstone handling.
                            await this.AddExternalAttachmentAsync(tx, pastedAttachment, UrlUpdateType.FaviconOnly);
                        }

                        // delete any tombstone that may exist for this attachment
                        var tombstone = await tx.Conn.GetAsync<Tombstone>(pastedAttachment.Id);
                        if (tombstone != null)
                        {
                            tx.Conn.Delete(tombstone);
                            tx.UndoRedoAction.AddUndoCommand(tombstone, UndoRedoCommandType.Insert);
                            tx.UndoRedoAction.AddRedoCommand(tombstone, UndoRedoCommandType.Delete);
                        }

                        tx.UndoRedoAction.UndoCommands.Reverse();
                    }
                }
            }

            // update normal thoughts and links without any modification from the paste
            foreach (var addedId in addedThoughtIds)
            {
                var grouping = groups.FirstOrDefault(g => g.Key == addedId);
                if (grouping == null)
                {
                    var originalIds = (await tx.Conn.GetAllAttachmentsAsync(addedId)).Select(a => a.Id).ToList();
                    var result = await this.RemoveAttachmentsAsync(tx, originalIds, true);
                    if (result.HasErrors())
                    {
                        return BasicResponse.CreateError(result.Errors);
                    }
                }
            }

            // The same clearing for links that were inserted or overwritten without any pasted
            // attachment.
            foreach (var modifiedId in modifiedLinkIdsToDelete)
            {
                var grouping = groups.FirstOrDefault(g => g.Key == modifiedId);
                if (grouping == null)
                {
                    var originalIds = (await tx.Conn.GetAllAttachmentsAsync(modifiedId)).Select(a => a.Id).ToList();
                    var result = await this.RemoveAttachmentsAsync(tx, originalIds, true);
                    if (result.HasErrors())
                    {
                        return BasicResponse.CreateError(result.Errors);
                    }
                }
            }
            // Reached only when no stage reported an error.
            return BasicResponse.CreateSuccess();
        }
    }
}
