/*
 * Decides whether a thought's icon image may be shown as a hero image. The brain's HeroImages
 * setting must be true, the thought must report a qualifying icon, and the image must decode to at
 * least 500 by 100 pixels. The image bytes are fetched from the blob store along one of three
 * paths chosen by the request type. Each size verdict is cached per process, and
 * InvalidateForSource drops the cached verdicts for one brain and source.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using SkiaSharp;

namespace VulcanShared.Helpers;

public static class HeroImageHelper
{
    public const int MinHeroWidth = 500;
    public const int MinHeroHeight = 100;

    /// <summary>
    /// Shared by all callers and threads. Entries leave only through InvalidateForSource, or become
    /// unreachable when the key's path or modification time changes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> _dimensionCache = new();

    private static string GetCacheKey(ImageRequest request, Guid sourceId)
    {
        // A null ModificationDateTime leaves the last segment empty, so the key ends in a colon. A
        // newer modification time yields a new key, so an older verdict is never reused.
        return $"{request.BrainId}:{sourceId}:{request.Path}:{request.ModificationDateTime?.Ticks}";
    }

    public static void InvalidateForSource(Guid? brainId, Guid? sourceId)
    {
        if (sourceId == null)
        {
            return;
        }

        // A null brainId formats as an empty string, so the pattern then starts with a colon and
        // matches only keys written without a brain id.
        var brainIdStr = brainId.ToString();
        var sourceIdStr = sourceId.ToString();
        var pattern = $"{brainIdStr}:{sourceIdStr}:";

        // The keys are copied with ToList before any removal, so the loop never enumerates a
        // dictionary it is changing.
        var keysToRemove = _dimensionCache.Keys.Where(key => key.StartsWith(pattern, StringComparison.Ordinal)).ToList();

        foreach (var key in keysToRemove)
        {
            _dimensionCache.TryRemove(key, out _);
        }
    }

    public static async Task<bool> MeetsHeroDimensionsAsync(
        Thought thought,
        ExtendedBrainInfo brain,
        ICoreBlobStore coreBlobStore,
        BrainContext brainContext)
    {
        if (thought == null || brain == null || coreBlobStore == null)
        {
            return false;
        }

        var request = thought.IconImageRequest;
        if (request.IsEmpty)
        {
            return false;
        }

        // Without a SourceId the thought's own id names the attachment owner, in the key and in
        // every read below.
        var sourceId = request.SourceId != Guid.Empty ? request.SourceId : thought.Id;
        var cacheKey = GetCacheKey(request, sourceId);
        // The cache is checked before any I/O. The early false returns below are never cached, so
        // those cases are worked out again on every call.
        if (_dimensionCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        BlobReadResponse blobResponse;

        // Icon attachments are resolved through brainContext first. Note and flow images are read
        // directly by source id and path, with different attachment types.
        switch (request.RequestType)
        {
            case ImageRequestType.ThoughtIconAttachment:
                if (brainContext == null)
                {
                    return false;
                }

                var iconAttachment = await brainContext.GetThoughtIconAttachmentAsync(sourceId);
                if (iconAttachment == null)
                {
                    return false;
                }

                blobResponse = await coreBlobStore.ReadAttachmentAsync(brain.AccessContext, iconAttachment);
                break;

            case ImageRequestType.NoteAttachment:
                if (string.IsNullOrEmpty(request.Path))
                {
                    return false;
                }

                blobResponse = await coreBlobStore.ReadAttachmentAsync(
                    brain.AccessContext,
                    sourceId,
                    AttachmentType.NotesAsset,
                    request.Path);
                break;

            case ImageRequestType.NoteFlowAttachment:
                if (string.IsNullOrEmpty(request.Path))
                {
                    return false;
                }

                blobResponse = await coreBlobStore.ReadAttachmentAsync(
                    brain.AccessContext,
                    sourceId,
                    AttachmentType.MarkdownImage,
                    request.Path);
                break;

            default:
                return false;
        }

        // A missing blob is cached as false, so it stays false until the entry is invalidated or
        // the key changes.
        if (!blobResponse.BlobExists || blobResponse.Stream == null)
        {
            _dimensionCache[cacheKey] = false;
            return false;
        }

        var result = CheckImageDimensions(blobResponse.Stream);
        _dimensionCache[cacheKey] = result;
        return result;
    }

    private static bool CheckImageDimensions(System.IO.Stream stream)
    {
        try
        {
            // SKCodec.Create returns null for data it cannot recognise. A decode exception also
            // counts as not qualifying.
            using var codec = SKCodec.Create(stream);
            if (codec == null)
            {
                return false;
            }

            var info = codec.Info;
            // Both bounds are inclusive: 500x100 passes, but 800x99 fails on height.
            return info.Width >= MinHeroWidth && info.Height >= MinHeroHeight;
        }
        catch
        {
            return false;
        }
    }

    public static async Task<bool> ShouldShowAsHeroImageAsync(
        Thought thought,
        BrainSettings brainSettings,
        ExtendedBrainInfo brain,
        ICoreBlobStore coreBlobStore,
        BrainContext brainContext)
    {
        if (thought == null || !thought.HasHeroQualifyingIcon())
        {
            return false;
        }

        // A null settings object or a null HeroImages value counts as off. These cheap checks run
        // before any blob read.
        if (brainSettings?.HeroImages != true)
        {
            return false;
        }

        return await MeetsHeroDimensionsAsync(thought, brain, coreBlobStore, brainContext);
    }
}
