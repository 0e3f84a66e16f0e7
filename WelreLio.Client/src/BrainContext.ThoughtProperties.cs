/*
 * Sets thought properties and attaches notes-related files for the current brain. Most methods
 * open a BeginOperation scope and forward to BrainLogicConnector with the brain's id. Renaming a
 * thought also clears derived thought caches and starts a background rewrite of markdown links in
 * other thoughts' notes, run once at once and again after a delay. The file also holds a recursive
 * name-matching search over thought graphs, and helpers that create or update hidden text
 * attachments, singly or in a batch with progress, and GUID-named notes assets or markdown images.
 */
using System.Text.RegularExpressions;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Client;

public abstract partial class BrainContext : IDisposable {
    // We need to get all thoughts related by name that aren't siblings to delve down in "product/3.0/spec/0 content"
    private async Task<HashSet<Thought>> GetThoughtsWithRelatedNameAsync(Guid thoughtId, string nameToFind, HashSet<Thought> alreadyCheckedThoughts = null, int gen = 1) {
        using var scope = this.BeginOperation(nameof(this.GetThoughtsWithRelatedNameAsync));
        // One set is shared by the whole recursion and grows as it goes, so each thought is tested
        // in at most one generation.
        if (alreadyCheckedThoughts == null) {
            alreadyCheckedThoughts = new HashSet<Thought>();
        }
        var thoughtGraph = await this.GetThoughtGraphAsync(thoughtId, false);
        var matchingThoughts = new HashSet<Thought>();
        // The search string is split on commas and trimmed, so "spec, 0 content" is matched as the
        // parts "spec" and "0 content"; empty parts such as the one after a trailing comma are
        // skipped below.
        foreach (var nameToFindPart in nameToFind.Split(',').Select(s => s.Trim()).ToList()) {
            if (nameToFindPart.Length > 0) {
                foreach (var thought in thoughtGraph.Data.AllThoughtsBesidesSiblings) {
                    // Thoughts checked in an earlier generation, or already matched by another
                    // part, are skipped so no thought is matched twice.
                    if (!alreadyCheckedThoughts.Contains(thought) && !matchingThoughts.Contains(thought)) {
                        // The thought the search starts from never counts as its own match.
                        if (thought.Id.Equals(thoughtId)) {
                            continue;
                        }

                        // Only Normal thoughts can match, and a match needs one comma-separated
                        // part of CleanedUpName to equal the search part exactly as a string.
                        if (thought.Kind == ThoughtKind.Normal) {
                            // Split cleaned up name on commas and remove whitespace then see if matches
                            if (thought.CleanedUpName.Split(',').Select(s => s.Trim()).ToList().Contains(nameToFindPart)) {
                                matchingThoughts.Add(thought);
                            }
                        }
                    }
                }
            }
        }
        
        // The whole graph is marked as checked only after matching, so this generation sees it
        // all. Recursive calls then skip these thoughts, and this is what stops the recursion:
        // each generation can only match thoughts not seen in any graph before.
        foreach (var thought in thoughtGraph.Data.AllThoughtsBesidesSiblings) {
            alreadyCheckedThoughts.Add(thought);
        }        
        
        var nextGenMatches = new HashSet<Thought>();

        foreach (var thought in matchingThoughts) {
            // Each match becomes the centre of a new search with the same name list and the shared
            // checked set.
            nextGenMatches.UnionWith(await this.GetThoughtsWithRelatedNameAsync(thought.Id, nameToFind, alreadyCheckedThoughts, gen + 1));
        }
        
        // The result holds this generation's matches plus every match found under them.
        matchingThoughts.UnionWith(nextGenMatches);
        
        return matchingThoughts;
    }
    

    
    public async Task<ThoughtResponse> SetThoughtNameAsync(string name, Guid thoughtId) {
        using var scope = this.BeginOperation(nameof(this.SetThoughtNameAsync));
        // The old name is read before the rename, because the link rewrite must find links that
        // still show it.
        var oldName = (await this.GetThoughtAsync(thoughtId, false)).Thought?.Name;
        var resp = await this.BrainLogicConnector.SetThoughtNameAsync(this.Brain.Id, thoughtId, name);
        if (resp.IsSuccess()) {
            // Caches built from thought data are cleared only when the server reports success.
            this.InvalidateDerivedThoughtCaches();
            // Links are rewritten only when the old name was known and the name really changed.
            if (oldName != null && oldName != name) {
                // Rename links to this thought in notes. Fire and forget.
                _ = this.RenameLinksInNotesAsync(thoughtId, oldName, name).EnableExceptionLogging("BrainContext.RenameLinksInNotesAsync");
            }
        }

        return resp;
    }

