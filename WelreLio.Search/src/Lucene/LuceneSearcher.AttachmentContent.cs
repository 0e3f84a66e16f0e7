/*
 * Part of LuceneSearcher that watches brains during indexing and turns attachments into plain text
 * for the index. The monitor loop shares _brainsBeingIndexed, _lastIndexProgressTime and
 * _stuckBrains with the rest of the searcher, stops brains whose recorded progress time is too
 * old, and records them as stuck. Attachment extraction runs a chain of guards covering null
 * inputs, indexing mode, attachment type and extractor support, and returns an empty string at the
 * first rejection. It then reads the bytes either from disk or from the blob store, checks their
 * size against the extractor's limit, and passes the stream to _textExtractor. Read and extraction
 * failures are logged and become an empty string rather than an exception.
 */
#region Using directives

using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using HtmlAgilityPack;
using Lucene.Net.Analysis;
using Lucene.Net.Codecs;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Flexible.Standard;
using Lucene.Net.Store;
using Lucene.Net.Util;
using WelreLio.Client;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;
using Directory = Lucene.Net.Store.Directory;
using Thought = WelreLio.Core.Model.Thought;

#endregion

namespace WelreLio.Search.Lucene;

public partial class LuceneSearcher : ISearcher, IAsyncDisposable
{
    /// <summary>
    /// The loop has no exit condition, so it ends only if an awaited call throws; each pass waits
    /// INDEX_CHECKPOINT_INTERVAL before the next.
    /// </summary>
    private async Task MonitorIndexingProgressAsync()
    {
        while (true)
        {
            foreach (var brainId in _brainsBeingIndexed)
            {
                // The first time a brain is seen, only the current time is stored as its baseline,
                // so it can be marked stuck no sooner than one full threshold later; TryAdd keeps
                // any value another thread stored first.
                if (!_lastIndexProgressTime.TryGetValue(brainId, out var lastProgressTime))
                {
                    _lastIndexProgressTime.TryAdd(brainId, DateTime.UtcNow);
                }
                else if (DateTime.UtcNow - lastProgressTime > TIME_BEFORE_MARKING_BRAINS_STUCK)
                {
                    logger.Debug(LogMessage.Create($"No index progress in {TIME_BEFORE_MARKING_BRAINS_STUCK} minutes. Marking brain {brainId} as stuck."));
                    // Indexing is stopped before welrelio is recorded as stuck, so if stopping
                    // throws, welrelio is not listed as stuck and the loop itself ends.
                    await StopIndexingBrainAsync(brainId);
                    _stuckBrains[brainId] = DateTime.UtcNow;
                }
            }

            // Stuck brains are logged after every pass, even when nothing changed during it.
            LogStuckBrains();
            await Task.Delay(INDEX_CHECKPOINT_INTERVAL);
        }
    }

    private async Task<string> GetAttachmentContentAsync(Attachment attachment, ICoreBlobStore blobStore, BrainContext brainContext, Action heartbeat)
    {
        // Missing inputs are not treated as errors; an empty string means there is no indexable
        // content.
        if (attachment == null || blobStore == null || brainContext?.Brain?.AccessContext == null)
        {
            return "";
        }

        // NotesOnly limits extraction to note attachments; None disables it entirely.
        if (_attachmentIndexing == AttachmentIndexing.None || (_attachmentIndexing == AttachmentIndexing.NotesOnly && !attachment.IsNote))
        {
            return "";
        }

        // Only internal files, external files, notes and hidden-attachments text get past this
        // check; every other type yields "".
        if (attachment.Type != AttachmentType.InternalFile && attachment.Type != AttachmentType.ExternalFile && !attachment.IsNote && attachment.Type != AttachmentType.HiddenAttachmentsText)
        {
            return "";
        }

        // Support is decided from Location alone, before any bytes are read, so unsupported
        // formats cost no I/O.
        if (!_textExtractor.CanExtractText(attachment.Location))
        {
            return "";
        }

        // External file attachments are read straight from disk when external content indexing is
        // on; every other type goes through the blob store.
        if (_indexExternalAttachmentContent && attachment.Type == AttachmentType.ExternalFile)
        {
            var path = attachment.Location;
            var fileInfo = new FileInfo(path);
            if (!fileInfo.Exists)
            {
                logger.Error(LogMessage.Create("Cannot find file " + path + " while attempting to index attachment content."));
                return "";
            }

            // The size comes from file metadata, so an oversized file is rejected before it is
            // ever opened.
            if (fileInfo.Length > _textExtractor.MaxFileSizeToExtractFrom)
            {
                logger.Error(LogMessage.Create($"Attachment {attachment.Name} is too large to read. Size: {fileInfo.Length} bytes."));
                return "";
            }

            try
            {
                // With FileShare.ReadWrite | FileShare.Delete, other processes can keep writing,
                // renaming or deleting the file while indexing reads it.
                await using var fileStream = global::System.IO.File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                return await _textExtractor.ExtractTextAsync(attachment.Location, fileStream, heartbeat, attachment.Id, attachment.ModificationDateTime);
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Failed to get attachment content for attachment \"{attachment.Name}\" in brain {brainContext.BrainId}. Path: {path}. \nException: {ex}"));
                return "";
            }
        }

        try
        {
            // The length is requested before the read so that oversized blobs are rejected without
            // opening a stream; this path logs the rejection at Warn level, while the disk path
            // logs it as an Error.
            var length = blobStore.GetAttachmentLength(brainContext.Brain.AccessContext, attachment).Item;
            if (length > _textExtractor.MaxFileSizeToExtractFrom)
            {
                logger.Warn(LogMessage.Create($"Attachment {attachment.Name} is too large to read. Size: {length} bytes."));
                return "";
            }

            var blobReadResponse = await blobStore.ReadAttachmentAsync(brainContext.Brain.AccessContext, attachment);
            await using var stream = blobReadResponse.Stream;
            // A null stream from the blob store gives empty content instead of an exception.
            var content = stream == null
                ? ""
                : await _textExtractor.ExtractTextAsync(attachment.Location, stream, heartbeat, attachment.Id, attachment.ModificationDateTime);
            return content;
        }
        catch (OutOfMemoryException ex)
        {
            logger.Error(LogMessage.Create($"OutOfMemoryException caught during attachment content extraction. \nException: {ex}"));
            // The flag keeps the out-of-memory condition in the searcher's state after this call,
            // while "" is still returned so the caller can go on.
            _isOutOfMemory = true;
            return "";
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to get attachment content for attachment \"{attachment.Name}\" in brain {brainContext.BrainId}. \nException: {ex}"));
            return "";
        }
    }
}