    public async Task RenameLinksInNotesAsync(Guid thoughtId, string oldName, string newName) {
        using var scope = this.BeginOperation(nameof(this.RenameLinksInNotesAsync));
        try {
            var shortGuid = thoughtId.ToShortGuid();
            var pattern = $@"\[{Regex.Escape(oldName)}\]\((brain:\/\/[^\)]*?{Regex.Escape(shortGuid)}[^\)]*)\)";
            var linkRegex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            var replacement = "[" + newName.Replace("$", "$$") + "]($1)";

            // 1st pass: rename existing links to use the new name
            await this.SearchAndRenameLinksAsync(thoughtId, linkRegex, replacement);

            // 2nd pass (10 seconds later, in case of long-running change without refresh): rename any new links to this thought
            _ = Task.Run(async () => {
                // This pass runs on the thread pool and nobody awaits it, so it has its own
                // try/catch and logs failures.
                try {
                    await Task.Delay(10000);
                    // Once the context is disposed or disposing, the delayed pass does nothing.
                    if (this.IsDisposedOrDisposing) {
                        return;
                    }

                    var refreshedThought = (await this.GetThoughtAsync(thoughtId, false)).Thought;
                    // When the thought is gone or its name no longer equals newName, the regex and
                    // replacement made for this rename no longer fit, so the pass stops.
                    if (refreshedThought == null || refreshedThought.Name != newName) {
                        // Name already changed again - skip this check
                        return;
                    }

                    // The same regex and replacement are used again, for links added to notes
                    // since the first pass.
                    await this.SearchAndRenameLinksAsync(thoughtId, linkRegex, replacement);
                } catch (Exception ex) {
                    logger.Warn(LogMessage.Create("Exception in RenameLinksInNotesAsync (delayed)\n{0}", ex));
                }
            });
        } catch (Exception ex) {
            // This catch covers building the regex and the first pass; since SetThoughtNameAsync
            // does not await this method, a failure only shows in the log.
            logger.Warn(LogMessage.Create("Exception in RenameLinksInNotesAsync\n{0}", ex));
        }
    }

    /// <summary>
    /// Finds notes that mention the thought's short id and rewrites matching links in each, saving
    /// a note only if its text changed.
    /// </summary>
    private async Task SearchAndRenameLinksAsync(Guid thoughtId, Regex linkRegex, string replacement) {
        using var scope = this.BeginOperation(nameof(this.SearchAndRenameLinksAsync));
        var shortGuid = thoughtId.ToShortGuid();

        // Search for all notes containing the short-ID-based link
        var searchResults = await this.AttachmentSearchAsync(shortGuid);

        // Filter to notes only (not attachments), excluding the renamed thought itself
        searchResults = searchResults
            .Where(s => s.SearchResultType == SearchResultType.Note && s.SourceId != thoughtId)
            .ToList();

        foreach (var result in searchResults) {
            // Only notes owned by thoughts are rewritten; results from other kinds of source are
            // passed over.
            if (result.Source?.SearchableEntityType != Core.Model.EntityType.Thought) {
                continue;
            }

            // A source thought that can no longer be loaded is skipped and not treated as an
            // error.
            var thought = (await this.GetThoughtAsync(result.SourceId, false)).Thought;
            if (thought == null) {
                continue;
            }

            // Item1 of the returned tuple is the markdown text of the thought's notes.
            var notes = (await this.GetMarkdownForNotesAsync(thought.Id, Core.Model.Attachment.EntityType.Thought)).Item1;
            if (string.IsNullOrEmpty(notes)) {
                continue;
            }

            var updatedNotes = linkRegex.Replace(notes, replacement);
            // Saving only when Replace changed something keeps untouched notes from being written.
            if (updatedNotes != notes) {
                await this.SaveNotesAsync(result.SourceId, Core.Model.Attachment.EntityType.Thought, updatedNotes, false, NoteType.MarkdownText, true);
            }
        }
    }

    public async Task<AttachmentsResponse> SetAttachmentThoughtNameAsync(string name, Guid attachmentId) {
        using var scope = this.BeginOperation(nameof(this.SetAttachmentThoughtNameAsync));
        return await this.BrainLogicConnector.SetAttachmentThoughtNameAsync(this.Brain.Id, attachmentId, name);
    }

    public async Task<ThoughtResponse> SetThoughtActivatedAsync(DateTime activated, Guid thoughtId) {
        using var scope = this.BeginOperation(nameof(this.SetThoughtActivatedAsync));
        return await this.BrainLogicConnector.SetThoughtActivatedAsync(this.Brain.Id, thoughtId, activated);
    }

    public async Task<ThoughtResponse> SetThoughtLabelAsync(string label, Guid thoughtId) {
        using var scope = this.BeginOperation(nameof(this.SetThoughtLabelAsync));
        return await this.BrainLogicConnector.SetThoughtLabelAsync(this.Brain.Id, thoughtId, label);
    }

    public async Task<ThoughtResponse> SetThoughtColorAsync(Guid thoughtId, WelreLio.Graphics.Color? color, bool isForeground) {
        using var scope = this.BeginOperation(nameof(this.SetThoughtColorAsync));
        return await this.BrainLogicConnector.SetThoughtColorAsync(this.Brain.Id, thoughtId, color, isForeground);
    }

    public async Task<BasicResponse> ClearInheritablePropertiesAsync(List<Guid> thoughtIdList) {
        using var scope = this.BeginOperation(nameof(this.ClearInheritablePropertiesAsync));
        return await this.BrainLogicConnector.ClearInheritablePropertiesAsync(this.Brain.Id, thoughtIdList);
    }

    /// <summary>
    /// Unlike its neighbours, this uses the brainId passed in, not this.Brain.Id.
    /// </summary>
    public async Task<BasicResponse> PasteThoughtColorsAsync(Guid brainId, List<Guid> thoughtIds, WelreLio.Graphics.Color? backgroundColor, WelreLio.Graphics.Color? foregroundColor) {
        using var scope = this.BeginOperation(nameof(this.PasteThoughtColorsAsync));
        return await this.BrainLogicConnector.PasteThoughtColorsAsync(brainId, thoughtIds, backgroundColor, foregroundColor);
    }

    /// <summary>
    /// For a nonzero acType, the home thought and any thought in the type or tag tree are taken out
    /// of the list first; with acType 0 every given id is sent.
    /// </summary>
    public async Task<BasicResponse> SetThoughtAcTypeAsync(List<Guid> thoughtIds, int acType) {
        if (acType != 0) {
            var thoughtTypeTree = await this.GetThoughtTypeTreeAsync();
            var thoughtTagTree = await this.GetThoughtTagTreeAsync();
            thoughtIds = thoughtIds.Where(id => !id.Equals(this.Brain.HomeThoughtId) && !thoughtTypeTree.ContainsItem(id) && !thoughtTagTree.ContainsItem(id)).ToList();
        }
        
        var resp = await this.BrainLogicConnector.SetThoughtAcTypeAsync(this.Brain.Id, thoughtIds, acType);

        if (resp.IsSuccess()) {
            // Caches are cleared only after success.
            this.InvalidateDerivedThoughtCaches();
        }

        // This check runs whether or not the update succeeded.
        await this.CheckIfActiveThoughtWillBeHiddenAsync();
        return resp;
    }

    public async Task<ThoughtResponse> SetThoughtKindAsync(ThoughtKind kind, Guid thoughtId) {
        using var scope = this.BeginOperation(nameof(this.SetThoughtKindAsync));
        return await this.BrainLogicConnector.SetThoughtKindAsync(this.Brain.Id, thoughtId, kind);
    }

    /// <summary>
    /// Wraps the path-based overload with the NotesAsset type fixed.
    /// </summary>
    private Task<AttachmentsResponse> AttachNotesAssetAsync(string filePath, Guid sourceId, Core.Model.Attachment.EntityType sourceType) {
        return this.AttachGuidBasedAttachmentAsync(filePath, sourceId, sourceType, AttachmentType.NotesAsset);
    }

    /// <summary>
    /// Wraps the path-based overload with the MarkdownImage type fixed.
    /// </summary>
    public Task<AttachmentsResponse> AttachMarkdownImageAsync(string filePath, Guid sourceId, Core.Model.Attachment.EntityType sourceType) {
        return this.AttachGuidBasedAttachmentAsync(filePath, sourceId, sourceType, AttachmentType.MarkdownImage);
    }

    public async Task<AttachmentsResponse> AttachOrUpdateHiddenAttachmentTextAsync(Core.Model.Attachment attachment, Guid sourceId, Core.Model.Attachment.EntityType sourceType, Stream stream, DateTime lastWriteTimeUtc) {
        using var scope = this.BeginOperation(nameof(this.AttachOrUpdateHiddenAttachmentTextAsync));
        // Check if the source has an existing hidden attachment linked to the given text attachment
        var attachmentToModify = await this.GetHiddenAttachmentsTextAttachmentAsync(sourceId, sourceType, attachment.Id);

        // An empty stream with no existing hidden attachment returns an error. An empty stream
        // with an existing one goes on to the update, so that attachment's content is replaced.
        if (stream.Length == 0 && attachmentToModify == null) {
            return AttachmentsResponse.CreateError("No attachment content to save.");
        }

        // The file name comes from the source attachment's id plus ".txt", which ties the hidden
        // text file to that attachment.
        var randomFilename = attachment.Id + ".txt";
        if (attachmentToModify != null) {
            // An existing hidden attachment is updated in place with the new stream and the source
            // attachment's creation, modification and file times.
            return await this.BrainLogicConnector.UpdateAttachmentAsync(this.Brain.Id, sourceId, sourceType, attachmentToModify, stream, attachment.CreationDateTime, attachment.ModificationDateTime, attachment.FileModificationDateTime, false);
        }

        var attachmentToInsert = new Core.Model.Attachment(this.BrainId, sourceId, sourceType, randomFilename, randomFilename, stream.Length, attachment.FileModificationDateTime, AttachmentType.HiddenAttachmentsText);

        return await this.BrainLogicConnector.CreateAttachmentAsync(this.Brain.Id, attachmentToInsert, false, AttachmentDisposition.InternalAndLeaveSource, stream);
    }

    /// <summary>
    /// Batch form of the method above: all lookups happen first, then one update call and one
    /// create call to the connector. updateProgress is reported from 0 to 50 over the lookups and
    /// from 50 to 100 over the writes.
    /// </summary>
    public async Task<AttachmentsResponse> AttachOrUpdateHiddenAttachmentTextAsync(List<(Core.Model.Attachment attachment, Guid sourceId, Core.Model.Attachment.EntityType sourceType, Stream stream, DateTime lastWriteTimeUtc)> items, Action<int> updateProgress) {
        using var scope = this.BeginOperation(nameof(this.AttachOrUpdateHiddenAttachmentTextAsync));
        // Check if the source has an existing hidden attachment linked to the given text attachment
        var hiddenTextAttachmentItemsToProcess = new List<(Guid sourceId, Core.Model.Attachment.EntityType sourceType, Core.Model.Attachment attachmentToUpdate, Stream stream, Core.Model.Attachment attachment)>();
        var totalItems = items.Count;
        var lookedUpItems = 0;
        foreach (var item in items) {
            var attachmentToUpdate = await this.GetHiddenAttachmentsTextAttachmentAsync(item.sourceId, item.sourceType, item.attachment.Id);
            lookedUpItems++;
            if (item.stream.Length == 0 && attachmentToUpdate == null) {
                // With 4 items, the first lookup reports (int)(1/4.0*50) = 12.
                updateProgress?.Invoke((int)((lookedUpItems / (double)totalItems) * 50));
                continue;
            }
            hiddenTextAttachmentItemsToProcess.Add((item.sourceId, item.sourceType, attachmentToUpdate, item.stream, item.attachment));
            updateProgress?.Invoke((int)((lookedUpItems / (double)totalItems) * 50));
        }

        // Items split by whether a hidden attachment already exists: those go to update, the rest
        // to create.
        var itemsToUpdate = hiddenTextAttachmentItemsToProcess.Where(i => i.attachmentToUpdate != null).ToList();
        var itemsToCreate = hiddenTextAttachmentItemsToProcess.Where(i => i.attachmentToUpdate == null).ToList();

        var totalWriteItems = itemsToUpdate.Count + itemsToCreate.Count;
        var writtenItems = 0;
        var processedAttachments = new List<Core.Model.Attachment>();

        if (itemsToUpdate.Count > 0) {
            var updateItems = new List<(Guid, Core.Model.Attachment.EntityType, Core.Model.Attachment, Stream, DateTime, DateTime, DateTime?)>();
            foreach (var item in itemsToUpdate) {
                updateItems.Add((item.sourceId, item.sourceType, item.attachmentToUpdate, item.stream, item.attachment.CreationDateTime, item.attachment.ModificationDateTime, item.attachment.FileModificationDateTime));
            }
            var updateResponse = await this.BrainLogicConnector.UpdateAttachmentsAsync(this.Brain.Id, updateItems, false, (pct) => {
                // The connector's percentage is turned into an item count. With 4 updates and 2
                // creates, pct 50 gives 2 written items and 50 + (int)(2/6.0*50) = 66.
                writtenItems = (int)((itemsToUpdate.Count * (pct / 100.0d)));
                updateProgress?.Invoke(50 + (int)((writtenItems / (double)totalWriteItems) * 50));
            });
            // On a failed update, the response is returned at once and none of the create items
            // are sent.
            if (!updateResponse.IsSuccess()) {
                return updateResponse;
            }
            // After success, the count is set to the full update count, since the callback may not
            // have reached 100.
            writtenItems = itemsToUpdate.Count;
            processedAttachments.AddRange(itemsToUpdate.Select(i => i.attachmentToUpdate));            
        }

        if (itemsToCreate.Count > 0) {
            var attachmentsToCreate = new List<(Core.Model.Attachment attachment, AttachmentDisposition attachmentDisposition, Stream fileStream, string linkedAttachmentsFilename)>();
            foreach (var item in itemsToCreate) {
                var randomFilename = item.attachment.Id + ".txt";
                var attachmentToInsert = new Core.Model.Attachment(this.BrainId, item.sourceId, item.sourceType, randomFilename, randomFilename, item.stream.Length, item.attachment.FileModificationDateTime, AttachmentType.HiddenAttachmentsText);
                // Each new hidden attachment is created with an empty linked-attachments file
                // name.
                attachmentsToCreate.Add((attachmentToInsert, AttachmentDisposition.InternalAndLeaveSource, item.stream, ""));
            }
            
            var createResponse = await this.BrainLogicConnector.CreateAttachmentsAsync(this.Brain.Id, attachmentsToCreate, false);
            if (!createResponse.IsSuccess()) {
                return createResponse;
            }
            writtenItems += itemsToCreate.Count;
            updateProgress?.Invoke(50 + (int)((writtenItems / (double)totalWriteItems) * 50));
            // The success response lists the existing attachments that were updated, then the new
            // ones that were created.
            processedAttachments.AddRange(attachmentsToCreate.Select(i => i.attachment));
        }
        
        return AttachmentsResponse.CreateSuccess(processedAttachments);
    }

    public async Task<AttachmentsResponse> AttachGuidBasedAttachmentAsync(Stream fileStream, DateTime lastWriteTimeUtc, string fileName, Guid sourceId, Core.Model.Attachment.EntityType sourceType, AttachmentType attachmentType) {
        using var scope = this.BeginOperation(nameof(this.AttachGuidBasedAttachmentAsync));
        // Only NotesAsset and MarkdownImage are accepted; any other type throws.
        if (attachmentType is not AttachmentType.NotesAsset and not AttachmentType.MarkdownImage) {
            throw new Exception($"Wrong attachment type {attachmentType}");
        }
        // The file name without its extension must parse as a GUID (Guid.Parse throws if not), and
        // that GUID becomes the attachment id.
        var fileNameId = Guid.Parse(Path.GetFileNameWithoutExtension(fileName));

        var attachmentToInsert = new Core.Model.Attachment(this.BrainId, sourceId, sourceType, fileName, fileName, fileStream.Length, lastWriteTimeUtc, attachmentType) { Id = fileNameId };
        return await this.BrainLogicConnector.CreateAttachmentAsync(this.Brain.Id, attachmentToInsert, false, AttachmentDisposition.InternalAndLeaveSource, fileStream);
    }

    private async Task<AttachmentsResponse> AttachGuidBasedAttachmentAsync(string filePath, Guid sourceId, Core.Model.Attachment.EntityType sourceType, AttachmentType attachmentType) {
        using var scope = this.BeginOperation(nameof(this.AttachGuidBasedAttachmentAsync));
        if (attachmentType is not AttachmentType.NotesAsset and not AttachmentType.MarkdownImage) {
            throw new Exception($"Wrong attachment type {attachmentType}");
        }

        var fileName = Path.GetFileName(filePath);
        // As in the stream overload, the file name without extension must be a GUID, and it
        // becomes the attachment id.
        var fileNameId = Guid.Parse(Path.GetFileNameWithoutExtension(filePath));
        var fileInfo = new FileInfo(filePath);
        var attachmentToInsert = new Core.Model.Attachment(this.BrainId, sourceId, sourceType, fileName, fileName, fileInfo.Length, fileInfo.LastWriteTimeUtc, attachmentType) { Id = fileNameId };

        // If filePath is not already in attachment directory, open stream
        var attachmentsDirectory = this.BrainFilePathResolver.ResolveAttachmentsDirectory(sourceId);
        // If the path already lies under the source's attachments directory, judged by a string
        // prefix test after normalizing separators, the file is not read and the connector gets a
        // null stream.
        if (Utils.NormalizeDirectorySeparators(filePath).StartsWith(Utils.NormalizeDirectorySeparators(attachmentsDirectory))) {
            return await this.BrainLogicConnector.CreateAttachmentAsync(this.Brain.Id, attachmentToInsert, false, AttachmentDisposition.InternalAndLeaveSource, null);
        }

        // Otherwise the file is opened here, and await using keeps it open until the create call
        // has finished.
        await using var fileStream = File.OpenRead(filePath);

        return await this.BrainLogicConnector.CreateAttachmentAsync(this.Brain.Id, attachmentToInsert, false, AttachmentDisposition.InternalAndLeaveSource, fileStream);
    }
}
